/*
 * A tree node that holds child nodes, which are models or further groups.
 */
namespace Contracts
{
    public interface IModelGroup : IModelTreeNode
    {
        ITreeNodeList Children { get; }
    }
}
