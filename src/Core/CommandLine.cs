/*
 * Turns the program's argument list into settings in one pass over the arguments, matching option
 * names case-insensitively. Options that take a value consume the following argument. The three
 * export paths are made absolute through Full. The first argument not starting with "--" becomes
 * ScanPath.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Diskat.Core;

public sealed class CommandLine
{
    public string? ScanPath { get; private set; }
    public string? PdfPath { get; private set; }
    public string? FoldersCsvPath { get; private set; }
    public string? FilesCsvPath { get; private set; }
    public string? Lang { get; private set; }
    public bool Quit { get; private set; }
    public bool? ShellMenu { get; private set; }

    public bool HasExports => PdfPath != null || FoldersCsvPath != null || FilesCsvPath != null;

    public static CommandLine Parse(IReadOnlyList<string> args)
    {
        var result = new CommandLine();
        for (var i = 0; i < args.Count; i++)
        {
            // Next advances i past the value so the loop does not read it as an option. It yields
            // null when the option is the last argument or when the path cannot be resolved.
            string? Next() => i + 1 < args.Count ? Full(args[++i]) : null;
            switch (args[i].ToLowerInvariant())
            {
                case "--pdf":       result.PdfPath = Next(); break;
                case "--csv":       result.FoldersCsvPath = Next(); break;
                case "--files-csv": result.FilesCsvPath = Next(); break;
                case "--lang":      result.Lang = i + 1 < args.Count ? args[++i].ToLowerInvariant() : null; break;
                case "--quit":      result.Quit = true; break;
                case "--shell-menu":
                    // No following argument gives null; any value other than on, 1 or true gives
                    // false, so "--shell-menu off" sets false.
                    result.ShellMenu = i + 1 < args.Count
                        ? args[++i].ToLowerInvariant() is "on" or "1" or "true"
                        : null;
                    break;
                default:
                    // Bare arguments after the first are ignored, and unknown "--" options are
                    // skipped without consuming a value.
                    if (!args[i].StartsWith("--", StringComparison.Ordinal) && result.ScanPath is null)
                        result.ScanPath = CleanPath(args[i]);
                    break;
            }
        }
        return result;
    }

    private static string CleanPath(string a)
    {
        // A stray trailing double quote is dropped, so C:\Temp" becomes C:\Temp.
        a = a.Trim().TrimEnd('"');
        // "D:" alone would mean the current directory on that drive; appending a backslash makes
        // it "D:\", the drive root.
        if (a.Length == 2 && a[1] == ':') a += "\\";
        return a;
    }

    private static string? Full(string a)
    {
        try { return Path.GetFullPath(CleanPath(a)); }
        catch { return null; }
    }
}
