/*
 * Undo record for deleting a model: undo adds the kept instance back to storage, while redo
 * removes it again by looking it up by Name, not by the instance.
 */
using System;
using Contracts;

namespace Visualizator.History
{
    [Serializable]
    public class ModelRemovedHistoryItem : HistoryItem
    {
        private readonly IModel3DWithMetaData _model;

        public ModelRemovedHistoryItem (IModel3DWithMetaData model)
        {
            _model = model;
        }

        public override string Title
        {
            get { return "Model removed " + _model.Title; } }

        public override void Undo() {
            base.Undo();
            Storage.Instance.Models.Add(_model);
        }

        public override void Redo() {
            base.Redo();
            Storage.Instance.RemoveModelByName(_model.Name);
        }
    }
}
