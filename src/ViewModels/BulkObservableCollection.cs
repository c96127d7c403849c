using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace FenroNor.PlantToolsLogWatcher.App.ViewModels;

/// <summary>
/// Collection with bulk replace. An ObservableCollection clear-and-add
/// raises one notification per entry. Here each bulk change raises
/// exactly one Reset.
/// </summary>
public sealed class BulkObservableCollection<T> : ObservableCollection<T>
{
    /// <summary>
    /// From how many entries an append counts as "bulk" and thus triggers
    /// a Reset instead of n Add notifications.
    /// </summary>
    private const int ResetThreshold = 64;

    public BulkObservableCollection() { }

    public BulkObservableCollection(IEnumerable<T> items) : base(items) { }

    /// <summary>
    /// Replaces the entire content with a single Reset notification.
    /// </summary>
    public void ReplaceAll(IEnumerable<T> items)
    {
        if (items is null) throw new ArgumentNullException(nameof(items));

        // Writes go to the inner Items list so no per-item events fire; CheckReentrancy throws if
        // a CollectionChanged handler is changing the collection.
        CheckReentrancy();
        Items.Clear();
        foreach (var item in items)
        {
            Items.Add(item);
        }

        RaiseReset();
    }

    /// <summary>
    /// Appends; from <see cref="ResetThreshold"/> entries it uses a
    /// single Reset instead of n Add notifications.
    /// </summary>
    public void AddRange(IReadOnlyList<T> items)
    {
        if (items is null) throw new ArgumentNullException(nameof(items));
        // An empty list raises nothing, not even a Reset.
        if (items.Count == 0) return;

        // Below 64 items the normal Add path keeps fine-grained Add notifications, so bound lists
        // can animate or keep selection.
        if (items.Count < ResetThreshold)
        {
            foreach (var item in items)
            {
                Add(item);
            }
            return;
        }

        CheckReentrancy();
        foreach (var item in items)
        {
            Items.Add(item);
        }

        RaiseReset();
    }

    /// <summary>
    /// Mirrors what ObservableCollection raises itself for a clear: Count, indexer, then one Reset.
    /// </summary>
    private void RaiseReset()
    {
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        // "Item[]" is the indexer property name bindings listen to; without it indexer bindings
        // would keep stale values.
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
