/*
 * Records one camera move as an undoable history step, keeping the camera's name, its positions
 * before and after, and the move direction. Undo and Redo look the camera up by name and write
 * back the matching position. Merge lets consecutive moves in the same direction collapse into a
 * single step.
 */
using System;
using System.Windows.Media.Media3D;
using Contracts;

namespace Visualizator.History
{
    [Serializable]
    public class CameraMovedHistoryItem : HistoryItem
    {
        private readonly string _cameraName;
        private readonly MoveDirection _direction;
        private readonly Point3D _oldPosition;
        /// <summary>
        /// Not readonly because Merge moves it forward.
        /// </summary>
        private Point3D _newPosition;


        public CameraMovedHistoryItem(string cameraName, Point3D oldPosition, Point3D newPosition, MoveDirection direction)
        {
            _cameraName = cameraName;
            _oldPosition = oldPosition;
            _newPosition = newPosition;
            _direction = direction;
        }

        public override string Title
        {
            // The direction name picks the UI string key, e.g. "camera" plus the direction's name. A
            // camera removed since is named by its name.
            get { return string.Format(Utils.GetUIString("historyCameraMoved"), Storage.Instance.GetCameraByName(_cameraName)?.Title ?? _cameraName, Utils.GetUIString("camera" + _direction)); }
        }

        public override void Undo()
        {
            base.Undo();
            Storage.Instance.GetCameraByName(_cameraName).Camera.Position = _oldPosition;
        }

        public override void Redo()
        {
            base.Redo();
            Storage.Instance.GetCameraByName(_cameraName).Camera.Position = _newPosition;
        }

        /// <summary>
        /// Any other item type or a different direction is refused. Otherwise this item keeps its
        /// own old position and takes the other item's new one, so undoing it restores the position
        /// from before both moves.
        /// </summary>
        public override bool Merge(HistoryItem historyItem)
        {
            var item = historyItem as CameraMovedHistoryItem;
            if (item == null || item._direction != _direction) { return false; }

            _newPosition = item._newPosition;

            return true;
        }
    }
}
