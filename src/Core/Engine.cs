using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Diskat.Core
{
    public sealed record FileRecord(string Path, long Size, DateTime LastWriteUtc);
    public sealed record TypeStat(string Extension, long Size, long Count);
    public sealed record AgeStat(int? MaxDays, long Size, long Count);

    /// <summary>
    /// Per-worker accumulation of file sizes and counts, by extension and by age bucket.
    /// Extensions are looked up by span so no string is allocated per file.
    /// </summary>
    internal sealed class WorkerStats
    {
        /// <summary>
        /// Cutoffs in days, ascending. The age arrays have one extra slot for files older than the
        /// last cutoff, so slot 0 is under 30 days and slot 5 is over 1825.
        /// </summary>
        public static readonly int[] AgeLimitsDays = [30, 182, 365, 730, 1825];
        public sealed class Total { public long Size; public long Count; }
        public readonly Dictionary<string, Total> Types = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Total>.AlternateLookup<ReadOnlySpan<char>> _lookup;
        private readonly long[] _ageLimitTicks;
        public readonly long[] AgeSize = new long[AgeLimitsDays.Length + 1], AgeCount = new long[AgeLimitsDays.Length + 1];

        public WorkerStats(DateTime nowUtc)
        {
            _lookup = Types.GetAlternateLookup<ReadOnlySpan<char>>();
            // Cutoffs are fixed once, so every file is aged against the same instant. A longer
            // limit gives an earlier cutoff.
            _ageLimitTicks = AgeLimitsDays.Select(d => (nowUtc - TimeSpan.FromDays(d)).Ticks).ToArray();
        }

        public void Add(ReadOnlySpan<char> fileName, long size, DateTime lastWriteUtc)
        {
            var ext = Path.GetExtension(fileName);
            // The dot counts toward the 12, and a name that is all extension, such as
            // ".gitignore", also lands here.
            if (ext.Length > 12 || ext.Length == fileName.Length || ext.Contains(' '))
                ext = default; // extensionless or too bizarre: count as "no extension"

            // Keys ignore case, so ".JPG" and ".jpg" share one total. A string key is made only
            // the first time an extension is seen.
            if (!_lookup.TryGetValue(ext, out var total)) _lookup[ext] = total = new();
            total.Size += size; total.Count++;

            // Newest ticks first, catch the first match
            var ticks = lastWriteUtc.Ticks;
            int bucket = 0;
            // A file 100 days old is past the 30-day cutoff but not the 182-day one, so it lands
            // in slot 1.
            for (; bucket < _ageLimitTicks.Length && ticks < _ageLimitTicks[bucket]; bucket++)
            { }

            AgeSize[bucket] += size;
            AgeCount[bucket]++;
        }
    }
}
