/*
 * Scans a small temporary tree that holds a folder link and a folder whose name ends in a dot. It
 * then checks Scanner's rolled-up totals, top files, type and age summaries, and how DirNode
 * removals update every folder above. ScanSample builds the tree and runs the scan to completion
 * before the checks read it.
 */
using Diskat.Core;
using Xunit;

namespace Diskat.Tests;

public class ScannerTests
{
    // a.txt 100, sub/b.bin 3000, sub/c.TXT 50 (400 days old), sub/deep/d 10, a link to sub, and a
    // folder "odd." that Windows could not open by its name.
    private static async Task<Scanner> ScanSample(TempDir t)
    {
        t.File("a.txt", 100);
        t.File("sub/b.bin", 3000);
        t.File("sub/c.TXT", 50, daysOld: 400);
        t.File("sub/deep/d", 10);
        t.File("odd./e.txt", 5);
        // The link points back into the tree. The scan records it without following it, which is
        // why link's size is 0 and sub is not counted twice.
        Directory.CreateSymbolicLink(Path.Combine(t.Root, "link"), Path.Combine(t.Root, "sub"));
        var scanner = new Scanner(t.Root);
        await scanner.RunAsync(CancellationToken.None);
        return scanner;
    }

    /// <summary>
    /// Single throws if the name is missing or appears twice, so a wrong tree fails at once.
    /// </summary>
    private static DirNode Child(DirNode n, string name) => n.Children.Single(c => c.Name == name);

    [Fact]
    public async Task Scan_rolls_totals_up_and_keeps_the_largest_files_and_figures()
    {
        using var t = new TempDir();
        var s = await ScanSample(t);
        var root = s.Root;

        // 3160 = 100 + 3000 + 50 + 10; e.txt under odd. is not counted because that folder could
        // not be read.
        Assert.Equal(3160, root.Size);
        Assert.Equal(4, root.FileCount);
        Assert.Equal(4, root.DirCount);                    // sub, deep, link, odd.
        // OwnSize counts only a.txt, the one file directly in the root.
        Assert.Equal(100, root.OwnSize);
        Assert.Equal(3060, Child(root, "sub").Size);
        Assert.Equal(10, Child(Child(root, "sub"), "deep").Size);

        var link = Child(root, "link");
        Assert.True(link.IsLink);
        Assert.Equal(0, link.Size);
        var odd = Child(root, "odd.");
        Assert.True(odd.BadName && odd.AccessDenied);
        Assert.Equal(0, odd.Size);
        // The unreadable odd. folder is the single error, and it leaves the root not fully
        // scanned.
        Assert.Equal(1, s.Errors);
        Assert.False(root.IsFullyScanned());

        Assert.Equal(["b.bin", "a.txt", "c.TXT", "d"], s.GetTopFiles().Select(f => Path.GetFileName(f.Path)));

        var types = s.GetFileTypes();
        Assert.Equal((".bin", 3000L, 1L), (types[0].Extension, types[0].Size, types[0].Count));
        // Extensions are grouped regardless of case, so a.txt and c.TXT join under .txt (100 + 50
        // = 150); d has no extension and falls under the empty one.
        Assert.Equal((".txt", 150L, 2L), (types[1].Extension, types[1].Size, types[1].Count));
        Assert.Equal(("", 10L, 1L), (types[2].Extension, types[2].Size, types[2].Count));

        var ages = s.GetAgeBuckets();
        // The buckets end at MaxDays days, and null marks the open last one. c.TXT at 400 days
        // lands in the 730 bucket, and the other 3110 bytes land in the first.
        Assert.Equal([30, 182, 365, 730, 1825, null], ages.Select(a => a.MaxDays));
        Assert.Equal([3110L, 0, 0, 50, 0, 0], ages.Select(a => a.Size));
    }

    [Fact]
    public async Task Detach_and_RemoveFile_take_the_figures_off_every_folder_above()
    {
        using var t = new TempDir();
        var root = (await ScanSample(t)).Root;
        var sub = Child(root, "sub");
        var deep = Child(sub, "deep");

        // Removing d's 10 bytes lowers deep, sub and root alike: the root drops from 3160 to 3150
        // bytes and from 4 files to 3.
        deep.RemoveFile(10);
        Assert.Equal((0L, 0L, 0), (deep.Size, deep.FileCount, deep.OwnFiles));
        Assert.Equal((3050L, 2L), (sub.Size, sub.FileCount));
        Assert.Equal((3150L, 3L), (root.Size, root.FileCount));

        sub.Detach();
        Assert.DoesNotContain(sub, root.Children);
        // With sub gone only a.txt is left, and DirCount falls from 4 to 2 because sub and deep
        // both leave.
        Assert.Equal((100L, 1L, 2L), (root.Size, root.FileCount, root.DirCount));
        Assert.False(deep.IsAttachedTo(root));
        // A second detach finds nothing left to take off.
        sub.Detach();
        Assert.Equal(100, root.Size);

        // Without the unreadable folder, everything under the root has been read.
        Child(root, "odd.").Detach();
        Assert.True(root.IsFullyScanned());
    }
}
