/*
 * Records a switch of the selected camera so that it can be undone and redone. Cameras are kept by
 * name and looked up in Storage again on each Undo or Redo. The titles shown in the history list
 * are captured once, at construction.
 */
using System;
using Contracts;

namespace Visualizator.History
{
    [Serializable]
    public class CameraChangedHistoryItem : HistoryItem
    {
        private readonly string _newCameraName;
        private readonly string _oldCameraName;
        private readonly string _oldCameraTitle;
        private readonly string _newCameraTitle;

        public CameraChangedHistoryItem(string oldCameraName, string newCameraName)
        {
            _oldCameraName = oldCameraName;
            _newCameraName = newCameraName;

            // The titles are captured now, so the caption stays fixed later. If no camera has the
            // given name, the name itself is used as the title.
            var cameraByName = Storage.Instance.GetCameraByName(_oldCameraName);
            _oldCameraTitle = cameraByName == null ? oldCameraName : cameraByName.Title;

            cameraByName = Storage.Instance.GetCameraByName(_newCameraName);
            _newCameraTitle = cameraByName == null ? newCameraName : cameraByName.Title;
        }

        public override string Title
        {
            get { return string.Format(Utils.GetUIString("historyChangeCamera"), _oldCameraTitle, _newCameraTitle); }
        }

        public override void Undo()
        {
            base.Undo();
            // The lookup result is assigned as it is, even when no camera with the old name exists
            // any more.
            Storage.Instance.SelectedCamera = Storage.Instance.GetCameraByName(_oldCameraName);
        }

        public override void Redo()
        {
            base.Redo();
            Storage.Instance.SelectedCamera = Storage.Instance.GetCameraByName(_newCameraName);
        }
    }
}
