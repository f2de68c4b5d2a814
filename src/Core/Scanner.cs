/*
 * Scans a directory tree on several dedicated threads and keeps per-directory sizes, the largest
 * files and lifetime totals by type and age up to date while the scan runs. Workers share one
 * stack of directories and a semaphore that holds one permit per pushed directory. Each worker
 * enumerates one directory at a time, adds that directory's own totals to every ancestor at once,
 * and pushes the subdirectories it found. A pending counter detects when the work is done. The Get
 * methods can be called during the scan to build snapshots from shared state.
 */
using System.Collections.Concurrent;
using System.IO.Enumeration;

namespace Diskat.Core;

public sealed class Scanner
{
    /// <summary>
    /// Size bound of the top-files heap; once it is full, a file must be strictly larger than the
    /// smallest one held to get in.
    /// </summary>
    public const int TopFileCapacity = 500;

    // One reusable options instance: no per-directory allocation, which matters
    // when enumerating millions of directories. IgnoreInaccessible=false lets
    // UnauthorizedAccessException propagate so we can mark the directory as
    // "denied" in the tree rather than silently showing it as empty.
    private static readonly EnumerationOptions Options = new()
    {
        RecurseSubdirectories = false,
        IgnoreInaccessible = false,
        AttributesToSkip = FileAttributes.None,
        ReturnSpecialDirectories = false,
        BufferSize = 64 * 1024,
    };

    /// <summary>
    /// Directories waiting to be processed; every Push adds one entry and one semaphore permit.
    /// </summary>
    private readonly ConcurrentStack<DirNode> _stack = new();
    /// <summary>
    /// Starts at zero permits; workers block here until a Push, a cancellation or the final worker
    /// releases it.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0);
    /// <summary>
    /// Min-heap keyed by file size, so Peek returns the smallest of the largest files kept.
    /// </summary>
    private readonly PriorityQueue<FileRecord, long> _topFiles = new();
    private readonly object _topLock = new();
    /// <summary>
    /// Shared admission size for the top-files heap, written only under _topLock and read
    /// lock-free; it never goes down once the heap is full.
    /// </summary>
    private long _topThreshold;

    // Lifetime stats: one accumulator per worker thread, summed on demand.
    // Each accumulator is only written by its own worker.
    private readonly List<WorkerStats> _stats = new();
    /// <summary>
    /// Taken when the Scanner is constructed rather than when RunAsync starts, and given to every
    /// WorkerStats.
    /// </summary>
    private readonly DateTime _startedUtc = DateTime.UtcNow;
    public DateTime StartedUtc => _startedUtc;

    // Outstanding work = directories pushed but not finished. The final worker
    // to see this hit zero (with nothing left on the stack) releases everyone.
    private int _pending;
    /// <summary>
    /// Set by cancellation or by the worker that finishes the last directory; workers check it
    /// after each wake-up.
    /// </summary>
    private volatile bool _finished;
    private int _errors;

    private CancellationToken _token;

    /// <summary>
    /// Normalises the path and creates the root node; scanning starts only when RunAsync is called.
    /// </summary>
    public Scanner(string rootPath)
    {
        var full = Path.GetFullPath(rootPath);
        // "C:\" must stay as-is; TrimEnd would turn it into "C:".
        if (full.Length > 3) full = full.TrimEnd('\\', '/');
        Root = new DirNode(full, null);
        // If the timestamp cannot be read, the root keeps its default LastWriteUtc and
        // construction still succeeds.
        try { Root.LastWriteUtc = Directory.GetLastWriteTimeUtc(full); } catch { }
    }

    public DirNode Root { get; }
    public int Errors => Volatile.Read(ref _errors);
    public string? CurrentPath { get; private set; }

    /// <summary>Snapshot of the largest files seen so far, biggest first. Safe to call mid-scan.</summary>
    public List<FileRecord> GetTopFiles()
    {
        // Copies the heap's elements under the same lock that OfferTopFile uses, so callers get
        // their own list and never see a half-updated heap.
        lock (_topLock)
        {
            var list = _topFiles.UnorderedItems.Select(x => x.Element).ToList();
            list.Sort((a, b) => b.Size.CompareTo(a.Size));
            return list;
        }
    }

