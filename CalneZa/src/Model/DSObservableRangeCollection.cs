/*
 * An ObservableCollection that adds or replaces many items with a single Reset notification.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace CalneZa.Model
{
    public class DSObservableRangeCollection<T> : ObservableCollection<T>
    {
        public void AddRange(IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                Items.Add(item);
            }
            NotifyReset();
        }

        public void ReplaceRange(IEnumerable<T> items)
        {
            var newItems = new List<T>(items);
            Items.Clear();
            AddRange(newItems);
        }

        void NotifyReset()
        {
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
