namespace Contracts
{
    /// <summary>
    /// Узел дерева моделей, могут быть как моделями, так и группами моделей
    /// </summary>
    public interface IModelTreeNode
    {
        /// <summary>
        /// Null for a root node.
        /// </summary>
        IModelGroup Parent { get; set; }
        string Name { get; }
        string Title { get; set; }
        /// <summary>
        /// Path from the root down to this node, in the form GetNodeByFullPath expects.
        /// </summary>
        string FullPath { get; }
    }
}