    /// <summary>Per-extension totals merged across all workers, largest first.</summary>
    public List<TypeStat> GetFileTypes()
    {
        // Extensions are merged without regard to case, so ".JPG" from one worker and ".jpg" from
        // another add up into a single entry.
        var merged = new Dictionary<string, (long Size, long Count)>(StringComparer.OrdinalIgnoreCase);
        lock (_stats)
        {
            foreach (var s in _stats)
            {
                foreach (var (ext, t) in s.Types)
                {
                    merged.TryGetValue(ext, out var cur);
                    merged[ext] = (cur.Size + t.Size, cur.Count + t.Count);
                }
            }
        }
        // Keys are lowercased only for display; the merge has already joined entries that differ
        // only in case.
        return merged.Select(kv => new TypeStat(kv.Key.ToLowerInvariant(), kv.Value.Size, kv.Value.Count))
                     .OrderByDescending(t => t.Size)
                     .ToList();
    }

    /// <summary>Lifetime totals per age bucket. Safe to call mid-scan.</summary>
    public List<AgeStat> GetAgeBuckets()
    {
        // There is one bucket per age limit plus one more; the extra last bucket gets a null limit
        // in the result.
        int n = WorkerStats.AgeLimitsDays.Length + 1;
        var size = new long[n];
        var count = new long[n];
        lock (_stats)
        {
            foreach (var s in _stats)
                for (int i = 0; i < n; i++)
                {
                    size[i] += s.AgeSize[i];
                    count[i] += s.AgeCount[i];
                }
        }
        // Bucket i carries AgeLimitsDays[i]; with three limits, buckets 0 to 2 get those limits
        // and bucket 3 gets null.
        return Enumerable.Range(0, n)
            .Select(i => new AgeStat(i < n - 1 ? WorkerStats.AgeLimitsDays[i] : null, size[i], count[i]))
            .ToList();
    }

    /// <summary>Runs until the tree is fully scanned or the token fires. The Task completes when all workers exit.</summary>
    public Task RunAsync(CancellationToken token)
    {
        _token = token;
        // Worker count follows the core count but stays between 4 and 24: 2 cores give 4 workers,
        // 8 give 8, 32 give 24.
        int workers = Math.Clamp(Environment.ProcessorCount, 4, 24);
        // RunContinuationsAsynchronously keeps the continuation from running inline on the scanner
        // thread that calls TrySetResult.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        int alive = workers;

        // The root must be pushed before any worker starts; otherwise the first worker to pass
        // Wait could find nothing and the counter could never reach zero.
        Push(Root);

        // Releases one permit per worker so every thread parked in Wait wakes, sees _finished and
        // returns.
        var reg = token.Register(() =>
        {
            _finished = true;
            _signal.Release(workers); // wake everyone so they can observe _finished and exit
        });

        for (int i = 0; i < workers; i++)
        {
            var t = new Thread(() =>
            {
                try { Worker(); }
                finally
                {
                    // Only the last thread to exit completes the task, whether it exited normally,
                    // through cancellation or because of an exception.
                    if (Interlocked.Decrement(ref alive) == 0)
                        done.TrySetResult();
                }
            })
            {
                // Background threads do not keep the process alive if the app closes during a
                // scan.
                IsBackground = true,
                Name = "Scanner" + i,
                Priority = ThreadPriority.BelowNormal,
            };
            t.Start();
        }

        // The returned task is the continuation, so awaiting it also waits until the cancellation
        // registration has been disposed.
        return done.Task.ContinueWith(_ => reg.Dispose(), TaskScheduler.Default);
    }

    private void Push(DirNode node)
    {
        // The counter is raised before the node becomes visible, so a worker cannot pop it, finish
        // it and bring the counter to zero before it has been counted.
        Interlocked.Increment(ref _pending);
        _stack.Push(node);
        _signal.Release();
    }

