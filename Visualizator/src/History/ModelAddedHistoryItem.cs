/*
 * Records the adding of a model as a history step that holds the model object itself; Undo removes
 * that object from the storage's model collection and Redo adds it back.
 */
using System;
using Contracts;

namespace Visualizator.History
{
    [Serializable]
    public class ModelAddedHistoryItem : HistoryItem
    {
        private readonly IModel3DWithMetaData _model;

        public ModelAddedHistoryItem(IModel3DWithMetaData model)
        {
            _model = model;
        }

        public override string Title
        {
            get { return "Model added " + _model.Title; }
        }

        public override void Undo()
        {
            base.Undo();
            Storage.Instance.Models.Remove(_model);
        }

        public override void Redo()
        {
            base.Redo();
            Storage.Instance.Models.Add(_model);
        }
    }
}
