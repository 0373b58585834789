/*
 * Adds history items to a transaction; the merge flag defaults to false.
 */
namespace Visualizator.History
{
    public interface ITransaction
    {
        void Add(HistoryItem item, bool merge = false);
    }
}
