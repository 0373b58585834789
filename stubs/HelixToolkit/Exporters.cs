// Stand-in for HelixToolkit's exporters: walks a Viewport3D's meshes (with every transform applied) and writes OBJ, XAML, X3D or Kerkythea files.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Xml;

namespace HelixToolkit
{
    public interface IExporter
    {
        void Export(Viewport3D viewport);
        void Close();
    }

    public static class Media3DExtensions
    {
        public static Vector3D ToVector3D(this Point3D point)
        {
            return new Vector3D(point.X, point.Y, point.Z);
        }

        public static Point3D ToPoint3D(this Vector3D vector)
        {
            return new Point3D(vector.X, vector.Y, vector.Z);
        }
    }

    /// <summary>
    /// Walks the visuals and calls ExportMesh for each GeometryModel3D with a MeshGeometry3D.
    /// </summary>
    public abstract class MeshExporter : IExporter
    {
        protected static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        protected readonly TextWriter Writer;
        protected int MeshCount;

        protected MeshExporter(string path)
        {
            Writer = new StreamWriter(path);
        }

        /// <summary>
        /// Only meshes are written: lights and the camera are never exported, and a visual that is
        /// not a ModelVisual3D is skipped along with its children. HelixToolkit's exporters can
        /// also export cameras and lights.
        /// </summary>
        public void Export(Viewport3D viewport)
        {
            foreach (var visual in viewport.Children)
                ExportVisual(visual, Matrix3D.Identity);
        }

        public virtual void Close()
        {
            Writer.Close();
        }

        private void ExportVisual(Visual3D visual, Matrix3D parent)
        {
            var modelVisual = visual as ModelVisual3D;
            if (modelVisual == null) return;
            var matrix = Combine(modelVisual.Transform, parent);
            if (modelVisual.Content != null)
                ExportModel(modelVisual.Content, matrix);
            foreach (var child in modelVisual.Children)
                ExportVisual(child, matrix);
        }

        private void ExportModel(Model3D model, Matrix3D parent)
        {
            var matrix = Combine(model.Transform, parent);
            var group = model as Model3DGroup;
            if (group != null)
                foreach (var child in group.Children)
                    ExportModel(child, matrix);
            var geometryModel = model as GeometryModel3D;
            var mesh = geometryModel == null ? null : geometryModel.Geometry as MeshGeometry3D;
            if (mesh == null || mesh.Positions.Count == 0) return;
            var points = mesh.Positions.Select(matrix.Transform).ToList();
            var indices = mesh.TriangleIndices.Count > 0 ? mesh.TriangleIndices.ToList() : Enumerable.Range(0, points.Count - points.Count % 3).ToList();
            MeshCount++;
            ExportMesh(geometryModel, matrix, points, indices, ColorOf(geometryModel.Material));
        }

        private static Matrix3D Combine(Transform3D transform, Matrix3D parent)
        {
            return transform == null ? parent : transform.Value * parent;
        }

        private static Color ColorOf(Material material)
        {
            var group = material as MaterialGroup;
            if (group != null)
                return group.Children.Select(ColorOf).FirstOrDefault();
            var diffuse = material as DiffuseMaterial;
            var brush = diffuse == null ? null : diffuse.Brush as SolidColorBrush;
            return brush == null ? Colors.Gray : brush.Color;
        }

        protected static string Format(Point3D p)
        {
            return string.Format(Invariant, "{0} {1} {2}", p.X, p.Y, p.Z);
        }

        protected static string Format(Color c)
        {
            return string.Format(Invariant, "{0:0.###} {1:0.###} {2:0.###}", c.R / 255.0, c.G / 255.0, c.B / 255.0);
        }

        protected abstract void ExportMesh(GeometryModel3D model, Matrix3D matrix, List<Point3D> points, List<int> indices, Color color);
    }

    /// <summary>Wavefront OBJ: a group a mesh, v and 1-based f lines.</summary>
    public class ObjExporter : MeshExporter
    {
        private int _vertexOffset;

        public ObjExporter(string path) : base(path)
        {
        }

        /// <summary>
        /// Writes only positions and faces and ignores the colour argument. HelixToolkit's
        /// ObjExporter also writes normals, texture coordinates and a material library.
        /// </summary>
        protected override void ExportMesh(GeometryModel3D model, Matrix3D matrix, List<Point3D> points, List<int> indices, Color color)
        {
            Writer.WriteLine("g mesh{0}", MeshCount);
            foreach (var p in points)
                Writer.WriteLine("v " + Format(p));
            for (int i = 0; i + 2 < indices.Count; i += 3)
                Writer.WriteLine("f {0} {1} {2}", indices[i] + 1 + _vertexOffset, indices[i + 1] + 1 + _vertexOffset, indices[i + 2] + 1 + _vertexOffset);
            _vertexOffset += points.Count;
        }
    }

