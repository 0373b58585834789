/*
 * Records the creation of a model group so that history can undo and redo it. The constructor
 * stores names and paths instead of the group object. Undo finds the group by its path and
 * detaches it by clearing Parent. Redo builds a new ModelGroup under the parent found by path and
 * restores its title.
 */
using System;
using Contracts;

namespace Visualizator.History
{
    [Serializable]
	public class GroupAddedHistoryItem : HistoryItem
	{
		private readonly string _groupName;
		private readonly string _groupPath;
        private readonly string _groupTitle;
		private readonly string _parentPath;

		public GroupAddedHistoryItem(IModelGroup group)
		{
			_groupPath = group.FullPath;
			_groupName = group.Name;
			_parentPath = group.Parent.FullPath;
            _groupTitle = group.Title;
		}

		public override string Title
		{
            get
            {
                // The parent is resolved when the title is read, so the text reflects the parent's
                // current title.
                IModelTreeNode nodeByFullPath = Storage.Instance.GetNodeByFullPath(_parentPath);
                string text = "Group " + _groupTitle + " added to " + (nodeByFullPath != null ? nodeByFullPath.Title : "BUG:JDOE");
                return text;
            }
		}

        public override void Undo()
        {
            base.Undo();
            Storage.Instance.GetNodeByFullPath(_groupPath).Parent = null;
        }

		public override void Redo()
		{
			base.Redo();
            ModelGroup modelGroup = new ModelGroup(_groupName, (IModelGroup)Storage.Instance.GetNodeByFullPath(_parentPath));
            modelGroup.Title = _groupTitle;
		}
	}
}
