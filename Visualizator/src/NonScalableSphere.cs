/*
 * Wraps a unit sphere model whose center and radius are set through transforms instead of by
 * rebuilding the mesh. The constructor chains the model's own scale transform, a radius scale and
 * a translation. It then passes the arguments through the Center and Radius setters, which write
 * straight into those transforms.
 */
using System.Windows.Media.Media3D;

namespace Visualizator
{
    public class NonScalableSphere
    {
        private readonly Model3DWithMetaData _model3DWithMetaData;
        private readonly ScaleTransform3D _radiusScaleTransform;
        private readonly TranslateTransform3D _translateTransform3D;
        private Point3D _center;
        private double _radius;

        public NonScalableSphere(Point3D center, double radius, Material material = null)
        {
            _model3DWithMetaData = new Model3DWithMetaData("") {Unscalable = new Vector3D(1, 1, 1)};
            var geo = _model3DWithMetaData.Model.Content as GeometryModel3D;
            // The unit sphere sits at the origin: the translation below moves it to the center.
            _model3DWithMetaData.AddSphere(new Point3D(), 1.0, 24, 12);
            // The children apply in order, so the sphere is scaled about the origin before it is
            // moved. With the model's own scale at identity, Radius = 2 and Center = (1, 0, 0)
            // take the unit point (0, 1, 0) to (1, 2, 0).
            var transformations = new Transform3DGroup();
            transformations.Children.Add(_model3DWithMetaData.ScaleTransform);
            transformations.Children.Add(_radiusScaleTransform = new ScaleTransform3D());
            transformations.Children.Add(_translateTransform3D = new TranslateTransform3D());
            _model3DWithMetaData.Model.Transform = transformations;
            // Goes through the setter so the translation carries the sphere to this center.
            Center = center;
            Radius = radius;
            _model3DWithMetaData.Refresh(true);
            // The material goes on both the front and back faces, and only when one is given and
            // the content is a GeometryModel3D.
            if (material != null && geo != null)
            {
                geo.Material = geo.BackMaterial = material;
            }
        }

        public ModelVisual3D Model
        {
            get { return _model3DWithMetaData.Model; }
        }

        public Point3D Center
        {
            get { return _center; }
            set
            {
                _center = value;
                _translateTransform3D.OffsetX = value.X;
                _translateTransform3D.OffsetY = value.Y;
                _translateTransform3D.OffsetZ = value.Z;
            }
        }

        public double Radius
        {
            get { return _radius; }
            set { _radiusScaleTransform.ScaleX = _radiusScaleTransform.ScaleY = _radiusScaleTransform.ScaleZ = _radius = value; }
        }
    }
}
