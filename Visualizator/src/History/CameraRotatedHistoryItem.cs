using System;
using System.Windows.Media.Media3D;
using Contracts;

namespace Visualizator.History
{
    [Serializable]
    public class CameraRotatedHistoryItem : HistoryItem
    {
        private readonly RotateDirection _direction;
        private readonly Vector3D _oldLook;
        private readonly Vector3D _oldUp;
        /// <summary>
        /// Not readonly because Merge replaces the new values.
        /// </summary>
        private Vector3D _newLook;
        private Vector3D _newUp;
        private readonly string _cameraName;

        public CameraRotatedHistoryItem(string cameraName, Vector3D oldLook, Vector3D newLook, Vector3D oldUp, Vector3D newUp, RotateDirection direction)
        {
            _cameraName = cameraName;
            _direction = direction;
            _oldLook = oldLook;
            _newLook = newLook;
            _oldUp = oldUp;
            _newUp = newUp;
        }

        /// <summary>
        /// Gets the title of this undo/redo item suitable for showing in the UI.
        /// </summary>
        public override string Title
        {
            get
            {
                // The camera is looked up by name on each call; one removed since is named by its name.
                return string.Format(Utils.GetUIString("historyCameraRotated"), 
                    Storage.Instance.GetCameraByName(_cameraName)?.Title ?? _cameraName,
                    Utils.GetUIString("camera" + _direction)
                    );
            }
        }

        /// <summary>
        /// Undo this item
        /// </summary>
        public override void Undo()
        {
            // Base Undo runs before the camera directions are restored.
            base.Undo();
            Storage.Instance.GetCameraByName(_cameraName).Camera.LookDirection = _oldLook;
            Storage.Instance.GetCameraByName(_cameraName).Camera.UpDirection = _oldUp;
        }

        /// <summary>
        /// Redo this item
        /// </summary>
        public override void Redo()
        {
            base.Redo();
            Storage.Instance.GetCameraByName(_cameraName).Camera.LookDirection = _newLook;
            Storage.Instance.GetCameraByName(_cameraName).Camera.UpDirection = _newUp;
        }

        /// <summary>
        /// Merge with another item
        /// </summary>
        /// <param name="historyItem">Other item to merge with</param>
        /// <returns>Return true on success.</returns>
        public override bool Merge(HistoryItem historyItem)
        {
            // Consecutive rotations in the same direction collapse into one step. The old look and
            // up stay, and the new ones come from the later item. Other item types or directions
            // are not merged.
            var item = historyItem as CameraRotatedHistoryItem;
            if (item == null || item._direction != _direction)
            {
                return false;
            }

            _newLook = item._newLook;
            _newUp = item._newUp;
            return true;
        }
    }
}
