using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using Contracts;

namespace Visualizator
{
    /// <summary>
    /// Represents node in scene tree
    /// </summary>
    [Serializable]
    public abstract class ModelTreeNode: IModelTreeNode
    {
        public const string PATH_DELIMITER = "/";

        public IModelGroup _Parent;

        /// <summary>
        /// Gets the name of the node
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// Gets or sets the title of the node.
        /// </summary>
        public abstract string Title { get; set; }

        /// <summary>
        /// Gets or sets the parent of this node.
        /// </summary>
        public virtual IModelGroup Parent
        {
            get { return _Parent; }
            set
            {
                // Returning early keeps a node from being removed from and re-added to the same
                // parent's children.
                if (value == _Parent)
                {
                    return;
                }

                if (_Parent != null)
                {
                    _Parent.Children.Remove(this);
                }

                _Parent = value;

                // The Contains check keeps the node listed once, even if the new parent already
                // holds it.
                if (value != null && !value.Children.Contains(this))
                {
                    value.Children.Add(this);
                }
            }
        }

        /// <summary>
        /// Gets the full path from the root of the tree to this node..
        /// </summary>
        public string FullPath
        {
            get
            {
                // A null parent and the scene root add nothing, so a model "b" in group "A" under
                // the root gets "/A/b".
                return (Parent == null || Parent == Storage.Instance.ModelTree ? "" : Parent.FullPath) + PATH_DELIMITER + Name;
            }
        }
    }
}
