using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Diskat.UI;

/// <summary>
/// The tree's rows. Expanding a folder or rebuilding the tree changes many rows at once, so each
/// change tells the list once (a Reset) instead of once per row.
/// </summary>
public sealed class RowCollection : ObservableCollection<Row>
{
    public void ReplaceAll(IEnumerable<Row> rows)
    {
        CheckReentrancy();
        Items.Clear();
        foreach (var r in rows) Items.Add(r);
        Reset();
    }

    public void InsertRange(int index, IEnumerable<Row> rows)
    {
        CheckReentrancy();
        foreach (var r in rows) Items.Insert(index++, r);
        Reset();
    }

    public void RemoveRange(int index, int count)
    {
        CheckReentrancy();
        for (int i = 0; i < count; i++) Items.RemoveAt(index);
        Reset();
    }

    private void Reset()
    {
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