    /// <summary>XAML: the viewport's models, each with its world transform, in one Model3DGroup.</summary>
    public class XamlExporter : MeshExporter
    {
        private readonly Model3DGroup _group = new Model3DGroup();

        public XamlExporter(string path) : base(path)
        {
        }

        protected override void ExportMesh(GeometryModel3D model, Matrix3D matrix, List<Point3D> points, List<int> indices, Color color)
        {
            var copy = model.Clone();
            copy.Transform = new MatrixTransform3D(matrix);
            _group.Children.Add(copy);
        }

        public override void Close()
        {
            Writer.Write(XamlWriter.Save(_group));
            base.Close();
        }
    }

    /// <summary>Base of the XML formats: an XmlWriter over the file.</summary>
    public abstract class XmlMeshExporter : MeshExporter
    {
        protected readonly XmlWriter Xml;

        protected XmlMeshExporter(string path) : base(path)
        {
            Xml = XmlWriter.Create(Writer, new XmlWriterSettings { Indent = true });
        }

        /// <summary>Starts an element with the given attribute name and value pairs.</summary>
        protected void Start(string element, params string[] attributes)
        {
            Xml.WriteStartElement(element);
            for (int i = 0; i + 1 < attributes.Length; i += 2)
                Xml.WriteAttributeString(attributes[i], attributes[i + 1]);
        }

        /// <summary>Writes an element with attributes and no content.</summary>
        protected void Empty(string element, params string[] attributes)
        {
            Start(element, attributes);
            Xml.WriteEndElement();
        }

        protected static IEnumerable<string> Triangles(List<int> indices, string format)
        {
            for (int i = 0; i + 2 < indices.Count; i += 3)
                yield return string.Format(format, indices[i], indices[i + 1], indices[i + 2]);
        }

        public override void Close()
        {
            Xml.WriteEndDocument();
            Xml.Close();
            base.Close();
        }
    }

    /// <summary>X3D: an IndexedFaceSet a mesh.</summary>
    public class X3DExporter : XmlMeshExporter
    {
        public X3DExporter(string path) : base(path)
        {
            Start("X3D", "version", "3.1");
            Start("Scene");
        }

        protected override void ExportMesh(GeometryModel3D model, Matrix3D matrix, List<Point3D> points, List<int> indices, Color color)
        {
            Start("Shape");
            Start("Appearance");
            Empty("Material", "diffuseColor", Format(color));
            Xml.WriteEndElement();
            Start("IndexedFaceSet", "coordIndex", string.Join(" ", Triangles(indices, "{0} {1} {2} -1")));
            Empty("Coordinate", "point", string.Join(", ", points.Select(Format)));
            Xml.WriteEndElement();
            Xml.WriteEndElement();
        }
    }

    /// <summary>Kerkythea XML scene: a model with a triangular mesh a mesh.</summary>
    public class KerkytheaExporter : XmlMeshExporter
    {
        public KerkytheaExporter(string path) : base(path)
        {
            Start("Root", "Label", "Kernel", "Name", "", "Type", "Kernel");
            Start("Object", "Identifier", "./Scenes/Default Scene", "Label", "Default Scene", "Name", "", "Type", "Scene");
        }

        /// <summary>
        /// Writes one diffuse RGB parameter per model and no camera, lights or further material
        /// settings. HelixToolkit's Kerkythea exporter also exports the camera and the lights.
        /// </summary>
        protected override void ExportMesh(GeometryModel3D model, Matrix3D matrix, List<Point3D> points, List<int> indices, Color color)
        {
            Start("Object", "Identifier", "./Models/Model #" + MeshCount, "Label", "Default Model", "Name", "Model " + MeshCount, "Type", "Model");
            Empty("Parameter", "Name", "Diffuse", "Type", "RGB", "Value", Format(color));
            Start("Object", "Identifier", "Triangular Mesh #1", "Label", "Triangular Mesh", "Name", "", "Type", "Surface");
            Start("Parameter", "Name", "Vertex List", "Type", "Point3D List", "Value", points.Count.ToString(Invariant));
            foreach (var p in points)
                Empty("P", "xyz", Format(p));
            Xml.WriteEndElement();
            var triangles = Triangles(indices, "{0} {1} {2}").ToList();
            Start("Parameter", "Name", "Index List", "Type", "Triangle Index List", "Value", triangles.Count.ToString(Invariant));
            foreach (var triangle in triangles)
                Empty("F", "ijk", triangle);
            Xml.WriteEndElement();
            Xml.WriteEndElement();
            Xml.WriteEndElement();
        }
    }
}
