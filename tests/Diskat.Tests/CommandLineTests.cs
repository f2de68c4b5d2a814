/*
 * Checks which arguments CommandLine.Parse turns into the scan path, export paths, language and
 * switches, and what it ignores or leaves null.
 */
using Diskat.Core;
using Xunit;

namespace Diskat.Tests;

public class CommandLineTests
{
    [Fact]
    public void Parse_reads_the_path_exports_and_switches()
    {
        // Option names match regardless of case (--PDF), the language is lower-cased, and export
        // paths become absolute against the current folder. The second bare path and the unknown
        // switch change nothing.
        var cli = CommandLine.Parse(["/data/photos", "--PDF", "r.pdf", "--csv", "f.csv", "--files-csv", "g.csv",
            "--lang", "DE", "--quit", "--shell-menu", "on", "/second", "--unknown"]);
        Assert.Equal("/data/photos", cli.ScanPath);
        Assert.Equal(Path.GetFullPath("r.pdf"), cli.PdfPath);
        Assert.Equal(Path.GetFullPath("f.csv"), cli.FoldersCsvPath);
        Assert.Equal(Path.GetFullPath("g.csv"), cli.FilesCsvPath);
        Assert.Equal("de", cli.Lang);
        Assert.True(cli.Quit);
        Assert.True(cli.ShellMenu);
        Assert.True(cli.HasExports);
    }

    [Fact]
    public void Parse_handles_drive_letters_other_values_and_missing_values()
    {
        // A bare drive letter becomes that drive's root, D: giving D:\.
        Assert.Equal("D:\\", CommandLine.Parse(["D:"]).ScanPath);
        // Windows hands "D:\" on as D:" (the backslash escapes the quote).
        Assert.Equal("D:\\", CommandLine.Parse(["D:\\\""]).ScanPath);
        Assert.False(CommandLine.Parse(["--shell-menu", "off"]).ShellMenu);
        // With no value after it, --shell-menu stays null rather than on or off. Likewise --pdf
        // sets no path and does not count as an export.
        var cli = CommandLine.Parse(["--shell-menu"]);
        Assert.Null(cli.ShellMenu);
        cli = CommandLine.Parse(["--pdf"]);
        Assert.Null(cli.PdfPath);
        Assert.False(cli.HasExports || cli.Quit);
        Assert.Null(cli.ScanPath);
    }
}
