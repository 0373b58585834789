/*
 * Round-trips a camera, a light and a list with one of each history item type through a single
 * BinaryFormatter and MemoryStream. For each round trip it prints whether the clone equals the
 * original.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using System.Windows.Media;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using Visualizator.History;

namespace Visualizator.Test
{
    class Serialization
    {
        public static void Test()
        {
            CameraWithMetaData cameraWithMetaData = new CameraWithMetaData(new PerspectiveCamera(new Point3D(10, 20, 30), new Vector3D(40, 50, 60), new Vector3D(70, 80, 90), 0.1), "Name", null, true, true, true, true) { Transform = new ScaleTransform3D(new Vector3D(10, 20, 30)) };
            // This replaces the perspective camera just built, so only the orthographic one is
            // serialized and used by the history items below.
            cameraWithMetaData = new CameraWithMetaData(new OrthographicCamera(new Point3D(10, 20, 30), new Vector3D(40, 50, 60), new Vector3D(70, 80, 90), 0.1), "Name", null, true, true, true, true) { Transform = new ScaleTransform3D(new Vector3D(10, 20, 30)) };
            BinaryFormatter formatter = new BinaryFormatter();
            System.IO.Stream f = new MemoryStream();
            formatter.Serialize(f, cameraWithMetaData);
            // The stream is rewound before each Deserialize so that reading starts at the object
            // just written.
            f.Seek(0, SeekOrigin.Begin);
            CameraWithMetaData clone = (CameraWithMetaData)formatter.Deserialize(f);
            Console.WriteLine(cameraWithMetaData.Equals(clone));
            // Rewinding again lets the next Serialize overwrite from the start. Leftover bytes
            // past a shorter object do no harm, because Deserialize reads only one object graph.
            f.Seek(0, System.IO.SeekOrigin.Begin);

            LightWithMetaData lightWithMetaData = new LightWithMetaData(new DirectionalLight(Color.FromArgb(10, 20, 30, 40), new Vector3D(1, 2, 3)), "Light", null, true);
            Point3D w = new Point3D(1, 2, 3);
            // This replaces the directional light, so the point light is the one serialized.
            lightWithMetaData = new LightWithMetaData(new PointLight(Color.FromArgb(10, 20, 30, 40), w), "Light", null, true);
            formatter.Serialize(f, lightWithMetaData);
            f.Seek(0, System.IO.SeekOrigin.Begin);
            LightWithMetaData cloneLight = (LightWithMetaData)formatter.Deserialize(f);
            Console.WriteLine(lightWithMetaData.Equals(cloneLight));
            f.Seek(0, System.IO.SeekOrigin.Begin);


            // The last argument is null, so no 3D content goes into the serialized graph.
            Model3DWithMetaData model3DWithMetaData = new Model3DWithMetaData("Name", null, true, null);
            Point3D z = new Point3D(4, 5, 6);
            List<HistoryItem> historyItems = new List<HistoryItem>() 
            { 
                new CameraAddedHistoryItem(cameraWithMetaData), 
                new CameraRemovedHistoryItem(cameraWithMetaData), 
                new CameraChangedHistoryItem("old", "new"), 
                new CameraMovedHistoryItem("Camera", w, z, Contracts.MoveDirection.Forward),
                new CameraRotatedHistoryItem("Camera", new Vector3D(1.0, 2.0, 3.0), new Vector3D(4.0, 5.0, 6.0), new Vector3D(7.0, 8.0, 9.0), new Vector3D(10, 11, 12), Contracts.RotateDirection.Down), 
                new FileLoadedHistoryItem(new Contracts.FileProbe("c:\\Temp\\1\\keygen.exe")), 
                new GroupAddedHistoryItem(new ModelGroup("Name", new ModelGroup("Parent"))), 
                new LightAddedHistoryItem(lightWithMetaData), 
                new LightDirectionChangedHistoryItem("lightName", new Vector3D(1, 2, 3), new Vector3D(4, 5, 6)), 
                new LightPositionChangedHistoryItem("lightName", new Point3D(1, 2, 3), new Point3D(4, 5, 6)), 
                new ModelAddedHistoryItem(model3DWithMetaData), 
                new ModelAddedToGroupHistoryItem(new Model3DHolder(model3DWithMetaData, new ModelGroup("Parent"))), 
                new ModelRemovedHistoryItem(model3DWithMetaData), 
                new PropertyChangedHistoryItem(model3DWithMetaData, "Property", "oldValue", "newValue"), 
                new SceneHitHistoryItem(new Hit(w, z, w), new Hit(w, z, w), "name"), 
                new SceneTransformationHistoryItem(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1.0, 2.0, 3.0), 20.0)), Config.MouseAction.RotateLight) 
            };
            // Serializing the list also serializes everything each item references, so every type
            // reached must be [Serializable] or implement ISerializable, or Serialize throws.
            formatter.Serialize(f, historyItems);
            f.Seek(0, System.IO.SeekOrigin.Begin);
            var cloneHistory = (List<HistoryItem>)formatter.Deserialize(f);
            Console.WriteLine(historyItems.Equals(cloneHistory));
        }
    }
}
