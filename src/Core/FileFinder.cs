/*
 * Searches a folder tree for files passing size, age and name filters and keeps only the largest
 * ones. ParsePatterns turns user text into wildcard patterns, or null for no name filter. Find
 * walks the tree through FileSystemEnumerable, filtering in its include predicate. It publishes
 * the running match count through a Counter for other threads and keeps the top entries in a
 * size-keyed min-heap. The result lists them largest first, with totals over every match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Enumeration;
using System.Linq;
using System.Threading;

namespace Diskat.Core;

public sealed record FindResult(List<FileRecord> Files, long Total, long TotalBytes);

// Finds the biggest files under a folder. "*.avi;mkv" style pattern list, the
// biggest N of the matches by size.
public static class FileFinder
{
    // null: match every file.
    public static List<string>? ParsePatterns(string text)
    {
        if (text.Trim().Length == 0) return null;
        // When wildcards are present, spaces and tabs also separate entries, so "*.avi mkv" gives
        // two; otherwise only ';' and ',' do, so "my video" stays one name.
        var parts = text.IndexOfAny(['*', '?']) >= 0
            ? text.Split([';', ',', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : text.Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Entries without wildcards become contains-matches: "mkv" turns into "*mkv*".
        var patterns = parts.Select(p => p.IndexOfAny(['*', '?']) >= 0 ? p : $"*{p}*").ToList();
        // Text made only of separators also gives null, which matches every file.
        return patterns.Count > 0 ? patterns : null;
    }

    public sealed class Counter
    {
        public long Found;
    }

    public static FindResult Find(string root, IReadOnlyList<string>? patterns,
        long minSize, System.DateTime olderThanUtc, int max, Counter counter, CancellationToken ct)
    {
        // AttributesToSkip set to None lets hidden and system files be found, which the default
        // options would skip.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.None,
            BufferSize = 1 << 16,
        };
        var walk = new FileSystemEnumerable<FileRecord>(root,
            static (ref FileSystemEntry e) => new FileRecord(e.ToFullPath(),
                e.Length, e.LastWriteTimeUtc.UtcDateTime), options)
        {
            // Link dirs (symlinks, mounts) are not followed - they could join
            // two trees into a loop. NTFS strips a trailing space/period from
            // names, so such a folder cannot be opened by its own name.
            ShouldRecursePredicate = static (ref FileSystemEntry e) =>
            {
                // Entries with an empty name are not descended either.
                if ((e.Attributes & FileAttributes.ReparsePoint) != 0 || e.FileName.Length == 0) return false;
                var last = e.FileName[^1];
                return last is not (' ' or '.');
            },
            ShouldIncludePredicate = (ref FileSystemEntry e) =>
            {
                // Cancellation is checked for every entry and leaves Find as an
                // OperationCanceledException.
                ct.ThrowIfCancellationRequested();
                if (e.IsDirectory || e.Length < minSize) return false;
                // Only files modified strictly before the cutoff pass; a write time equal to it is
                // excluded.
                if (e.LastWriteTimeUtc.UtcDateTime >= olderThanUtc) return false;
                if (patterns is null) return true;
                foreach (var p in patterns)
                    if (FileSystemName.MatchesSimpleExpression(p, e.FileName, ignoreCase: true))
                        return true;
                return false;
            },
        };

        // Priority is the size, so Peek is the smallest kept file. A newcomer replaces it only
        // when strictly larger: with max 2 and sizes 5, 9, 7, the heap holds {5, 9}, then 7
        // displaces 5.
        var best = new PriorityQueue<FileRecord, long>();
        long total = 0, totalBytes = 0;
        foreach (var f in walk)
        {
            total++;
            totalBytes += f.Size;
            System.Threading.Volatile.Write(ref counter.Found, total);   // displayed by foreground threads
            if (best.Count < max) best.Enqueue(f, f.Size);
            else if (f.Size > best.Peek().Size) best.EnqueueDequeue(f, f.Size);
        }

        // UnorderedItems carries no order, hence the explicit descending sort.
        var list = best.UnorderedItems.Select(x => x.Element).ToList();
        list.Sort((a, b) => b.Size.CompareTo(a.Size));
        return new FindResult(list, total, totalBytes);
    }
}
