using System.Windows.Controls;
using System.Windows.Media.Media3D;

namespace Contracts
{
    /// <summary>
    /// Cодержит модель и связанные с ней данные в раставленные в виде дерева
    /// </summary>
    public interface IModel3DHolder:IModelTreeNode
    {
        /// <summary>
        /// The model stored in this tree node. One model may be held by several holders.
        /// </summary>
        IModel3DWithMetaData Model { get; }
    }
}
