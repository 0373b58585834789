/*
 * Builds three coloured arrow axes and an origin cube in the scene storage and keeps their sizes
 * in step with their editable properties and the camera scale. AddToScene must run first: it
 * creates the "Axes" group and the origin box, then one Axis per direction, then applies the
 * initial scaling. Each Axis registers a PropertyAccessor, so edits to Length, Thickness,
 * CapHeight and Scalable come back to SetProperty. SetProperty stores the value as a base-2
 * exponent and rebuilds that axis's transforms, and each rebuild also rescales the origin to match
 * the thickest axis. All state is static, so a second AddToScene replaces the stored references.
 */
using System;
using System.CodeDom;
using System.Linq;
using System.Windows.Media.Media3D;
using Contracts;
using Real = System.Double;

namespace Visualizator.Models
{
    class Axes
    {
        /// <summary>
        /// Base unit: the origin cube is 0.2 on each side, each shaft is 2.5 long and each cone is
        /// 0.2 high.
        /// </summary>
        private const Real Size = 0.1;

        private const string LengthProperty = "Length";
        private const string CapHeightProperty = "CapHeight";
        private const string ThicknessProperty = "Thickness";
        private const string ScalableProperty = "Scalable";

        enum Direction { X, Y, Z };

        private static IModel3DWithMetaData _origin;
        private static Axis _x, _y, _z;
        private static IModelGroup _root;

        /// <summary>
        /// Current mode, used to skip repeated switches. It starts false, so the
        /// SetModelsScalable(false) at the end of AddToScene returns at once.
        /// </summary>
        private static Boolean _modelsScalable;

        public static void AddToScene(IStorage storage)
        {
            _root = storage.AddModelGroup("Axes");
            _origin = storage.AddModel("Origin", null, true, _root);
            _origin.AddBox(new Point3D(), Size * 2, Size * 2, Size * 2);

            _origin.SetProperty(LengthProperty, new Range(0, -8, 8));
            _origin.SetProperty(ThicknessProperty, new Range(0, -2, 2));
            _origin.SetProperty(CapHeightProperty, new Range(0, -2, 2));
            _origin.SetProperty(ScalableProperty, true);

            _origin.Refresh(true);

            _x = new Axis(storage, _root, "X", Direction.X, System.Windows.Media.Colors.Green, Size);
            _y = new Axis(storage, _root, "Y", Direction.Y, System.Windows.Media.Colors.Red, Size);
            _z = new Axis(storage, _root, "Z", Direction.Z, System.Windows.Media.Colors.Blue, Size);

            // Needed here because each Axis constructor's Transform calls TransformOrigin while
            // its own field is still unassigned, so that call returns early.
            TransformOrigin();
            SetModelsScalable(false);
        }

        private class Axis
        {
            /// <summary>
            /// Unit vector along this axis, for example (0,1,0) for Y. Transform uses it to split
            /// scaling into along-axis and across-axis parts.
            /// </summary>
            private Vector3D _base;
            private readonly IModel3DWithMetaData _axis;
            private readonly IModel3DWithMetaData _cap;

            private readonly double _baseLength;
            private readonly double _coneHeight;

            /// <summary>
            /// Exponents rather than factors: Transform scales by 2 to these powers, so the
            /// starting value 0 means factor 1 and 1 means double.
            /// </summary>
            private double _length;
            public double Thickness;
            private double _capHeight;

            public Axis(IStorage storage, IModelGroup root, string name, Direction direction, System.Windows.Media.Color color,
                Real size)
            {
                _coneHeight = size * 2;
                _baseLength = size * 25;

                _base = new Vector3D(direction == Direction.X ? 1 : 0, direction == Direction.Y ? 1 : 0,
                    direction == Direction.Z ? 1 : 0);
                var zero = new Point3D();

                var axis = storage.AddModelGroup(name, root);

                _axis = storage.AddModel("Axis" + name, "Axis", true, axis);
                _cap = storage.AddModel("Cap" + name, "Cap", true, axis);

                _axis.BackColor = _cap.BackColor = new System.Windows.Media.SolidColorBrush(color);
                _axis.Color = _cap.Color = new System.Windows.Media.SolidColorBrush(color);

                var propAccessor = new PropertyAccessor(this);

                _axis.AddProperty<Range>(LengthProperty, propAccessor);
                _axis.AddProperty<Boolean>(ScalableProperty, propAccessor);
                _axis.SetControl(ScalableProperty, storage.GetControlFactoryByType(typeof(Boolean)).First().NewControl, ScalableProperty);
                _axis.SetControl(LengthProperty, storage.GetControlFactoryByType(typeof(Range)).First().NewControl, LengthProperty);
                _axis.AddProperty<Range>(ThicknessProperty, propAccessor);
                _axis.SetControl(ThicknessProperty, storage.GetControlFactoryByType(typeof(Range)).First().NewControl, ThicknessProperty);
                _axis.AddProperty<Range>(CapHeightProperty, propAccessor);

                _cap.AddProperty<Range>(LengthProperty, propAccessor);
                _cap.AddProperty<Range>(ThicknessProperty, propAccessor);
                _cap.AddProperty<Range>(CapHeightProperty, propAccessor);
                _cap.AddProperty<Boolean>(ScalableProperty, propAccessor);

                _cap.SetControl(ScalableProperty, storage.GetControlFactoryByType(typeof(Boolean)).First().NewControl, ScalableProperty);
                _cap.SetControl(CapHeightProperty, storage.GetControlFactoryByType(typeof(Range)).First().NewControl, "Cap height");

                _axis.AddCylinder(zero, zero + _baseLength * _base, size, true);
                // The cone is built near the origin. Transform moves it out to the tip of the
                // scaled shaft.
                _cap.AddCone(zero + _base * _coneHeight, zero, size * 1.4, true);

                _axis.Refresh(true);
                _cap.Refresh(true);

                Transform();
            }

