/*
 * Marks a picked triangle in the scene as a red model named "Hit" in Storage and keeps the
 * triangle's centroid. Remove deletes the marker by that name. Clone builds a new Hit from the
 * same three points, which adds a fresh model in place of the current marker.
 */
using System;
using System.Windows.Media.Media3D;
using Contracts;

namespace Visualizator
{
    [Serializable]
    public class Hit
    {
        public const string HIT = "Hit";

        public readonly Point3D _p1;
        public readonly Point3D _p2;
        public readonly Point3D _p3;
        public readonly Point3D center;

        public IModel3DWithMetaData Model { get; private set; }

        public Hit(Point3D p1, Point3D p2, Point3D p3)
        {
            _p1 = p1;
            _p2 = p2;
            _p3 = p3;
            // The centroid is the mean of the vertices: (0,0,0), (3,0,0) and (0,3,0) give (1,1,0).
            center = new Point3D((p1.X + p2.X + p3.X) / 3,
                                                     (p1.Y + p2.Y + p3.Y) / 3,
                                                     (p1.Z + p2.Z + p3.Z) / 3);
                       
            // Replace keeps at most one Hit model in storage, so a new Hit replaces the previous
            // marker.
            Model = Storage.Instance.AddModel(HIT, null, true, null, AddModeIfExists.Replace);
            Model.AddTriangleSeparate(p1, p2, p3);
            Model.ColorStr = "red";
            Model.BackColorStr = "red";
            Model.Refresh(true);
        }

        public void Remove()
        {
            Storage.Instance.RemoveModelByName("Hit");
        }

        public Hit Clone()
        {
            return new Hit(_p1, _p2, _p3);
        }
    }
}
