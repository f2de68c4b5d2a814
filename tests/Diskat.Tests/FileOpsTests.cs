/*
 * Tests FileOps size and count formatting, listing of one folder, permanent deletion of trees, and
 * the protection check that names why a path is refused. The formatting test sets the invariant
 * culture and restores the previous one in finally, so separators are fixed and later tests see
 * the original culture.
 */
using System.Globalization;
using Diskat.Core;
using Xunit;

namespace Diskat.Tests;

public class FileOpsTests
{
    [Fact]
    public void Sizes_use_binary_units_and_counts_are_grouped()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            Assert.Equal("0 B", FileOps.FormatSize(0));
            Assert.Equal("1023 B", FileOps.FormatSize(1023));
            // 1536 / 1024 = 1.5 shows one decimal, while 1 << 20 is a whole 1 MB with none.
            Assert.Equal("1.5 KB", FileOps.FormatSize(1536));
            Assert.Equal("1 MB", FileOps.FormatSize(1 << 20));
            Assert.Equal("150 GB", FileOps.FormatSize(150L << 30));
            // TB is the largest unit, so 2048 TB is not turned into a larger one.
            Assert.Equal("2048 TB", FileOps.FormatSize(2048L << 40));
            Assert.Equal("1,234,567", FileOps.FormatCount(1234567));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void ListFiles_gives_the_files_directly_in_the_folder()
    {
        using var t = new TempDir();
        t.File("a.bin", 7, daysOld: 3);
        t.File(".hidden", 2);
        t.File("sub/b.bin", 9);

        // Only files directly in the folder are listed, a dot-named file included, and sub/b.bin
        // is left out; sorting by name fixes the order for the index checks.
        var files = FileOps.ListFiles(t.Root).OrderBy(f => f.Name).ToList();
        Assert.Equal([".hidden", "a.bin"], files.Select(f => f.Name));
        Assert.Equal(7, files[1].Size);
        Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(t.Root, "a.bin")), files[1].LastWriteUtc);
        // A folder that does not exist gives an empty list, not an exception.
        Assert.Empty(FileOps.ListFiles(Path.Combine(t.Root, "missing")));
    }

    [Fact]
    public void DeletePermanently_removes_a_tree_with_read_only_files_but_not_what_links_point_to()
    {
        using var t = new TempDir();
        var ro = t.File("doomed/x/ro.txt", 4);
        // On Windows a read-only file refuses a plain delete, so removing the tree has to get past
        // this flag.
        File.SetAttributes(ro, FileAttributes.ReadOnly);
        var kept = t.File("kept/k.txt", 4);
        // The link inside doomed points at kept. Deleting doomed must remove the link itself
        // without going into kept.
        Directory.CreateSymbolicLink(Path.Combine(t.Root, "doomed", "link"), Path.Combine(t.Root, "kept"));

        FileOps.DeletePermanently(Path.Combine(t.Root, "doomed"), isDir: true);
        Assert.False(Directory.Exists(Path.Combine(t.Root, "doomed")));
        Assert.True(File.Exists(kept));

        FileOps.DeletePermanently(kept, isDir: false);
        Assert.False(File.Exists(kept));
        // A missing path is reported as an IOException or a subclass, not ignored.
        Assert.ThrowsAny<IOException>(() => FileOps.DeletePermanently(Path.Combine(t.Root, "gone"), isDir: true));
    }

    [Fact]
    public void Protection_refuses_roots_odd_names_and_system_folders()
    {
        using var t = new TempDir();
        var file = t.File("ok.txt", 1);
        Assert.Null(FileOps.GetProtectionReason(file));
        // An empty path is invalid and a drive root is refused. Names ending in a dot or a space,
        // which Windows trims when opening, are refused as odd.
        Assert.Equal(Loc.T("ProtInvalid"), FileOps.GetProtectionReason(""));
        Assert.Equal(Loc.T("ProtDrive"), FileOps.GetProtectionReason(Path.GetPathRoot(t.Root)!));
        Assert.Equal(Loc.T("ProtOddName"), FileOps.GetProtectionReason(Path.Combine(t.Root, "odd.")));
        Assert.Equal(Loc.T("ProtOddName"), FileOps.GetProtectionReason(Path.Combine(t.Root, "odd ")));
        // $Recycle.Bin is refused as a system folder even inside the temporary folder, so here the
        // name alone decides.
        Assert.Equal(Loc.T("ProtSystem"), FileOps.GetProtectionReason(Path.Combine(t.Root, "$Recycle.Bin")));

        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        Assert.Equal(Loc.T("ProtSystem"), FileOps.GetProtectionReason(programData));
        // ProgramData and its parent are both refused, but a folder inside ProgramData is allowed,
        // so those exact paths are refused, not everything under them.
        Assert.Equal(Loc.T("ProtSystem"), FileOps.GetProtectionReason(Path.GetDirectoryName(programData)!));
        Assert.Null(FileOps.GetProtectionReason(Path.Combine(programData, "SomeApp")));

        // The user profile folder itself has its own reason.
        Assert.Equal(Loc.T("ProtProfile"), FileOps.GetProtectionReason(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
    }
}
