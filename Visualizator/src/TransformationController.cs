/*
 * Turns mouse gestures on a WPF element into transforms of a 3D visual. Each button-and-modifier
 * combination, and the wheel, is looked up in MouseConfig to pick an action. A press records the
 * start point, a normalized trackball vector, the rotation pivot and a snapshot of the model's
 * transform. Each following move rebuilds the model's transform from that snapshot plus one
 * translation, rotation or scale computed from the total drag since the press. Release or leaving
 * the element clears the action. Listeners are told when a gesture starts, when zooming starts,
 * when the model changes and when the gesture ends.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using System.Collections.Generic;
using Contracts;

namespace Visualizator
{
    public class TransformationController
    {
        public delegate void ZoomStartedHandler();

        public delegate void ActionHandler(Visual3D model);

        /// <summary>
        /// Also used by OnSceneHit, which passes the press position's screen x and y, with 0 for z.
        /// </summary>
        public delegate void ZoomChangedHandler(double x, double y, double z);

        public delegate void ActionStartHandler(Visual3D model, Config.MouseAction action);

        public enum Type
        {
            Scene,

            Light,

            Other
        }

        public enum MouseAction
        {
            None,

            MoveParallel,

            MovePerpendicular,

            Rotate,

            Zoom,

            ZoomX,

            ZoomY,

            ZoomZ,
            
            HitScene
        }

        public enum MouseEvent
        {
            LeftDoubleClick,

            LeftButton,

            ShiftLeftButton,

            ControlLeftButton,

            ControlShiftLeftButton,

            MiddleDoubleClick,

            MiddleButton,

            ShiftMiddleButton,

            ControlMiddleButton,

            ControlShiftMiddleButton,

            RightDoubleClick,

            RightButton,

            ShiftRightButton,

            ControlRightButton,

            ControlShiftRightButton,

            Wheel
        }

        /// <summary>
        /// Drag or wheel distance that doubles the scale: a distance of 50 gives a factor of 2.
        /// </summary>
        private const double ZoomCoef = 50;

        /// <summary>
        /// Supplies the mouse events and, through its actual size, the screen center for the
        /// trackball vectors. It must stay the same object between SubscribeEvents and
        /// UnsubscribeEvents, or the handlers are removed from a different element than they were
        /// added to.
        /// </summary>
        public FrameworkElement EventSurface;

        private Point _startPoint;

        /// <summary>
        /// Virtual depth used as the z component of the trackball vectors. A larger value makes the
        /// same drag sweep a smaller angle.
        /// </summary>
        private const double L = 200;

        private Config Config;

        private MouseAction _action = MouseAction.None;

        /// <summary>
        /// Model transform captured at a press or wheel notch. Moves compose onto it, so each move
        /// applies the total drag from the press point instead of adding to the previous move.
        /// </summary>
        private Transform3D _transform;

        /// <summary>
        /// Unit vector toward the press point, in screen coordinates centered on the surface, with
        /// y pointing up and z set to -L.
        /// </summary>
        private Vector3D _p1;

        public Dictionary<MouseEvent, MouseAction> MouseConfig { get; private set; }

        public ICameraWithMetaData CameraWithMetaData { get; set; }

        public Visual3D Model { get; private set; }

        public Visual3D Root { get; private set; }

        private readonly System.Windows.Media.Visual _viewport;

        /// <summary>
        /// Passed along whenever an action is converted for OnStartTransformation.
        /// </summary>
        private readonly Type _controllerType;

        public Type ControllerType
        {
            get { return _controllerType; }
        }

        public TransformationController(FrameworkElement eventSurface, CameraWithMetaData cameraWithMetaData, Visual3D model, Visual3D root, System.Windows.Media.Visual viewport, Type controllerType, Config config)
        {
            EventSurface = eventSurface;
            _viewport = viewport;
            _controllerType = controllerType;
            CameraWithMetaData = cameraWithMetaData;
            Model = model;
            Root = root;
            Config = config;
            // Every MouseEvent starts mapped to None, so lookups in GetAction and the wheel
            // handler always find a key. Bindings are changed by writing into this dictionary.
            MouseConfig = new System.Collections.Generic.Dictionary<MouseEvent, MouseAction>();
            foreach (MouseEvent val in Enum.GetValues(typeof(MouseEvent)))
            {
                MouseConfig[val] = MouseAction.None;
            }
        }

        /// <summary>
        /// Pair with UnsubscribeEvents. Each call adds the handlers again, so two calls make every
        /// event handled twice.
        /// </summary>
        public void SubscribeEvents()
        {
            EventSurface.MouseMove += MouseMoveHandler;
            EventSurface.MouseDown += MouseDownHandler;
            EventSurface.MouseUp += MouseUpHandler;
            EventSurface.MouseLeave += MouseLeaveHandler;
            EventSurface.MouseWheel += MouseWheelHandler;
        }

        public void UnsubscribeEvents()
        {
            EventSurface.MouseMove -= MouseMoveHandler;
            EventSurface.MouseDown -= MouseDownHandler;
            EventSurface.MouseUp -= MouseUpHandler;
            EventSurface.MouseLeave -= MouseLeaveHandler;
            EventSurface.MouseWheel -= MouseWheelHandler;
        }

        /// <summary>
        /// Each notch takes a fresh snapshot, so wheel zoom accumulates. A notch delta of 120 gives
        /// zoomd 24 and a factor of 1.48. A delta of -120 gives 1/1.48, about 0.68, so opposite
        /// notches cancel.
        /// </summary>
        private void MouseWheelHandler(object sender, MouseWheelEventArgs e)
        {
            // Unlike drag zoom, the wheel checks ZoomEnabled for every model, not only the root.
            if (!CameraWithMetaData.ZoomEnabled)
                return;
            _transform = Model.Transform;
            double zoomd = e.Delta / 5.0;
            double zoom;
            // Shrinking uses the reciprocal of the growing formula, so equal and opposite
            // distances give factors that cancel exactly.
            if (zoomd > 0)
            {
                zoom = 1 + zoomd / ZoomCoef;
            }
            else
            {
                zoom = 1 / (1 - zoomd / ZoomCoef);
            }

            var action = MouseConfig[MouseEvent.Wheel];

            // The start notice is sent for any wheel binding, including None, and the end notice
            // always follows within this handler.
            if (OnStartTransformation != null)
                OnStartTransformation(Model,
                                      action.TransformationControllerToConfig(ControllerType));
            if (action == MouseAction.Zoom || action == MouseAction.ZoomX || action == MouseAction.ZoomY ||
                action == MouseAction.ZoomZ)
            {
                if (OnZoomStart != null)
                    OnZoomStart();
                ZoomModel(action, zoom);
            }
            if (OnEndTransformation != null)
                OnEndTransformation(Model);
        }

        /// <summary>
        /// Leaving the surface clears the action, so re-entering with the button still held does
        /// not resume the drag. The end notice is sent even when no drag was active.
        /// </summary>
        private void MouseLeaveHandler(object sender, MouseEventArgs e)
        {
            _action = MouseAction.None;
            if (OnEndTransformation != null)
                OnEndTransformation(Model);
        }

        private void MouseDownHandler(object sender, MouseButtonEventArgs e)
        {
            // The start notice is sent before the press state below is captured, even when the
            // action is None.
            _action = GetAction(e);
            if (OnStartTransformation != null)
                OnStartTransformation(Model,
                                      _action.TransformationControllerToConfig(ControllerType));

            _startPoint = e.GetPosition(EventSurface);
            
            // The pivot is the engine's current hit center when one exists and the origin
            // otherwise. Each move maps it through the snapshot transform, so it is treated as
            // untransformed model coordinates.
            if (MainWindow.TheEngine.hit != null)
                rotationCenter = MainWindow.TheEngine.hit.center;
            else
                rotationCenter = new System.Windows.Media.Media3D.Point3D(0,0,0);

            // Example: on a 400 by 300 surface, a press at (300, 50) gives (100, 100, -200) before
            // normalizing.
            _p1 = new Vector3D(_startPoint.X - EventSurface.ActualWidth / 2,
                               EventSurface.ActualHeight / 2 - _startPoint.Y, -L);
            _p1.Normalize();
            _transform = Model.Transform;

            if (OnZoomStart != null)
                if (_action == MouseAction.Zoom || _action == MouseAction.ZoomX || _action == MouseAction.ZoomY ||
                    _action == MouseAction.ZoomZ)
                    OnZoomStart();

            // On later moves HitScene matches no switch case. The model's transform is then
            // rewritten to the snapshot, and OnModelTransformed still fires.
            if (_action == MouseAction.HitScene)
            {
                if (OnSceneHit != null)
                    OnSceneHit(_startPoint.X, _startPoint.Y, 0);
            }
        }

        private void MouseUpHandler(object sender, MouseButtonEventArgs e)
        {
            // Listeners hear the end, and the shared marker is hidden, only when
            // OnEndTransformation has subscribers.
            _action = MouseAction.None;
            if (OnEndTransformation != null)
            {
                OnEndTransformation(Model);
                if (rotation_center_model != null)
                    rotation_center_model.Visible = false;
            }
        }

        private Point3D rotationCenter;

        /// <summary>
        /// Static, so one marker is shared by every controller instance.
        /// </summary>
        private static Model3DWithMetaData rotation_center_model = null;

        private void MouseMoveHandler(object sender, MouseEventArgs e)
        {
            // Camera enable flags gate actions only for the root model. Child models can always be
            // moved, rotated and zoomed.
            if (_action == MouseAction.None)
                return;

            if (Root == Model)
            {
                if (!CameraWithMetaData.RotationEnabled && _action == MouseAction.Rotate)
                    return;
                if (!CameraWithMetaData.ZoomEnabled && (_action == MouseAction.Zoom || _action == MouseAction.ZoomX || _action == MouseAction.ZoomY ||
                    _action == MouseAction.ZoomZ))
                    return;
                if (!CameraWithMetaData.MoveInParallelPlaneEnabled && _action == MouseAction.MoveParallel)
                    return;
                if (!CameraWithMetaData.MoveInPerpendicularPlaneEnabled && _action == MouseAction.MovePerpendicular)
                    return;
            }

            // Camera basis: vUp, the look direction n, and shift_Z = n × vUp, which points
            // screen-right and is used for horizontal drags.
            var vUp = CameraWithMetaData.Camera.UpDirection;
            vUp.Normalize();
            var n = CameraWithMetaData.Camera.LookDirection;
            n.Normalize();
            var p = e.GetPosition(EventSurface);
            Transform3D shift = Transform3D.Identity;
            Vector3D shift_Z = Vector3D.CrossProduct(n, vUp);
            var tg = new Transform3DGroup();
            tg.Children.Add(_transform);
            double zoom = 4 / Math.Sqrt(EventSurface.ActualHeight * EventSurface.ActualHeight +
                                        EventSurface.ActualWidth * EventSurface.ActualWidth);

            switch (_action)
            {
                case MouseAction.MovePerpendicular:
                    {
                        // Only the horizontal drag is used. The model slides along the look
                        // direction by SceneMoveStep per pixel.
                        var v = p - _startPoint;
                        Vector3D v2 = Config.SceneMoveStep * v.X * n;
                        // The offset is computed in world directions. For a child model it is
                        // mapped through the inverse of Root's transform, so it applies in the
                        // parent's frame.
                        if (Root != Model)
                        {
                            var rm = Root.Transform.Clone().Value;
                            rm.Invert();
                            v2 = rm.Transform(v2);
                        }
                        shift = new TranslateTransform3D(v2);
                        tg.Children.Add(shift);
                    }
                    break;

                case MouseAction.MoveParallel:
                    {
                        var v = p - _startPoint;
                        // Screen y grows downward, so the vertical term is subtracted to move the
                        // model up when the mouse moves up.
                        Vector3D v2 = Config.SceneMoveStep * v.X * shift_Z - Config.SceneMoveStep * v.Y * vUp;
                        if (Root != Model)
                        {
                            var rm = Root.Transform.Clone().Value;
                            rm.Invert();
                            v2 = rm.Transform(v2);
                        }
                        shift = new TranslateTransform3D(v2);
                        tg.Children.Add(shift);
                    }
                    break;

                case MouseAction.Rotate:
                    {
                        var p2 = new Vector3D(p.X - EventSurface.ActualWidth / 2, EventSurface.ActualHeight / 2 - p.Y,
                                              -L);
                        p2.Normalize();

                        // The axis is perpendicular to both screen vectors. Its components are
                        // re-expressed along shift_Z, vUp and n to turn screen directions into
                        // world directions.
                        var rv = Vector3D.CrossProduct(p2, _p1);
                        Vector3D a = new Vector3D(rv.X * shift_Z.X + rv.Y * vUp.X + rv.Z * n.X,
                                                  rv.X * shift_Z.Y + rv.Y * vUp.Y + rv.Z * n.Y,
                                                  rv.X * shift_Z.Z + rv.Y * vUp.Z + rv.Z * n.Z);
                        if (Root != Model)
                        {
                            var rm = Root.Transform.Clone().Value;
                            rm.Invert();
                            a = rm.Transform(a);
                        }

                        // AngleBetween returns degrees, and the angle is tripled. A drag that
                        // turns the screen vector by 10 degrees rotates the model by 30.
                        double angle = 3 * Vector3D.AngleBetween(_p1, p2);

                        // The pivot passes through the snapshot transform, so it follows the
                        // model's current placement.
                        Point3D center = _transform.Transform(rotationCenter); 

                        shift = new RotateTransform3D(
                            new AxisAngleRotation3D(a, angle), center);
                        tg.Children.Add(shift);
                    }
                    break;

                case MouseAction.Zoom:
                case MouseAction.ZoomX:
                case MouseAction.ZoomY:
                case MouseAction.ZoomZ:
                    {
                        // Zoom drags use the horizontal distance from the press point. 25 pixels
                        // right gives 1.5, and 25 left gives 1/1.5, about 0.67.
                        double zoomd = p.X - _startPoint.X;
                        if (zoomd > 0)
                        {
                            zoom = 1 + zoomd / ZoomCoef;
                        }
                        else
                        {
                            zoom = 1 / (1 - zoomd / ZoomCoef);
                        }
                        // ZoomModel composes onto the press snapshot and writes the transform
                        // itself, so the method returns before the shared write below.
                        ZoomModel(_action, zoom);
                        return;
                    }
            }
            // Stores the flattened matrix of snapshot plus change instead of keeping the group.
            Model.Transform = new MatrixTransform3D(tg.Value);
            if (OnModelTransformed != null)
                OnModelTransformed(Model);
        }

        public event ZoomChangedHandler OnZoom;

        public event ZoomStartedHandler OnZoomStart;

        public event ActionHandler OnModelTransformed;

        public event ActionHandler OnEndTransformation;

        public event ZoomChangedHandler OnSceneHit;

        public event ActionStartHandler OnStartTransformation;

        /// <summary>
        /// The scale is placed before the snapshot in the group, so it acts along the model's own
        /// axes before its existing transform. Zoom scales all three axes, ZoomX, ZoomY and ZoomZ
        /// scale one each, and any other action gives factors of 1. With set_u_transform the
        /// snapshot is first refreshed from the current transform, which makes repeated calls
        /// cumulative. Without it, each call is relative to the last snapshot.
        /// </summary>
        public void ZoomModel(MouseAction action, double k, bool set_u_transform = false)
        {
            double x = action == MouseAction.ZoomX || action == MouseAction.Zoom ? k : 1;
            double y = action == MouseAction.ZoomY || action == MouseAction.Zoom ? k : 1;
            double z = action == MouseAction.ZoomZ || action == MouseAction.Zoom ? k : 1;
            var tg = new Transform3DGroup();
            var scale = new ScaleTransform3D(x, y, z);
            tg.Children.Add(scale);
            if (set_u_transform)
                _transform = Model.Transform;
            tg.Children.Add(_transform);
            Model.Transform = new MatrixTransform3D(tg.Value);
            if (OnZoom != null)
                OnZoom(x,y,z);
            if (OnModelTransformed != null)
                OnModelTransformed(Model);
        }

        /// <summary>
        /// Angles are in degrees, about the world axes through the origin. The rotations come after
        /// the existing transform, in the order X, Y, Z. The snapshot rule is the same as in
        /// ZoomModel. Only OnModelTransformed is raised, not OnZoom.
        /// </summary>
        public void RotateModel(double x, double y, double z, bool set_u_transform = false)
        {
            var tg = new Transform3DGroup();
            Point3D center = new Point3D(0, 0, 0);
            var rotationX = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), x), center);
            var rotationY = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), y), center);
            var rotationZ = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), z), center);
            if (set_u_transform)
                _transform = Model.Transform;
            tg.Children.Add(_transform);

            tg.Children.Add(rotationX);
            tg.Children.Add(rotationY);
            tg.Children.Add(rotationZ);

            Model.Transform = new MatrixTransform3D(tg.Value);
            if (OnModelTransformed != null)
                OnModelTransformed(Model);
        }

        /// <summary>
        /// Only the left Ctrl, Shift and Alt keys are read, and Alt yields None. The left button is
        /// checked before the middle and right buttons. Within a button, Ctrl+Shift beats Ctrl,
        /// Ctrl beats Shift, and Shift beats a double click, so a modified double click counts as
        /// the modified single press.
        /// </summary>
        private MouseAction GetAction(MouseButtonEventArgs e)
        {
            bool ControlPressed = (Keyboard.IsKeyDown(Key.LeftCtrl));
            bool ShiftPressed = (Keyboard.IsKeyDown(Key.LeftShift));
            bool DoubleClicked = (e.ClickCount == 2);
            bool AltPressed = (Keyboard.IsKeyDown(Key.LeftAlt));

            if (AltPressed)
            {
                return MouseAction.None;
            }

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (ControlPressed)
                {
                    if (ShiftPressed)
                        return MouseConfig[MouseEvent.ControlShiftLeftButton];
                }
                if (ControlPressed)
                    return MouseConfig[MouseEvent.ControlLeftButton];
                if (ShiftPressed)
                    return MouseConfig[MouseEvent.ShiftLeftButton];
                if (DoubleClicked)
                    return MouseConfig[MouseEvent.LeftDoubleClick];
                return MouseConfig[MouseEvent.LeftButton];
            }
            if (e.MiddleButton == MouseButtonState.Pressed)
            {
                if (ControlPressed)
                {
                    if (ShiftPressed)
                        return MouseConfig[MouseEvent.ControlShiftMiddleButton];
                }
                if (ControlPressed)
                    return MouseConfig[MouseEvent.ControlMiddleButton];
                if (ShiftPressed)
                    return MouseConfig[MouseEvent.ShiftMiddleButton];
                if (DoubleClicked)
                    return MouseConfig[MouseEvent.MiddleDoubleClick];
                return MouseConfig[MouseEvent.MiddleButton];
            }
            if (e.RightButton == MouseButtonState.Pressed)
            {
                if (ControlPressed)
                {
                    if (ShiftPressed)
                        return MouseConfig[MouseEvent.ControlShiftRightButton];
                }
                if (ControlPressed)
                    return MouseConfig[MouseEvent.ControlRightButton];
                if (ShiftPressed)
                    return MouseConfig[MouseEvent.ShiftRightButton];
                if (DoubleClicked)
                    return MouseConfig[MouseEvent.RightDoubleClick];
                return MouseConfig[MouseEvent.RightButton];
            }
            return MouseAction.None;
        }
    }
}
