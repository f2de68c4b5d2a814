using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using Diskat.Core;

namespace Diskat.UI;

/// The row data shown inside the table.
public sealed class Row : System.ComponentModel.INotifyPropertyChanged
{
    private readonly string _name;
    private long _fileSize;
    private readonly DateTime _fileTime;
    private readonly long _summaryCount;
    private bool _isExpanded;

    /// <summary>
    /// Raised when a value changes after the row has been built,
    /// such as the expand state or sizes that change while a scan runs.
    /// </summary>
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public RowKind Kind { get; }

    public DirNode? Dir { get; }

    public DirNode Owner { get; }

    public int Depth { get; }

    private Row(RowKind kind, DirNode? dir, DirNode owner, int depth,
                string name, long size, DateTime time, long count = 0)
    {
        Kind = kind;
        Dir = dir;
        Owner = owner;
        Depth = depth;
        _name = name;
        _fileSize = size;
        _fileTime = time;
        _summaryCount = count;
    }

    public static Row ForDir(DirNode d, int depth)
        => new(RowKind.Dir, d, d.Parent!, depth, d.Name, 0, default);

    public static Row ForFile(DirNode owner, FileItem f, int depth)
        => new(RowKind.File, null, owner, depth, f.Name, f.Size, f.LastWriteUtc);

    public static Row ForSummary(DirNode owner, long count, long size, int depth)
        => new(RowKind.Summary, null, owner, depth, "", size, default, count);

    public string Name => Kind == RowKind.Summary ? Loc.F("MoreFiles", FileOps.FormatCount(_summaryCount)) : _name;

    /// <summary>Where the item is on the disk.</summary>
    public string FullPath => Kind switch
    {
        RowKind.Dir => Dir!.FullPath,
        RowKind.File => System.IO.Path.Join(Owner.FullPath, _name),
        _ => Owner.FullPath,
    };

    public long SizeBytes => Kind == RowKind.Dir
        ? Interlocked.Read(ref Dir!.Size)
        : _fileSize;

    public string Size => FileOps.FormatSize(SizeBytes);

    /// The share of the parent's size, kept between 0 and 100 %.
    public double Percent
    {
        get
        {
            long basis = Kind == RowKind.Dir
                ? Dir!.Parent is { } parent ? Interlocked.Read(ref parent.Size) : SizeBytes
                : Interlocked.Read(ref Owner.Size);

            return basis <= 0 ? 0 : Math.Clamp(SizeBytes * 100.0 / basis, 0, 100);
        }
    }

    public string PercentText => Percent.ToString("0.0") + " %";

    public string Files => Kind switch
    {
        RowKind.Dir => FileOps.FormatCount(Interlocked.Read(ref Dir!.FileCount)),
        RowKind.Summary => FileOps.FormatCount(_summaryCount),
        _ => "",
    };

    public string Folders => Kind == RowKind.Dir
        ? FileOps.FormatCount(Interlocked.Read(ref Dir!.DirCount)) : "";

    /// Raw numeric counts, for the table's numeric sorting.
    public long FileCountValue => Kind == RowKind.Dir
        ? Interlocked.Read(ref Dir!.FileCount)
        : Kind == RowKind.Summary ? _summaryCount : 1;

    public long DirCountValue => Kind == RowKind.Dir
        ? Interlocked.Read(ref Dir!.DirCount) : -1;

    public long TimeValue => (Kind == RowKind.Dir ? Dir!.LastWriteUtc : _fileTime).Ticks;

    public string Modified
    {
        get
        {
            DateTime t = Kind == RowKind.Dir ? Dir!.LastWriteUtc : _fileTime;
            if (t == default || t.Year < 1980) return "";
            return t.ToLocalTime().ToString(Loc.T("DateFormat"), CultureInfo.InvariantCulture);
        }
    }

    public Thickness Indent => new(Depth * 18, 0, 0, 0);

    /// Whether the row has something to expand into.
    public bool HasChildren => Kind == RowKind.Dir
        && !Dir!.IsLink
        && (Dir.Children.Length > 0 || Dir.OwnFiles > 0 || !Dir.Scanned);

    /// The expand state shown in the tree.
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded != value)
            {
                _isExpanded = value;
                if (Dir is not null) Dir.IsExpanded = value;
                Raise(nameof(IsExpanded));
            }
        }
    }

    /// The symbol shown at the front of the name; a folder flips to the open form when the row is expanded.
    public Geometry IconGeometry => Kind switch
    {
        RowKind.Dir => _isExpanded ? Icons.FolderOpen : Icons.Folder,
        RowKind.Summary => Icons.Dots,
        _ => Icons.File,
    };

    public Brush IconFill => Kind switch
    {
        RowKind.Dir => Dir!.AccessDenied ? Palette.DangerSoft : Dir.IsLink ? Palette.MutedSoft : Palette.FolderFill,
        RowKind.Summary => Palette.Muted,
        _ => Palette.FileFill,
    };

    public Brush IconStroke => Kind switch
    {
        RowKind.Dir => Dir!.AccessDenied ? Palette.Danger : Dir.IsLink ? Palette.Muted : Palette.Folder,
        RowKind.Summary => Palette.Muted,
        _ => Palette.FileIcon,
    };

    /// A label separate from the name — telling the state a folder is in.
    public string? Note
    {
        get
        {
            if (Kind == RowKind.Dir && Dir!.BadName) return Loc.T("NoteBadName");
            if (Kind == RowKind.Dir && Dir!.AccessDenied) return Loc.T("NoteDenied");
            if (Kind == RowKind.Dir && Dir!.IsLink) return Loc.T("NoteLink");
            return null;
        }
    }

    public Brush BarBrush => Kind == RowKind.Dir && Dir!.Parent is null
        ? Palette.Accent : Palette.ForPercent(Percent);

    public FontWeight Weight => Kind == RowKind.Dir && Depth == 0
        ? FontWeights.SemiBold : FontWeights.Normal;

    /// <summary>
    /// Puts a new size into a file row and tells
    /// the screen about it.
    /// </summary>
    public void SetFileSize(long size)
    {
        _fileSize = size;
        Refresh();
    }

    /// <summary>
    /// Tells the screen that every value of the row may have changed.
    /// </summary>
    public void Refresh() => PropertyChanged?.Invoke(this, AllChanged);

    private void Raise(string name)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        // The folder icon follows the expand state.
        if (name == nameof(IsExpanded))
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IconGeometry)));
    }

    private static readonly System.ComponentModel.PropertyChangedEventArgs AllChanged = new(string.Empty);
}
