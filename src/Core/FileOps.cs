/*
 * The file system work the window asks for: sizes and counts as text, a folder's own files,
 * deleting for good or to the Recycle Bin, the rules that keep system locations from being
 * deleted, and handing paths to Explorer or their associated program.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Enumeration;
using System.Runtime.InteropServices;

namespace Diskat.Core;

public static class FileOps
{
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB"];

    /// <summary>
    /// Binary units, as the search filter's "1 MB" (1 &lt;&lt; 20 bytes) means them.
    /// </summary>
    public static string FormatSize(long bytes)
    {
        double value = bytes;
        int unit = 0;
        while (Math.Abs(value) >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        // Three digits at most: 1.5 GB, 15.2 GB, 152 GB.
        return value.ToString(unit == 0 || Math.Abs(value) >= 100 ? "0" : "0.#", CultureInfo.CurrentCulture) + " " + Units[unit];
    }

    public static string FormatCount(long count) => count.ToString("N0", CultureInfo.CurrentCulture);

    // Hidden and system files count, as they do in the scan.
    private static readonly EnumerationOptions AllEntries = new() { AttributesToSkip = FileAttributes.None, IgnoreInaccessible = true };

    /// <summary>
    /// The files directly in dir. A folder that can't be read gives what could be read.
    /// </summary>
    public static List<FileItem> ListFiles(string dir)
    {
        var list = new List<FileItem>();
        try
        {
            var files = new FileSystemEnumerable<FileItem>(dir,
                (ref FileSystemEntry e) => new FileItem(e.FileName.ToString(), e.Length, e.LastWriteTimeUtc.UtcDateTime), AllEntries)
            {
                ShouldIncludePredicate = (ref FileSystemEntry e) => !e.IsDirectory,
            };
            foreach (var f in files)
                list.Add(f);
        }
        catch
        {
        }
        return list;
    }

    /// <summary>
    /// Deletes the file, or the folder with all it holds, read-only items included. Links are
    /// removed themselves, never entered. Throws on the first failure.
    /// </summary>
    public static void DeletePermanently(string path, bool isDir) =>
        Delete(isDir ? new DirectoryInfo(path) : new FileInfo(path));

    private static void Delete(FileSystemInfo item)
    {
        // A missing item reports every attribute; its Delete below throws instead.
        if (item.Exists && (item.Attributes & FileAttributes.ReadOnly) != 0)
            item.Attributes &= ~FileAttributes.ReadOnly;
        // Errors are not skipped here: what can't be read can't be deleted either.
        if (item is DirectoryInfo dir && item.LinkTarget is null)
            foreach (var child in dir.EnumerateFileSystemInfos("*", new EnumerationOptions { AttributesToSkip = FileAttributes.None, IgnoreInaccessible = false }).ToArray())
                Delete(child);
        item.Delete();
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)]
        public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

    private const uint FO_DELETE = 3;
    private const ushort FOF_SILENT = 0x4, FOF_NOCONFIRMATION = 0x10, FOF_ALLOWUNDO = 0x40, FOF_NOERRORUI = 0x400,
        FOF_WANTNUKEWARNING = 0x4000;

    /// <summary>
    /// The program has asked already, so the shell shows no window of its own, save its warning
    /// before an item that can't go to the Recycle Bin is deleted for good. The shell's code
    /// becomes the HResult, where LockFinder.IsInUseError looks for it.
    /// </summary>
    public static void SendToRecycleBin(string path, IntPtr hwnd)
    {
        var op = new SHFILEOPSTRUCT
        {
            hwnd = hwnd,
            wFunc = FO_DELETE,
            // The list of paths ends with an empty one; marshalling adds the last terminator.
            pFrom = path + "\0",
            fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_NOERRORUI | FOF_SILENT | FOF_WANTNUKEWARNING,
        };
        int code = SHFileOperation(ref op);
        if (code != 0)
            throw new IOException(Loc.F("RecycleError", code), code);
    }

    /// <summary>
    /// Null where the item may be deleted, else the reason it may not.
    /// </summary>
    public static string? GetProtectionReason(string path)
    {
        string full;
        try { full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)); }
        catch { return Loc.T("ProtInvalid"); }

        if (Path.GetDirectoryName(full) is not { } parent) return Loc.T("ProtDrive");
        // Checked on the name as given: making the full path drops the trailing dot or space.
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
        if (name.EndsWith('.') || name.EndsWith(' ')) return Loc.T("ProtOddName");

        var windows = Folder(Environment.SpecialFolder.Windows);
        if (windows.Length > 0 && IsSameOrUnder(full, windows)) return Loc.T("ProtWindows");

        var users = Path.GetDirectoryName(Folder(Environment.SpecialFolder.UserProfile)) ?? "";
        string[] system =
        [
            windows, users, Folder(Environment.SpecialFolder.ProgramFiles), Folder(Environment.SpecialFolder.ProgramFilesX86),
            Folder(Environment.SpecialFolder.CommonApplicationData),
        ];
        // A folder that holds a system folder goes with it.
        if (system.Any(s => s.Length > 0 && IsSameOrUnder(s, full))
            || name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase)
            || name.Equals("$Recycle.Bin", StringComparison.OrdinalIgnoreCase))
            return Loc.T("ProtSystem");

        if (users.Length > 0 && parent.Equals(users, StringComparison.OrdinalIgnoreCase)) return Loc.T("ProtProfile");
        return null;
    }

    private static string Folder(Environment.SpecialFolder folder) =>
        Path.TrimEndingDirectorySeparator(Environment.GetFolderPath(folder));

    private static bool IsSameOrUnder(string path, string dir) =>
        path.Equals(dir, StringComparison.OrdinalIgnoreCase)
        || path.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    public static void ShowInExplorer(string dir) => Shell("explorer.exe", $"\"{dir}\"");

    public static void SelectInExplorer(string path) => Shell("explorer.exe", $"/select,\"{path}\"");

    public static void OpenWithShell(string path) => Shell(path, "");

    // Opening is a convenience: an item with no associated program simply stays closed.
    private static void Shell(string file, string args)
    {
        try { Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = true })?.Dispose(); }
        catch { }
    }
}
