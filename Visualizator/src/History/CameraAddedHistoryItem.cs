/*
 * Undo record for adding a camera: after the base handling, undo removes this exact camera
 * instance from storage and redo adds it back to the list.
 */
using System;
using Contracts;

namespace Visualizator.History
{
    [Serializable]
    public class CameraAddedHistoryItem : HistoryItem
    {
        private readonly ICameraWithMetaData _camera;

        public CameraAddedHistoryItem(ICameraWithMetaData camera)
        {
            _camera = camera;
        }

        public override string Title
        {
            get { return "Camera added " + _camera.Title; } }

        public override void Undo() {
            base.Undo();
            Storage.Instance.Cameras.Remove(_camera);
        }

        public override void Redo() {
            base.Redo();
            Storage.Instance.Cameras.Add(_camera);
        }
    }
}
