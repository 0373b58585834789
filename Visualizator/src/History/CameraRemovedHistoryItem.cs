/*
 * Records the removal of a camera and keeps the camera object itself. Undo adds that same instance
 * back to Storage's camera list, and Redo removes it again by its name.
 */
using System;
using Contracts;

namespace Visualizator.History
{
    [Serializable]
    public class CameraRemovedHistoryItem : HistoryItem
    {
        private readonly ICameraWithMetaData _camera;

        public CameraRemovedHistoryItem(ICameraWithMetaData camera)
        {
            _camera = camera;
        }

        public override string Title
        {
            get { return "Camera removed " + _camera.Title; }
        }

        public override void Undo()
        {
            base.Undo();
            Storage.Instance.Cameras.Add(_camera);
        }

        public override void Redo()
        {
            base.Redo();
            Storage.Instance.RemoveCameraByName(_camera.Name);
        }
    }
}
