/*
 * Holds a group's child nodes as an observable collection that keeps each node's Parent in step
 * with membership, and drops a model from storage once no node holds it.
 */
using System.Collections.ObjectModel;
using Contracts;

namespace Visualizator
{
    public class TreeNodeList : ObservableCollection<IModelTreeNode>, ITreeNodeList
    {
        [System.NonSerialized]
        private readonly IModelGroup _parent;

        public TreeNodeList(IModelGroup parent)
        {
            _parent = parent;
        }

        /// <summary>
        /// Hides rather than overrides the base Add, so it runs only through a TreeNodeList
        /// reference; a node already present is ignored.
        /// </summary>
        public new void Add(IModelTreeNode node)
        {
            if (Contains(node)) return;
            node.Parent = _parent;
            base.Add(node);
        }

        public new bool Remove(IModelTreeNode node)
        {
            bool res = false;
            if (Contains(node))
            {
                res = base.Remove(node);
                node.Parent = null;
                var nodeHolder = node as IModel3DHolder;
                if (nodeHolder != null)
                {
                    var model = nodeHolder.Model;
                    // The model leaves storage only when no holder of it remains.
                    if (Storage.Instance.GetModelHolders(model).Count == 0)
                    {
                        Storage.Instance.Models.Remove(model);
                    }
                }
            }

            return res;
        }
    }
}
