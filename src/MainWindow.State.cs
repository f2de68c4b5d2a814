using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using Diskat.Core;

namespace Diskat;

public partial class MainWindow : Window
{
    // ---------------- state ----------------

    private bool _busy;                   // a delete, rescan or export is running
    private bool _statsStale;             // the tree changed after the scan; the type and age figures are from the scan
    private bool _scanStopped;            // the last scan was stopped by the user
    private bool _checkingUpdates;

    // Top files and search result.
    private ObservableCollection<TopFileVM>? _topList;
    private ObservableCollection<TopFileVM>? _searchList;

    /// <summary>
    /// Set while the rows are replaced, so SelectionChanged does not move the map root.
    /// </summary>
    private bool _suppressSelection;

    private Scanner? _scanner;
    private CancellationTokenSource? _cts;
    private Task? _scanTask;
    private DirNode? _root;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Counts the timer ticks; every fifth one does a full rebuild.
    /// </summary>
    private int _tick;
    private bool _isScanning;
    private bool _isAdmin;
}
