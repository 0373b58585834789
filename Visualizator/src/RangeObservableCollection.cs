using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Visualizator
{
    /// <summary>
    /// Lets a batch of items be added with one Reset notification instead of one event per item.
    /// </summary>
    public class RangeObservableCollection<T> : ObservableCollection<T>
    {
        private bool _suppressNotification = false;

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (!_suppressNotification)
                base.OnCollectionChanged(e);
        }

        public void AddRange(IEnumerable<T> list, bool mainThread = true)
        {
            if (list != null)
            {
                _suppressNotification = true;
                // Null items are skipped.
                foreach (T item in list.Where(item => item != null))
                {
                    Add(item);
                }
            }
            // Switched off even for a null list, which UpdateRange may pass after switching it on.
            _suppressNotification = false;
            // With mainThread false no event is raised, so the caller must raise Reset later on
            // the UI thread.
            if (mainThread)
            {
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

        public void UpdateRange(IEnumerable<T> list, bool mainThread = true)
        {
            // Suppression is switched on before Clear so no event goes out for the emptied state;
            // AddRange switches it off again, whatever the list.
            _suppressNotification = true;
            Clear();
            AddRange(list, mainThread);
        }
    }
}
