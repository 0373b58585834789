/*
 * Static handlers for keyboard commands that drive the selected camera and tune step sizes. The
 * move, rotate and tilt handlers pass Storage's selected camera, a direction and a step from the
 * shared config to the camera transformation controller. While shift is held, the step is ten
 * times larger. The step adjusters multiply or divide a config value by five and log the result.
 * Camera cycling and quick switch act on the selection of the engine's camera list box.
 */
using Contracts;

namespace Visualizator
{
    class KeyboardAction
    {
        /// <summary>
        /// With a move step of 0.5, a plain press moves the camera by 0.5 and a press with shift
        /// held moves it by 5.
        /// </summary>
        public static void MoveCameraUp()
        {
            CameraTransformationController.Instance.MoveCamera(
                Storage.Instance.SelectedCamera,
                MoveDirection.Up,
                MainWindow.TheEngine._isShiftPressed ? MainWindow.Config.CameraMoveStep*10 : MainWindow.Config.CameraMoveStep);
        }

        public static void MoveCameraDown()
        {
            CameraTransformationController.Instance.MoveCamera(
                Storage.Instance.SelectedCamera,
                MoveDirection.Down,
                MainWindow.TheEngine._isShiftPressed ? MainWindow.Config.CameraMoveStep*10 : MainWindow.Config.CameraMoveStep);
        }

        public static void MoveCameraForward()
        {
            CameraTransformationController.Instance.MoveCamera(
                Storage.Instance.SelectedCamera,
                MoveDirection.Forward,
                MainWindow.TheEngine._isShiftPressed ? MainWindow.Config.CameraMoveStep*10 : MainWindow.Config.CameraMoveStep);
        }

        public static void MoveCameraBackward()
        {
            CameraTransformationController.Instance.MoveCamera(
                Storage.Instance.SelectedCamera,
                MoveDirection.Backward,
                MainWindow.TheEngine._isShiftPressed ? MainWindow.Config.CameraMoveStep*10 : MainWindow.Config.CameraMoveStep);
        }

        public static void MoveCameraLeft()
        {
            CameraTransformationController.Instance.MoveCamera(
                Storage.Instance.SelectedCamera,
                MoveDirection.Left,
                MainWindow.TheEngine._isShiftPressed ? MainWindow.Config.CameraMoveStep*10 : MainWindow.Config.CameraMoveStep);
        }

        public static void MoveCameraRight()
        {
            CameraTransformationController.Instance.MoveCamera(
                Storage.Instance.SelectedCamera,
                MoveDirection.Right,
                MainWindow.TheEngine._isShiftPressed ? MainWindow.Config.CameraMoveStep*10 : MainWindow.Config.CameraMoveStep);
        }

        /// <summary>
        /// Rotation uses CameraRotateStep, not the move step, with the same tenfold factor under
        /// shift.
        /// </summary>
        public static void RotateCameraLeft()
        {
            CameraTransformationController.Instance.RotateCamera(
                Storage.Instance.SelectedCamera,
                RotateDirection.Left,
                MainWindow.TheEngine._isShiftPressed ? MainWindow.Config.CameraRotateStep*10 : MainWindow.Config.CameraRotateStep);
        }

        public static void RotateCameraRight()
        {
            CameraTransformationController.Instance.RotateCamera(
                Storage.Instance.SelectedCamera,
                RotateDirection.Right,
                MainWindow.TheEngine._isShiftPressed ? MainWindow.Config.CameraRotateStep*10 : MainWindow.Config.CameraRotateStep);
        }

        public static void RotateCameraUp()
        {
            CameraTransformationController.Instance.RotateCamera(
                Storage.Instance.SelectedCamera,
                RotateDirection.Up,
                MainWindow.TheEngine._isShiftPressed ? MainWindow.Config.CameraRotateStep*10 : MainWindow.Config.CameraRotateStep);
        }

        public static void RotateCameraDown()
        {
            CameraTransformationController.Instance.RotateCamera(
                Storage.Instance.SelectedCamera,
                RotateDirection.Down,
                MainWindow.TheEngine._isShiftPressed ? MainWindow.Config.CameraRotateStep*10 : MainWindow.Config.CameraRotateStep);
        }

        /// <summary>
        /// Tilting goes through RotateCamera with its own TiltLeft and TiltRight directions.
        /// </summary>
        public static void TiltCameraLeft()
        {
            CameraTransformationController.Instance.RotateCamera(
                Storage.Instance.SelectedCamera,
                RotateDirection.TiltLeft,
                MainWindow.TheEngine._isShiftPressed ? MainWindow.Config.CameraRotateStep*10 : MainWindow.Config.CameraRotateStep);
        }

        public static void TiltCameraRight()
        {
            CameraTransformationController.Instance.RotateCamera(
                Storage.Instance.SelectedCamera,
                RotateDirection.TiltRight,
                MainWindow.TheEngine._isShiftPressed ? MainWindow.Config.CameraRotateStep*10 : MainWindow.Config.CameraRotateStep);
        }

        public static void CameraMoveStepIncrease()
        {
            // Presses compound: a step of 2 becomes 10, then 50.
            MainWindow.Config.CameraMoveStep *= 5;
            Logger.Info("Camera move step=" + MainWindow.Config.CameraMoveStep);
        }

        public static void CameraMoveStepDecrease()
        {
            // Divides by five, so 10 goes back to 2. No lower bound is applied here.
            MainWindow.Config.CameraMoveStep /= 5;
            Logger.Info("Camera move step=" + MainWindow.Config.CameraMoveStep);
        }

        public static void CameraRotateStepIncrease()
        {
            MainWindow.Config.CameraRotateStep *= 5;
            Logger.Info("Camera rotate step=" + MainWindow.Config.CameraRotateStep);
        }

        public static void CameraRotateStepDecrease()
        {
            MainWindow.Config.CameraRotateStep /= 5;
            Logger.Info("Camera rotate step=" + MainWindow.Config.CameraRotateStep);
        }

        public static void SceneMoveStepIncrease()
        {
            MainWindow.Config.SceneMoveStep *= 5;
            Logger.Info("Scene move step=" + MainWindow.Config.SceneMoveStep);
        }

        public static void SceneMoveStepDecrease()
        {
            MainWindow.Config.SceneMoveStep /= 5;
            Logger.Info("Scene move step=" + MainWindow.Config.SceneMoveStep);
        }

        public static void PreviousCamera()
        {
            // Adding Count before subtracting one keeps the index non-negative. At index 0 of 4
            // items, (0+4-1)%4 = 3, which wraps to the last camera. With nothing selected (-1) it
            // gives 2. With no items, the modulo throws DivideByZeroException.
            var lb = (MainWindow.TheEngine.lbCameras);
            lb.SelectedIndex = (lb.SelectedIndex + lb.Items.Count - 1) % lb.Items.Count;
        }

        public static void NextCamera()
        {
            var lb = (MainWindow.TheEngine.lbCameras);
            // At index 3 of 4 items, (3+1)%4 = 0, which wraps to the first camera. With nothing
            // selected (-1) it picks index 0.
            lb.SelectedIndex = (lb.SelectedIndex + 1) % lb.Items.Count;
        }

        public static void QuickSwitchCamera()
        {
            var lb = (MainWindow.TheEngine.lbCameras);
            // Selects the camera held in the engine's _lastCamera. Only the list box selection is
            // changed here.
            lb.SelectedItem = MainWindow.TheEngine._lastCamera;
        }
    }
}
