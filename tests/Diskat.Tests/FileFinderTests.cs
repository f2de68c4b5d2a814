/*
 * Tests how FileFinder splits pattern text and how it searches a temporary tree: size and age
 * filters, a cap on kept files, totals over every match, and cancellation.
 */
using Diskat.Core;
using Xunit;

namespace Diskat.Tests;

public class FileFinderTests
{
    [Fact]
    public void Patterns_split_on_separators_and_bare_text_matches_inside_names()
    {
        // Wildcard patterns split at spaces and semicolons, while "my file" stays one pattern.
        // Text with no wildcard is wrapped in *, and blank or separator-only input gives null.
        Assert.Equal(["*.log", "*.tmp", "*invoice*"], FileFinder.ParsePatterns("*.log *.tmp;invoice"));
        Assert.Equal(["*my file*"], FileFinder.ParsePatterns("my file"));
        Assert.Null(FileFinder.ParsePatterns("  "));
        Assert.Null(FileFinder.ParsePatterns(";;"));
    }

    [Fact]
    public void Find_keeps_the_biggest_matches_and_counts_them_all()
    {
        using var t = new TempDir();
        t.File("a.log", 5000, daysOld: 100);
        t.File("x/b.LOG", 3000, daysOld: 100);
        t.File("x/c.log", 2000);
        t.File("x/y/d.log", 10, daysOld: 100);
        t.File("e.txt", 9000, daysOld: 100);
        var patterns = FileFinder.ParsePatterns("*.log");
        var all = DateTime.MaxValue;

        // A limit of 2 keeps the two largest of the four .log matches (b.LOG shows case is
        // ignored). Total and TotalBytes still count all four: 5000+3000+2000+10 = 10010.
        var r = FileFinder.Find(t.Root, patterns, 0, all, 2, new FileFinder.Counter(), default);
        Assert.Equal(["a.log", "b.LOG"], r.Files.Select(f => Path.GetFileName(f.Path)));
        Assert.Equal((4L, 10010L), (r.Total, r.TotalBytes));

        // At least 1000 bytes and last written over 30 days ago.
        r = FileFinder.Find(t.Root, patterns, 1000, DateTime.UtcNow.AddDays(-30), 10, new FileFinder.Counter(), default);
        // c.log is new and d.log is under 1000 bytes, so only a.log and b.LOG pass both filters.
        Assert.Equal(["a.log", "b.LOG"], r.Files.Select(f => Path.GetFileName(f.Path)));

        // Null patterns match every file, e.txt included, so all five count.
        r = FileFinder.Find(t.Root, null, 0, all, 10, new FileFinder.Counter(), default);
        Assert.Equal(5, r.Total);

        using var cts = new CancellationTokenSource();
        cts.Cancel();
        // A token cancelled beforehand makes Find throw rather than return a partial result.
        Assert.ThrowsAny<OperationCanceledException>(() => FileFinder.Find(t.Root, null, 0, all, 10, new FileFinder.Counter(), cts.Token));
    }
}