    private void Worker()
    {
        var stats = new WorkerStats(_startedUtc);
        lock (_stats)
            _stats.Add(stats);

        while (true)
        {
            // Each permit stands for one pushed directory or one wake-up at shutdown; a permit can
            // arrive with the stack already empty, and then TryPop fails and the loop waits again.
            _signal.Wait();
            if (_finished) return;

            // One release = one directory. Directories are whole units of work:
            // far coarser than a file queue, far finer than one-thread-per-dir.
            if (!_stack.TryPop(out var node))
                continue;

            // Only UnauthorizedAccessException and IOException are handled inside Process; any
            // other exception ends up here, so that node is counted as an error and is neither
            // marked Scanned nor added to its ancestors.
            try
            {
                Process(node, stats);
            }
            catch
            {
                Interlocked.Increment(ref _errors);
            }

            // Process has already pushed (and counted) the children, so zero here means no
            // directory is queued or in progress anywhere.
            if (Interlocked.Decrement(ref _pending) == 0)
                break;
        }

        // Other workers still wake on their permits, see this flag and return, which lets the
        // RunAsync task complete.
        _finished = true;
        _signal.Release(64); // enough to wake anyone still parked on Wait()
    }

    private void Process(DirNode node, WorkerStats stats)
    {
        // After cancellation a popped directory is skipped, but it is still counted as finished in
        // Worker.
        if (_token.IsCancellationRequested) return;

        var dir = node.FullPath;
        // Written by every worker without synchronisation, so it reflects some recently entered
        // directory.
        CurrentPath = dir;

        long ownSize = 0;
        int ownFiles = 0;
        List<DirNode>? subdirs = null;

        // Local copy of the shared threshold; refreshed when we offer a file
        // into the top-N list. Most files fail this test and never touch the lock.
        long threshold = Volatile.Read(ref _topThreshold);

        try
        {
            // The transform runs lazily inside the foreach below and captures the local threshold,
            // so a value raised by OfferTopFile earlier in this directory applies to the files
            // that follow.
            var e = new FileSystemEnumerable<Entry>(
                dir,
                (ref FileSystemEntry entry) =>
                {
                    // Directory names are always materialised because they become child nodes.
                    if (entry.IsDirectory)
                        return new Entry(entry.FileName.ToString(), 0, true, entry.Attributes, entry.LastWriteTimeUtc.UtcDateTime);

                    // WorkerStats gets every file, including ones too small for the top list, so
                    // type and age totals cover the whole tree.
                    long length = entry.Length;
                    var lastWrite = entry.LastWriteTimeUtc.UtcDateTime;
                    stats.Add(entry.FileName, length, lastWrite);
                    // Only files that could enter the top-N list get their name materialised.
                    return new Entry(length >= threshold ? entry.FileName.ToString() : null,
                        length, false, entry.Attributes, lastWrite);
                },
                Options);

            // A denial or I/O error during enumeration jumps to the catch blocks, but totals and
            // subdirectories gathered before it are still stored below.
            foreach (var entry in e)
            {
                if (entry.IsDir)
                {
                    // Every subdirectory gets a node, including links and bad names, so all of
                    // them count toward DirCount and appear as children.
                    var child = new DirNode(entry.Name!, node) { LastWriteUtc = entry.LastWriteUtc };

                    if ((entry.Attributes & FileAttributes.ReparsePoint) != 0 &&
                        IsLinkDirectory(Path.Join(dir, entry.Name)))
                    {
                        // Junction / symlink: record its own reparse metadata, never enter it.
                        // Traversing would hang on cycles and double-count shared targets.
                        child.IsLink = true;
                        // A node already marked Scanned is not pushed by the loop at the end of
                        // Process.
                        child.Scanned = true;
                    }
                    else if (entry.Name!.EndsWith('.') || entry.Name.EndsWith(' '))
                    {
                        // Win32 silently strips trailing dots/spaces, so this directory
                        // cannot be addressed through normal API paths. Flag it and move
                        // on instead of queueing work that can only fail.
                        child.BadName = true;
                        child.AccessDenied = true;
                        child.Scanned = true;
                        Interlocked.Increment(ref _errors);
                    }

                    (subdirs ??= new()).Add(child);
                    continue;
                }

                ownSize += entry.Length;
                ownFiles++;

                // The local threshold can only be lower than or equal to the shared one, so a
                // stale value causes at most an extra offer that is tested again under the lock.
                if (entry.Name is not null && entry.Length >= threshold)
                    threshold = OfferTopFile(dir, entry);
            }
        }
        catch (UnauthorizedAccessException)
        {
            // This node is flagged while any partial totals it gathered are still stored and added
            // to its ancestors below.
            node.AccessDenied = true;
            Interlocked.Increment(ref _errors);
        }
        catch (IOException)
        {
            node.AccessDenied = true;
            Interlocked.Increment(ref _errors);
        }

        // Children are assigned before Scanned is set, so a reader that sees Scanned true also has
        // the child array.
        node.OwnSize = ownSize;
        node.OwnFiles = ownFiles;
        var ownDirs = subdirs?.Count ?? 0;
        if (subdirs is not null) node.Children = subdirs.ToArray();
        node.Scanned = true;

        // Roll this directory's own totals up into every ancestor. Done now rather
        // than bottom-up so sizes are live while the scan is still running.
        for (var a = node; a is not null; a = a.Parent)
        {
            // Every ancestor, including the node itself, gets these totals: 10 bytes of files in
            // C:\a\b add 10 to b, a and C:\. In the same way DirCount ends up as all directories
            // below a node.
            if (ownSize != 0) Interlocked.Add(ref a.Size, ownSize);
            if (ownFiles != 0) Interlocked.Add(ref a.FileCount, ownFiles);
            if (ownDirs != 0) Interlocked.Add(ref a.DirCount, ownDirs);
        }

        // Push in reverse so the stack pops the children in enumeration order.
        if (subdirs is not null)
            for (int i = subdirs.Count - 1; i >= 0; i--)
                if (!subdirs[i].Scanned) Push(subdirs[i]);
    }

