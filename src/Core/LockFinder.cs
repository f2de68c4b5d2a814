/*
 * Finds which processes hold a file or folder open, and offers ways to end them or to delete the
 * item at the next restart. Inspect walks the item and tests each file by opening it with no
 * sharing. It passes locked files and program files to GetLockers, which asks the Windows Restart
 * Manager for their holders in one session. Each collected folder is also queried through
 * NtQueryInformationFile for the ids of processes that have it open, and Describe turns those ids
 * into LockingProcess entries. TryCloseGracefully and ForceClose end a chosen process, and
 * ScheduleDeleteOnReboot queues removal with MoveFileEx.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Diskat.Core
{
    /// <summary>
    /// What Inspect found: the files it saw locked, the programs holding the item, and whether a
    /// cap cut the search short.
    /// </summary>
    public sealed record LockReport(IReadOnlyList<string> LockedFiles, IReadOnlyList<LockingProcess> Processes, bool Truncated);

    /// <summary>
    /// A program holding a file open. CanClose is false for Explorer and for system processes,
    /// which the lock dialog never offers to close.
    /// </summary>
    public sealed record LockingProcess(int Pid, string Name, string DisplayName, bool CanClose, bool IsExplorer);

    public static class LockFinder
    {
        /// <summary>
        /// Bounds that keep Inspect fast on large trees: entries enumerated, locked files kept,
        /// folders queried for open handles, and unlocked .exe/.dll files passed to the Restart
        /// Manager. Reaching either of the first two ends the walk and sets Truncated; past the
        /// last two, extra entries are dropped without setting it.
        /// </summary>
        private const int MaxFilesToTest = 20000;
        private const int MaxLockedFiles = 200;
        private const int MaxDirsToQuery = 2000;
        private const int MaxModules = 500;

        // --- The restart manager (rstrtmgr.dll) ---
        // All files are registered in one session and the list of holders is asked for once.
        private const int CCH_RM_SESSION_KEY = 32, CCH_RM_MAX_APP_NAME = 255, CCH_RM_MAX_SVC_NAME = 63;
        /// <summary>
        /// RmGetList returns this when it is called with an empty array and holders exist;
        /// GetLockers relies on it to learn how large an array to allocate.
        /// </summary>
        private const int ERROR_MORE_DATA = 234;

        /// <summary>
        /// Must match the native layout field for field, since arrays of RM_PROCESS_INFO embed it
        /// by value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RM_UNIQUE_PROCESS
        {
            public int dwProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        private enum RM_APP_TYPE
        {
            RmUnknownApp = 0, RmMainWindow = 1, RmOtherWindow = 2, RmService = 3,
            RmExplorer = 4, RmConsole = 5, RmCritical = 1000,
        }

        /// <summary>
        /// The two names are fixed inline character arrays of the native maximum plus a terminator,
        /// so changing a SizeConst shifts every later field and corrupts what RmGetList fills in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RM_PROCESS_INFO
        {
            public RM_UNIQUE_PROCESS Process;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_APP_NAME + 1)]
            public string strAppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_SVC_NAME + 1)]
            public string strServiceShortName;
            public RM_APP_TYPE ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;
            [MarshalAs(UnmanagedType.Bool)]
            public bool bRestartable;
        }

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, StringBuilder strSessionKey);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(uint pSessionHandle, uint nFiles,
            string[] rgsFilenames, uint nApplications, RM_UNIQUE_PROCESS[] rgApplications,
            uint nServices, string[] rgsServiceNames);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded,
            ref uint pnProcInfo, [In, Out] RM_PROCESS_INFO[] rgAffectedApps,
            ref uint lpdwRebootReasons);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmEndSession(uint pSessionHandle);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool MoveFileEx(string lpExistingFileName,
            string? lpNewFileName, uint dwFlags);

        /// <summary>
        /// Read-attributes access with full sharing lets a folder be opened for the handle query
        /// without conflicting with its holders. Backup semantics is what allows a directory handle
        /// at all, and open-reparse-point opens a link itself rather than its target.
        /// </summary>
        private const uint FILE_READ_ATTRIBUTES = 0x0080, FILE_SHARE_ALL = 7, OPEN_EXISTING = 3, FILE_FLAG_BACKUP_SEMANTICS = 0x02000000, FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000, MOVEFILE_DELAY_UNTIL_REBOOT = 4;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string name, uint access,
            uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

        /// <summary>
        /// Pointer-sized fields keep the layout right on both 32- and 64-bit; the block is received
        /// and discarded.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct IO_STATUS_BLOCK { public IntPtr Status; public UIntPtr Information; }

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationFile(Microsoft.Win32.SafeHandles.SafeFileHandle handle,
            out IO_STATUS_BLOCK ioStatus, IntPtr buffer, int length, int fileInformationClass);

        // Lists the PIDs that have a file or folder open; returns nothing when the query fails.
        private const int FileProcessIdsUsingFileInformation = 47, STATUS_INFO_LENGTH_MISMATCH = unchecked((int)0xC0000004);

        /// <summary>
        /// Names as Process.ProcessName reports them, without ".exe"; a match makes CanClose false
        /// in both Describe and GetLockers.
        /// </summary>
        private static readonly HashSet<string> CoreProcesses = new(StringComparer.OrdinalIgnoreCase)
        {
            "System", "Idle", "Registry", "smss", "csrss", "wininit", "winlogon", "services", "lsass", "lsaiso",
            "svchost", "fontdrvhost", "dwm", "sihost", "ctfmon", "taskhostw", "RuntimeBroker", "SearchIndexer",
            "MsMpEng", "NisSrv", "SecurityHealthService", "spoolsv", "audiodg", "conhost", "dllhost"
        };

        /// <summary>
        /// IOExceptions raised from Win32 errors carry HResult 0x8007xxxx, so the low 16 bits are
        /// the Win32 code; a sharing violation arrives as 0x80070020, which masks to 32.
        /// </summary>
        public static bool IsInUseError(Exception ex) =>
            (ex.HResult & 0xFFFF) is 32 or 33; // ERROR_SHARING_VIOLATION / ERROR_LOCK_VIOLATION

        public static LockReport Inspect(string path, bool isDirectory)
        {
            var locked = new List<string>();
            var candidates = new List<string>();
            var dirs = new List<string> { path };
            bool truncated = false;

            // A single file is always passed to the Restart Manager, even when the open test found
            // it unlocked, and its path goes into dirs as well.
            if (!isDirectory)
            {
                if (IsLocked(path))
                    locked.Add(path);
                candidates.Add(path);
            }
            else
            {
                int tested = 0;
                // Reparse points are skipped so junctions and symbolic links are not followed out
                // of the tree, and unreadable entries are passed over instead of throwing.
                var opts = new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.ReparsePoint
                };
                try
                {
                    foreach (var info in new DirectoryInfo(path).EnumerateFileSystemInfos("*", opts))
                    {
                        // Folders count toward tested too. Because the increment comes first,
                        // 20000 entries are handled and the 20001st sets Truncated.
                        if (++tested > MaxFilesToTest || locked.Count >= MaxLockedFiles)
                        {
                            truncated = true;
                            break;
                        }
                        if ((info.Attributes & FileAttributes.Directory) != 0)
                        {
                            if (dirs.Count < MaxDirsToQuery)
                                dirs.Add(info.FullName);
                        }
                        else if (IsLocked(info.FullName))
                            locked.Add(info.FullName);
                        else if (candidates.Count < MaxModules && IsModule(info.Name))
                            candidates.Add(info.FullName);
                    }
                }
                catch
                {
                }
            }

            var processes = new List<LockingProcess>();
            // For a single file the same path sits in both lists, so duplicates are removed
            // case-insensitively before registration.
            var files = locked.Concat(candidates).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (files.Count > 0)
                processes.AddRange(GetLockers(files));

            // Folder holders are merged in after the Restart Manager results. This process and ids
            // already reported are skipped, and ids Describe cannot read drop out as null.
            foreach (var pid in dirs.SelectMany(ProcessIdsUsing).Distinct())
            {
                if (pid == Environment.ProcessId || processes.Any(p => p.Pid == pid))
                    continue;
                if (Describe(pid) is { } process)
                    processes.Add(process);
            }

            // Nothing locked and only Explorer showing the folder: nothing to report
            if (locked.Count == 0 && processes.All(p => p.IsExplorer))
                processes.Clear();

            return new LockReport(locked, processes, truncated);
        }

        private static bool IsModule(string name) =>
            name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A process is treated as system when it runs in session 0 or has a core name. Its display
        /// name prefers the main module's file description, then the window title, then the process
        /// name. Each lookup has its own try, so a protected process still yields a partial entry,
        /// while failure to open the process at all returns null.
        /// </summary>
        private static LockingProcess? Describe(int pid)
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                string name = process.ProcessName;
                bool isExplorer = name.Equals("explorer", StringComparison.OrdinalIgnoreCase);
                bool isSystem = process.SessionId == 0 || CoreProcesses.Contains(name);
                string title = "";
                try { title = process.MainWindowTitle; } catch { }
                string display = name;
                try
                {
                    string? description = process.MainModule?.FileVersionInfo.FileDescription;
                    display = description is { Length: > 0 } ? description : name;
                }
                catch { }
                if (display == name && title.Length > 0)
                    display = title;
                return new LockingProcess(pid, name, display, !isSystem && !isExplorer, isExplorer);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Asks the file system which processes have the path open. On STATUS_INFO_LENGTH_MISMATCH
        /// the buffer grows fourfold: 1024, 4096 and so on up to 1,048,576 bytes on the sixth try.
        /// Six mismatches, or any other failing status, give an empty array.
        /// </summary>
        private static int[] ProcessIdsUsing(string path)
        {
            using var handle = CreateFile(path, FILE_READ_ATTRIBUTES, FILE_SHARE_ALL, IntPtr.Zero, OPEN_EXISTING,
                FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OPEN_REPARSE_POINT, IntPtr.Zero);
            if (handle.IsInvalid)
                return [];

            int size = 1024;
            for (int attempt = 0; attempt < 6; attempt++)
            {
                // The finally block also runs on the continue path, so each undersized buffer is
                // freed before the next is allocated.
                IntPtr buffer = Marshal.AllocHGlobal(size);
                try
                {
                    int status = NtQueryInformationFile(handle, out _, buffer, size, FileProcessIdsUsingFileInformation);
                    if (status == STATUS_INFO_LENGTH_MISMATCH)
                    {
                        size *= 4;
                        continue;
                    }
                    if (status != 0)
                        return [];

                    // a ULONG count followed by pointer-sized, pointer-aligned ids
                    int count = Marshal.ReadInt32(buffer);
                    int offset = IntPtr.Size;
                    // The reported count is clamped to what the buffer can hold; on 64-bit a
                    // 1024-byte buffer fits (1024 − 8) / 8 = 127 ids. Each pointer-sized id is
                    // narrowed to int.
                    var pids = new int[Math.Min(count, (size - offset) / IntPtr.Size)];
                    for (int i = 0; i < pids.Length; i++)
                        pids[i] = (int)Marshal.ReadIntPtr(buffer, offset + i * IntPtr.Size);
                    return pids;
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            return [];
        }

        /// <summary>
        /// Opening for read with FileShare.None succeeds only when no other handle conflicts. Only
        /// sharing and lock violations count as locked; any other failure, including access denied,
        /// reports the file as not locked.
        /// </summary>
        private static bool IsLocked(string file)
        {
            try
            {
                using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
                    return false;
            }
            catch (IOException ex)
            {
                return IsInUseError(ex);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The calls must run in this order: start a session, register every file at once, call
        /// RmGetList first with no array to learn the size, then again to fill it. The finally
        /// block ends the session on every path after a successful start. Any failing step returns
        /// whatever has been collected so far, which is empty until the loop runs.
        /// </summary>
        public static List<LockingProcess> GetLockers(IReadOnlyList<string> files)
        {
            var result = new List<LockingProcess>();
            if (RmStartSession(out uint session, 0, new StringBuilder(CCH_RM_SESSION_KEY + 1)) != 0)
                return result;
            try
            {
                if (RmRegisterResources(session, (uint)files.Count, files.ToArray(), 0, null, 0, null) != 0)
                    return result;

                uint needed, count = 0, rebootReasons = 0;
                if (RmGetList(session, out needed, ref count, null, ref rebootReasons) != ERROR_MORE_DATA || needed == 0)
                    return result;

                var infos = new RM_PROCESS_INFO[needed];
                // count goes in as the array capacity and comes back as the number of entries
                // filled, which is why only that many are read.
                count = needed;
                if (RmGetList(session, out needed, ref count, infos, ref rebootReasons) != 0)
                    return result;

                int self = Environment.ProcessId;
                foreach (var info in infos.Take((int)count))
                {
                    int pid = info.Process.dwProcessId;
                    if (pid == self || result.Any(r => r.Pid == pid))
                        continue;

                    string name = "";
                    try { name = Process.GetProcessById(pid).ProcessName; } catch { }

                    bool isExplorer = info.ApplicationType == RM_APP_TYPE.RmExplorer
                        || name.Equals("explorer", StringComparison.OrdinalIgnoreCase);
                    bool isSystem = info.ApplicationType is RM_APP_TYPE.RmService or RM_APP_TYPE.RmCritical;
                    // Beyond services, critical processes, Explorer and core names, anything in
                    // session 0 is also kept from being offered for closing.
                    bool canClose = !isSystem && !isExplorer && !CoreProcesses.Contains(name) && info.TSSessionId != 0;
                    result.Add(new LockingProcess(pid, name,
                        string.IsNullOrWhiteSpace(info.strAppName) ? name : info.strAppName, canClose, isExplorer));
                }
            }
            finally
            {
                RmEndSession(session);
            }
            return result;
        }

        /// <summary>
        /// A close request goes only to a process with a main window; a process without one just
        /// gets the wait and returns false unless it exits on its own. GetProcessById throws
        /// ArgumentException for an id with no running process, which is treated as already closed.
        /// </summary>
        public static bool TryCloseGracefully(int pid, TimeSpan wait)
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                if (process.HasExited)
                    return true;
                if (process.MainWindowHandle != IntPtr.Zero)
                    process.CloseMainWindow();
                return process.WaitForExit(wait);
            }
            catch (ArgumentException)
            {
                return true; // already gone
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true only if the process actually exits within five seconds of Kill.
        /// </summary>
        public static bool ForceClose(int pid)
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                process.Kill();
                return process.WaitForExit(TimeSpan.FromSeconds(5));
            }
            catch (ArgumentException)
            {
                return true; // already gone
            }
            catch
            {
                return false;
            }
        }

        public static bool ScheduleDeleteOnReboot(string path, bool isDirectory)
        {
            if (!isDirectory)
                return MoveFileEx(path, null, MOVEFILE_DELAY_UNTIL_REBOOT);
            // A folder is deleted only after its whole tree has been queued, so MoveFileEx for the
            // folder itself is never attempted if any child fails.
            return ScheduleTree(path) && MoveFileEx(path, null, MOVEFILE_DELAY_UNTIL_REBOOT);
        }

        // Children are scheduled before their folder so the folder is empty when its turn comes
        private static bool ScheduleTree(string dir)
        {
            // None overrides the default skipping of hidden and system entries, so those are
            // queued too. Recursion is done by hand so that a linked folder is queued as an entry
            // but never descended into.
            var opts = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None };
            foreach (var info in new DirectoryInfo(dir).EnumerateFileSystemInfos("*", opts))
            {
                bool isDir = (info.Attributes & FileAttributes.Directory) != 0;
                bool isLink = (info.Attributes & FileAttributes.ReparsePoint) != 0;
                // A failure deep in the tree stops the walk at once, and entries already queued
                // stay scheduled.
                if (isDir && !isLink && !ScheduleTree(info.FullName))
                    return false;
                if (!MoveFileEx(info.FullName, null, MOVEFILE_DELAY_UNTIL_REBOOT))
                    return false;
            }
            return true;
        }
    }
}
