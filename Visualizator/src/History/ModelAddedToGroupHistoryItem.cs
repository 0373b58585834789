/*
 * Records that a model holder was placed under a group. The paths of the holder and of its parent
 * are captured at construction and resolved through Storage again on every Undo, Redo and Title
 * read. Undo detaches the holder by clearing its parent. Redo builds a new holder under the
 * parent. It reuses a stored model with the same name, or re-adds the kept one if none exists.
 */
using System;
using Contracts;
using System.Windows;

namespace Visualizator.History
{
    [Serializable]
    public class ModelAddedToGroupHistoryItem : HistoryItem
    {
        private readonly string _modelName;
        private readonly string _modelPath;
        private readonly string _modelTitle;
        private readonly string _parentPath;
        /// <summary>
        /// Undo takes the model out of Storage with its last holder; Redo puts this one back.
        /// </summary>
        private readonly IModel3DWithMetaData _model;

        public ModelAddedToGroupHistoryItem(IModel3DHolder model3DHolder)
        {
            _model = model3DHolder.Model;
            _modelName = model3DHolder.Name;
            _modelTitle = model3DHolder.Title;
            _parentPath = model3DHolder.Parent.FullPath;
            _modelPath = model3DHolder.FullPath;
        }

        public override string Title
        {
            get
            {
                // The parent is looked up on each read, so the caption shows "null" once that path
                // no longer resolves.
                var newParent = Storage.Instance.GetNodeByFullPath(_parentPath);
                return "Model " + _modelTitle + " added to " + (newParent == null ? "null" : newParent.Title);
            }
        }

        public override void Undo()
        {
            base.Undo();
            Storage.Instance.GetNodeByFullPath(_modelPath).Parent = null;
        }

        public override void Redo()
        {
            base.Redo();
            var storage = Storage.Instance;
            var model = storage.GetModelByName(_modelName);
            if (model == null) storage.Models.Add(model = _model);
            new Model3DHolder(model, (IModelGroup)storage.GetNodeByFullPath(_parentPath)) { Title = _modelTitle };
        }
    }
}