    /// <summary>
    /// Inserts into the bounded top-N min-heap and returns the new admission threshold.
    /// 0 while under capacity (accept everything); otherwise the smallest size that
    /// would be accepted right now.
    /// </summary>
    private long OfferTopFile(string dir, in Entry e)
    {
        // The heap and the shared threshold are changed together under this lock, so GetTopFiles
        // and other offers see them match.
        lock (_topLock)
        {
            var rec = new FileRecord(Path.Join(dir, e.Name), e.Length, e.LastWriteUtc);
            if (_topFiles.Count < TopFileCapacity)
                _topFiles.Enqueue(rec, e.Length);
            else if (e.Length > _topFiles.Peek().Size)
                _topFiles.EnqueueDequeue(rec, e.Length);

            // While the heap is filling the threshold is 0 and every file gets offered. Once it is
            // full with a smallest size of 1000, the threshold becomes 1001, which matches the
            // strict greater-than test above.
            long t = _topFiles.Count < TopFileCapacity ? 0 : _topFiles.Peek().Size + 1;
            Volatile.Write(ref _topThreshold, t);
            return t;
        }
    }

    /// <summary>
    /// Any failure to read the link target counts as "not a link", and the directory is then queued
    /// as an ordinary one.
    /// </summary>
    private static bool IsLinkDirectory(string path)
    {
        try { return new DirectoryInfo(path).LinkTarget is not null; }
        catch { return false; }
    }

    /// <summary>
    /// Per-entry snapshot produced by the enumeration transform. The name is only
    /// set for directories and for files large enough to enter the top-N list.
    /// </summary>
    private readonly struct Entry
    {
        /// <summary>
        /// Null for files below the admission threshold at enumeration time; Process checks for
        /// this before offering a file.
        /// </summary>
        public readonly string? Name;
        public readonly long Length;
        public readonly bool IsDir;
        public readonly FileAttributes Attributes;
        public readonly DateTime LastWriteUtc;
        public Entry(string? name, long length, bool isDir, FileAttributes attr, DateTime lastWrite)
        { Name = name; Length = length; IsDir = isDir; Attributes = attr; LastWriteUtc = lastWrite; }
    }
}
