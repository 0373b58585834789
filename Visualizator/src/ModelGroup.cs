/*
 * A named node of the model tree that holds child nodes. Setting Parent to null first detaches
 * every child, so removing a group empties it. Custom serialization stores the name, the title and
 * a copy of the child list. On load, the children are held aside and re-parented to this group
 * once deserialization finishes, which rebuilds Children through each child's Parent setter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Permissions;
using Contracts;

namespace Visualizator
{
    [Serializable]
    public class ModelGroup : ModelTreeNode, IModelGroup, ISerializable
    {
        /// <summary>
        /// Children Nodes
        /// </summary>
        public ITreeNodeList Children { get; private set; }

        public string _name;

        public sealed override string Title { get; set; }

        #region constructors & destructor

        /// <summary>
        /// The name is fixed at construction. Title starts equal to it and can change later.
        /// </summary>
        public ModelGroup(string name, IModelGroup parent = null) : base()
        {
            _name = name;
            this.Title = name;
            Children = new TreeNodeList(this);
            Parent = parent;
        }

        #endregion

        public sealed override IModelGroup Parent
        {
            get
            {
                return base.Parent;
            }
            set
            {
                if (value == null) // if we remove from the Parent
                    // detach all Children
                    foreach (var node in new List<IModelTreeNode>(Children))
                        node.Parent = null;
                base.Parent = value;
            }
        }

        public override string Name
        {
            get { return _name; }
        }

        #region serialization

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("n", _name);
            info.AddValue("t", Title);
            info.AddValue("l", new List<IModelTreeNode>(Children));
        }

        protected ModelGroup(SerializationInfo info, StreamingContext context)
        {
            _name = info.GetString("n");
            Title = info.GetString("t");
            Children = new TreeNodeList(this);
            // The listed nodes may not be fully deserialized yet, so they wait in _deserialized
            // until the OnDeserialized step re-parents them.
            _deserialized = (List<IModelTreeNode>)info.GetValue("l", typeof(List<IModelTreeNode>));
        }

        /// <summary>
        /// Restore Chardren pointer to Parent (current object)
        /// </summary>
        /// <param name="context"></param>
        [OnDeserialized]
        private void SetValuesOnDeserialized(StreamingContext context)
        {
            foreach (var node in _deserialized)
                node.Parent = this;
        }

        private List<IModelTreeNode> _deserialized;

        #endregion
    }
}
