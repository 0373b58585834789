/*
 * Groups the history entries produced while a file loads into one undoable transaction. While
 * recording, the history manager passes child entries through Add, and Undo reverts them newest
 * first. The child list is not serialized. Redo therefore replays the load inside a fresh
 * transaction and adopts the children that run produces.
 */
using System;
using System.Collections.Generic;
using Contracts;

namespace Visualizator.History
{
    [Serializable]
    public class FileLoadedHistoryItem : HistoryItem, ITransaction
    {
        private readonly FileProbe _fileProbe;
        [NonSerialized]
        private List<HistoryItem> _items = new List<HistoryItem>();

        public FileLoadedHistoryItem(FileProbe fileProbe)
        {
            _fileProbe = fileProbe;
        }

        public override string Title
        {
            get { return string.Format(Utils.GetUIString("historyFileLoaded"), _fileProbe.NameExt); }
        }

        public void Add(HistoryItem item, bool merge = false)
        {
            // With merge set, the new item may be folded into the last recorded one. It is
            // appended only when there is nothing yet or when that Merge returns false.
            if (merge && _items.Count > 0 && _items[_items.Count - 1].Merge(item))
                return;

            _items.Add(item);
        }

        public override void Undo()
        {
            base.Undo();

            // Children are undone in reverse order of recording, so later changes are reverted
            // before the ones they were built on.
            for (int i = _items.Count - 1; i >= 0; i--)
                _items[i].Undo();
        }

        public override void Redo()
        {
            base.Redo();

            var historyManager = HistoryManager.Instance;

            // This code relies on:
            // - Assumption, that loading process is deterministic, so is able to generate tha same 
            // history items on repeat; 
            // - and that creatures of history items are ready-to-use in a state, what they are recorded.
            var transaction = new FileLoadedHistoryItem(null);
            // Read-only is lifted for the reload so that the manager records into the transaction.
            // Afterwards it is set back to its former value.
            bool wasReadOnly = historyManager.ReadOnly;
            historyManager.ReadOnly = false;
            historyManager.StartTransaction(transaction);
            Storage.Instance.LoadData(_fileProbe.Path, true, "unknown");
            historyManager.StopTransaction();
            historyManager.ReadOnly = wasReadOnly;

            // The reload must record exactly one entry, and that entry must itself be a file-load
            // transaction. Its children then replace this one's.
            var count = transaction._items.Count;
            if (count != 1)
                throw new Exception("FileLoadedHistoryItem: Items.Count=" + count);
            var res = transaction._items[0] as FileLoadedHistoryItem;
            if (res == null)
                throw new Exception("History item is not FileLoadedHistoryItem");
            _items = res._items;
        }
    }
}
