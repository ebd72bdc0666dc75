/*
 * Adds many items with a single notification. Writing to the protected Items list skips per-item
 * events. Afterwards, Count, the indexer and one Reset CollectionChanged are raised, so bound
 * views refresh once.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace BusXplorer.Utils;

public class RangeObservableCollection<T> : ObservableCollection<T>
{
    
    public void AddRange(IEnumerable<T>? values)
    {
        // A null sequence returns without raising any event.
        if (values == null)
        {
            return;
        }
        foreach (var value in values)
        {
            this.Items.Add(value);
        }
        this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        this.OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
    
    public void ReplaceAll(IEnumerable<T>? values)
    {
        this.Items.Clear();
        // A null sequence still clears the collection and raises the Reset.
        if (values != null)
        {
            foreach (var value in values)
            {
                this.Items.Add(value);
            }
        }
        this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        this.OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
