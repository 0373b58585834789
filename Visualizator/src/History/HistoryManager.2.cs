namespace Visualizator.History
{
    /// <summary>
    /// A history item that gathers child items into one undo step.
    /// </summary>
    public interface ITransaction
    {
        void Add(HistoryItem item, bool merge = false);
    }

    /// <summary>
    /// The kinds of object a history entry can refer to.
    /// </summary>
    internal enum ObjectType
    {
        Model,
        Camera,
        Light,
        Other,
        ModelGroup,
    }
}
