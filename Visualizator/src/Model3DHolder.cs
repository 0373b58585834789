using System;
using System.Windows.Media.Media3D;
using HelixToolkit;
using Contracts;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Visualizator
{
    /// <summary>
    /// Represents a corresponding 3D model in MainWindow Viewport3D scene for specific model in ModelTree
    /// </summary>
    [Serializable]
    public sealed class Model3DHolder: ModelTreeNode, IModel3DHolder, ISerializable
    {
        /// <summary>
        /// The 3D object with metadata held by this node
        /// </summary>
        public IModel3DWithMetaData Model { get; private set; }

        #region Constructors

        /// <summary>
        /// Setting Parent also adds this holder to the parent's children.
        /// </summary>
        public Model3DHolder(IModel3DWithMetaData model, IModelGroup parent = null)
        {
            Model = model;
            Parent = parent;
        }       

        #endregion
        #region IModelTreeNode Members

        /// <summary>
        /// Gets the name of this node
        /// </summary>
        public override string Name
        {
            // Name and Title are delegated to the model, so Model must be non-null.
            get { return Model.Name; }
        }

        /// <summary>
        /// Gets or sets the title of this node
        /// </summary>
        public override string Title
        {
            get
            {
                return Model.Title;
            }
            set
            {
                Model.Title = value;
            }
        }
        #endregion

        #region Serialization stuff

        /// <summary>
        /// Only the model is written. The parent link is not stored, so a deserialized holder has
        /// no parent until one is set.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("m", Model);
        }

        private Model3DHolder(SerializationInfo info, StreamingContext context)
        {
            // The key must match the one written in GetObjectData.
            Model = (IModel3DWithMetaData)info.GetValue("m", typeof(IModel3DWithMetaData));
        }

        #endregion
    }
}
