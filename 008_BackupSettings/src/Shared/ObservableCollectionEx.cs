using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace BackupSettings.Shared
{
    /// <summary>
    /// Raises a Reset collection change whenever any item raises PropertyChanged, so views bound to
    /// the collection refresh when an item is edited.
    /// </summary>
    public class ObservableCollectionEx<T> : ObservableCollection<T>
        where T : INotifyPropertyChanged
    {
        public ObservableCollectionEx ()
        {
            // Listen for changes on the ObservableCollection
            CollectionChanged += ObservableCollectionEx_CollectionChanged;

        }//ctor

        void ObservableCollectionEx_CollectionChanged (object sender, NotifyCollectionChangedEventArgs e)
        {
            
            // Add, Remove and Replace change which items are listened to; Clear is handled in ClearItems.
            if (e.Action == NotifyCollectionChangedAction.Remove || e.Action == NotifyCollectionChangedAction.Replace)
            {
                // stop listening to removed entities
                foreach (T oldlocEntityViewModel in e.OldItems)
                    oldlocEntityViewModel.PropertyChanged -= this.EntityViewModelPropertyChanged;
            }
            if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Replace)
            {
                // listen to added entities
                foreach (T newlocEntityViewModel in e.NewItems)
                    newlocEntityViewModel.PropertyChanged += this.EntityViewModelPropertyChanged;
            }
        }//

        protected override void ClearItems ()
        {
            // stop listening to every entity before the collection is emptied
            foreach (T oldlocEntityViewModel in this)
                oldlocEntityViewModel.PropertyChanged -= this.EntityViewModelPropertyChanged;
            base.ClearItems();
        }

        // an item in the collection raised PropertyChanged, so pass it along to any listener as a reset
        public void EntityViewModelPropertyChanged (Object sender, PropertyChangedEventArgs e)
        {
            // A Reset names no item or property, so listeners have to re-read the whole
            // collection. Any property change on any item triggers it.
            var resetEvent = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);
            
            this.OnCollectionChanged(resetEvent);
        }
    }//class
}
