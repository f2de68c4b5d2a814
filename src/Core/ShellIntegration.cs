/*
 * Registers, checks, refreshes and removes a per-user Explorer verb under HKEY_CURRENT_USER for
 * folders, drives and folder backgrounds. Each entry runs the current executable with the clicked
 * path as an argument. The startup refresh rewrites the entries when the registered executable is
 * missing, or when they point at this executable with a different label.
 */
using Microsoft.Win32;

namespace Diskat.Core;

/// <summary>
/// Optional per-user Explorer context-menu entry that scans a folder or drive
/// directly in Diskat. Nothing here writes under HKEY_LOCAL_MACHINE, so it adds
/// no UAC prompt in either the installed or the portable build.
///
/// The verb is registered for folders, drives and a folder's background; the
/// background verb receives the folder through %V instead of %1.
/// </summary>
public static class ShellIntegration
{
    const string Verb = "Diskat";

    /// <summary>
    /// The three registrations share one verb name; only the placeholder for the path differs.
    /// </summary>
    static readonly (string KeyPath, string NameArgument)[] Targets =
    {
        (@"Software\Classes\Directory\shell\" + Verb, "%1"),
        (@"Software\Classes\Drive\shell\" + Verb, "%1"),
        (@"Software\Classes\Directory\Background\shell\" + Verb, "%V"),
    };

    public static bool IsInstalled
    {
        get
        {
            try
            {
                // Only the first target, the folder verb, is checked, so a partly removed set
                // still counts as installed while that key exists.
                using var key = Registry.CurrentUser.OpenSubKey(Targets[0].KeyPath);
                return key is not null;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Throws if the runtime cannot report the executable path; RefreshIfInstalled catches this,
    /// and Install passes it on to its caller.
    /// </summary>
    static string ExePath => Environment.ProcessPath
        ?? throw new InvalidOperationException("no process path");

    /// <summary>Writes/refreshes all verbs, pointing the command at the running executable.</summary>
    public static void Install(string label)
    {
        var exe = ExePath;
        foreach (var (keyPath, nameArgument) in Targets)
        {
            using var key = Registry.CurrentUser.CreateSubKey(keyPath);
            // The unnamed default value is the menu text Explorer shows; the icon is the first
            // icon resource in the executable.
            key.SetValue("", label);
            key.SetValue("Icon", $"\"{exe}\",0");

            using var cmd = key.CreateSubKey("command");
            // For the folder verb this stores "exe" "%1", quoted so that paths containing spaces
            // stay one argument each.
            cmd.SetValue("", $"\"{exe}\" \"{nameArgument}\"");
        }
    }

    public static void Uninstall()
    {
        foreach (var (keyPath, _) in Targets)
        {
            try
            {
                // Each key is removed on its own, so a failure on one still lets the others be
                // removed.
                Registry.CurrentUser.DeleteSubKeyTree(keyPath, throwOnMissingSubKey: false);
            }
            catch
            {
             
            }
        }
    }

    /// <summary>
    /// Called at startup: if we're installed, quietly refresh the registration
    /// so it points at the current location (humans move files around). Never
    /// installs on its own, and never throws - this runs on every launch.
    /// </summary>
    public static void RefreshIfInstalled(string label)
    {
        try
        {
            if (!IsInstalled) return;
            using var key = Registry.CurrentUser.OpenSubKey(Targets[0].KeyPath);
            using var cmd = Registry.CurrentUser.OpenSubKey(Targets[0].KeyPath + @"\command");
            // Splitting "C:\Tools\Diskat.exe" "%1" on quotes with empty entries removed gives the
            // path, a space and %1; the first piece is the registered executable.
            var registered = (cmd?.GetValue("") as string)?.Split('"', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            bool stale = registered is null || !File.Exists(registered);
            bool pointsHere = string.Equals(registered, ExePath, StringComparison.OrdinalIgnoreCase);
            // A registration that points at a different executable that still exists is left
            // alone; only a missing target, or this executable with an outdated label, triggers a
            // rewrite.
            if (stale || (pointsHere && key?.GetValue("") as string != label)) Install(label);
        }
        catch
        {
            
        }
    }
}