            internal void SetScalable(bool scalable)
            {
                if (scalable)
                {
                    // For X this gives (0,1,1), the components across the axis. Subscribing makes
                    // every scale change rerun Transform with the new scale.
                    _axis.Unscalable = new Vector3D(1, 1, 1) - _base;
                    _cap.Unscalable = new Vector3D(1, 1, 1) - _base;
                    _axis.OnScaleChanged += Transform;
                }
                else
                {
                    _axis.Unscalable = new Vector3D();
                    _cap.Unscalable = new Vector3D();
                    // SetModelsScalable skips unchanged values, so the handler is never added
                    // twice or removed when absent.
                    _axis.OnScaleChanged -= Transform;
                }
            }

            private void Transform(Vector3D originScale = new Vector3D())
            {
                // A zero vector stands for "no scale given" and is replaced by the camera's scale,
                // or by (1,1,1) when no camera is selected.
                if (originScale == new Vector3D()) originScale = Storage.Instance.SelectedCamera?.Scale ?? new Vector3D(1,1,1);

                var transform = _axis.ScaleTransform;
                var scale = new Vector3D(transform.ScaleX, transform.ScaleY, transform.ScaleZ);
                var allToOne = 2.0;
                var base1 = Math.Pow(allToOne, _length);
                var base2 = Math.Pow(allToOne, Thickness);
                var base3 = Math.Pow(allToOne, _capHeight);

                var baseScale = new Vector3D(originScale.X * _base.X, originScale.Y * _base.Y, originScale.Z * _base.Z);
                var scaleWithoutOrigBase = scale - _base;

                // Example for X with _length 1, Thickness 0 and a current ScaleTransform of
                // (1,1,1): base1 is 2 and scaleWithoutOrigBase is (0,1,1), so the shaft scales by
                // (2,1,1). It doubles in length while its cross-section is unchanged.
                _axis.Model.Transform = new ScaleTransform3D(base1 * _base + base2 * scaleWithoutOrigBase);

                var transform3DGroup = new Transform3DGroup();
                // The cone's along-axis size follows the cap-height exponent times the origin
                // scale on that axis, and its cross-section follows thickness, like the shaft.
                transform3DGroup.Children.Add(new ScaleTransform3D(base3 * baseScale + base2 * scaleWithoutOrigBase));
                // Places the cone at the scaled shaft end. With _length 1 that is 2.5 × 2 = 5
                // units along the axis.
                transform3DGroup.Children.Add(new TranslateTransform3D(_baseLength * base1 * _base));
                _cap.Model.Transform = transform3DGroup;
                
                TransformOrigin();
            }

            private class PropertyAccessor : IModelPropertyAccessor
            {
                private readonly Axis _axis;

                public PropertyAccessor(Axis axis)
                {
                    _axis = axis;
                }

                public void SetProperty(string propertyName, object value)
                {
                    switch (propertyName)
                    {
                        case LengthProperty:
                            // A null Range value leaves the stored exponent and the transforms
                            // unchanged.
                            Real? length = ((Range)value).Value;
                            if (length == null) break;
                            _axis._length = (double)length;
                            _axis.Transform();
                            break;
                        case ThicknessProperty:
                            Real? thickness = ((Range)value).Value;
                            if (thickness == null) break;
                            _axis.Thickness = (double)thickness;
                            _axis.Transform();
                            break;
                        case CapHeightProperty:
                            Real? capHeight = ((Range)value).Value;
                            if (capHeight == null) break;
                            _axis._capHeight = (double)capHeight;
                            _axis.Transform();
                            break;
                        case ScalableProperty:
                            // This switches the mode for all three axes and the origin, not only
                            // this axis, and then reapplies this axis's transforms.
                            SetModelsScalable((Boolean)value);
                            _axis.Transform();
                            break;
                    }
                }

                public object GetProperty(string propertyName)
                {
                    return null;
                }
            }
        }

        private static void TransformOrigin()
        {
            // Returns early until all three axes exist.
            if (_x == null || _y == null || _z == null) return;
            var scale = Storage.Instance.SelectedCamera?.Scale ?? new Vector3D(1,1,1);
            var maxThick = Math.Max(Math.Max(_x.Thickness, _y.Thickness), _z.Thickness);
            // The cube grows with the thickest axis. For example, thicknesses 0, 1 and -1 give 2
            // to the power 1, which is 2, times the camera scale.
            var baseOrig = Math.Pow(2, maxThick);
            _origin.Model.Transform = new ScaleTransform3D(baseOrig * scale);
        }

        private static void SetModelsScalable(Boolean value)
        {
            if (_modelsScalable == value) return;

            _modelsScalable = value;
            _x.SetScalable(value);
            _y.SetScalable(value);
            _z.SetScalable(value);
            // In scalable mode the origin gets (1,1,1), every component, while each axis gets only
            // the two across it.
            _origin.Unscalable = value ? new Vector3D(1, 1, 1) : new Vector3D();
            // Writes the new mode to the Axes group's property as well.
            Storage.Instance.GetModelGroupPropertyAccessor(_root).SetProperty(ScalableProperty, value);
        }
    }
}
