/*
 * Records a mouse-driven transformation of the scene so it can be undone. The item is created with
 * the transform from before the action, and NewTransform and the scale vectors are set afterwards
 * through public members. Undo and Redo assign the stored transform to the root visual and the
 * stored scale to the selected camera. The item serializes itself by hand and stores each
 * transform as a matrix, and a zoom item can merge with a later zoom item of the same action.
 */
using System.Runtime.Serialization;
using System.Windows.Media.Media3D;
using MouseAction = Visualizator.Config.MouseAction;

namespace Visualizator.History
{
    [System.Serializable]
    internal class SceneTransformationHistoryItem : HistoryItem, ISerializable
    {
        public Transform3D OldTransform { get; set; }
        public MouseAction Action { get; set; }

        public Transform3D NewTransform { get; set; }

        public Vector3D NewScaleVector;
        public Vector3D OldScaleVector;

        public SceneTransformationHistoryItem(Transform3D oldTransform, MouseAction action)
        {
            OldTransform = oldTransform;
            Action = action;
        }

        /// <summary>
        /// Rebuilds the item from the keys written by GetObjectData. Each transform comes back as a
        /// MatrixTransform3D of its stored matrix, whatever transform type it was before.
        /// </summary>
        protected SceneTransformationHistoryItem(SerializationInfo info, StreamingContext context)
        {
            OldScaleVector = (Vector3D)info.GetValue("ov", typeof (Vector3D));
            NewScaleVector = (Vector3D)info.GetValue("nv", typeof (Vector3D));

            OldTransform = new MatrixTransform3D((Matrix3D)info.GetValue("ot", typeof (Matrix3D)));
            NewTransform = new MatrixTransform3D((Matrix3D)info.GetValue("nt", typeof (Matrix3D)));

            Action = (MouseAction)info.GetValue("ma", typeof (MouseAction));

        }

        public override string Title
        {
            get
            {
                // The resource key is "action" followed by the action's name, so ZoomScene gives
                // "actionZoomScene".
                return Utils.GetUIString("action" + Action);
            }
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("ov", OldScaleVector);
            info.AddValue("nv", NewScaleVector);

            // Only the matrix Value of each transform is written, so both transforms must be set
            // before the item is serialized.
            info.AddValue("ot", OldTransform.Value);
            info.AddValue("nt", NewTransform.Value);

            info.AddValue("ma", Action);

        }

        public override void Undo()
        {
            base.Undo();
            MainWindow.TheEngine.Window.rootVisual.Transform = OldTransform;
            Storage.Instance.SelectedCamera.Scale = OldScaleVector;
        }

        public override void Redo()
        {
            base.Redo();
            MainWindow.TheEngine.Window.rootVisual.Transform = NewTransform;
            Storage.Instance.SelectedCamera.Scale = NewScaleVector;
        }

        /// <summary>
        /// Only zoom actions merge, and only with an item of the same action; the kept item keeps
        /// its OldTransform and takes the later NewTransform and NewScaleVector, so several zoom steps undo in one
        /// step.
        /// </summary>
        public override bool Merge(HistoryItem historyItem)
        {
            var item = historyItem as SceneTransformationHistoryItem;
            if (item == null ||
                item.Action != Action ||
                (Action != MouseAction.ZoomScene && Action != MouseAction.ZoomXScene &&
                 Action != MouseAction.ZoomYScene && Action != MouseAction.ZoomZScene))
                return false;

            NewTransform = item.NewTransform;
            NewScaleVector = item.NewScaleVector;

            return true;
        }
    }
}
