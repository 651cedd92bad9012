using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace ZalbeLio.Classes
{
    /// <summary>
    /// ObservableCollection that adds range edits raising a single Reset instead of one event per
    /// item.
    /// </summary>
    public class ObservableCollectionAdv<T> : ObservableCollection<T>
    {
        public void RemoveRange(int index, int count)
        {
            // Throws if called from inside a CollectionChanged handler while several handlers are
            // attached, as the built-in edits do.
            CheckReentrancy();
            (this.Items as List<T>)?.RemoveRange(index, count);
            // A Reset notification is raised even when Items is not a List and nothing changed.
            OnReset();
        }

        public void InsertRange(int index, IEnumerable<T> collection)
        {
            CheckReentrancy();
            (this.Items as List<T>)?.InsertRange(index, collection);
            OnReset();
        }

        private void OnReset()
        {
            OnPropertyChanged("Count");
            // "Item[]" tells indexer bindings to re-read every index.
            OnPropertyChanged("Item[]");
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// WPF doesn't reload its bindings when a ObservableCollection changes, using this method forces it to reload all bindings
        /// </summary>
        public void RefeshData()
        {
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        private void OnPropertyChanged(string propertyName)
        {
            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
