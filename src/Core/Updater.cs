/*
 * Checks a fixed HTTPS endpoint for a newer build, downloads it to a per-user staging folder while
 * computing its SHA-256, and swaps it in after the app exits. CheckAsync gives an UpdateInfo,
 * DownloadAsync checks the download host again and gives back a verified path, and
 * InstallAfterExit starts a detached batch script with that path. The caller must then exit so the
 * script can copy over the running executable. CurrentVersion also goes into the request header
 * and is compared with the offered version.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace Diskat.Core;

/// <summary>
/// Sha256 is stored in lowercase hex to match the format DownloadAsync computes.
/// </summary>
public sealed record UpdateInfo(Version Version, string Url, string Sha256, long Size, string NotesUrl);

public static class Updater
{
    // DISKAT_UPDATE_URL points the check at another update server, such as the stand-in on this
    // machine; the host it names is then the one trusted for downloads.
    static string ApiUrl => Environment.GetEnvironmentVariable("DISKAT_UPDATE_URL") ?? "https://updates.example/api/latest";
    static string TrustedHost => new Uri(ApiUrl).Host;

    public static Version CurrentVersion
    {
        get
        {
            // Test hook: lets a test pose as an older build to force an offer
            // without rebuilding.
            if (Environment.GetEnvironmentVariable("DISKAT_FAKE_VERSION") is { } fake &&
                Version.TryParse(fake, out var v))
                return v;
            var a = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
            return new Version(a.Major, a.Minor, Math.Max(0, a.Build));
        }
    }

    /// <summary>
    /// True when running under MSIX package identity (the Microsoft Store build).
    /// </summary>
    public static bool IsPackaged
    {
        get
        {
            try
            {
                int length = 0;
                // The call is made with a zero length and no buffer only to learn whether package
                // identity exists; any result other than the no-package code, such as a
                // buffer-too-small error, counts as packaged.
                return GetCurrentPackageFullName(ref length, null!) != 15700; /* APPMODEL_ERROR_NO_PACKAGE */
            }
            catch { return false; }
        }
    }

    [System.Runtime.InteropServices.DllImport(
        "kernel32.dll", EntryPoint = "GetCurrentPackageFullName", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern int GetCurrentPackageFullName(ref int packageFullNameLength,
        System.Text.StringBuilder packageFullName);

    static HttpClient CreateClient(TimeSpan timeout)
    {
        // Each call makes a new client with its own timeout: 15 seconds for the check and 30
        // minutes for the download.
        var http = new HttpClient { Timeout = timeout };
        // Makes the request identifiable in server logs.
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"Diskat/{CurrentVersion} (Windows)");
        return http;
    }

    /// <summary>
    /// Returns the offered update, or null if already up to date. Throws on
    /// network failures, bad JSON or an untrusted download host.
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        using var http = CreateClient(TimeSpan.FromSeconds(15));
        using var resp = await http.GetAsync(ApiUrl, ct);
        resp.EnsureSuccessStatusCode();

        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        var root = doc.RootElement;

        // version, url, sha256 and size are required; if any is missing an exception is thrown,
        // while notes is optional and becomes an empty string.
        var info = new UpdateInfo(
            Version.Parse(root.GetProperty("version").GetString()!),
            root.GetProperty("url").GetString()!,
            root.GetProperty("sha256").GetString()!.ToLowerInvariant(),
            root.GetProperty("size").GetInt64(),
            root.TryGetProperty("notes", out var n) ? n.GetString() ?? "" : "");

        // The check time is saved as soon as the response has been parsed, before the host check
        // and the version comparison.
        Settings.Current.LastUpdateCheckUtc = DateTime.UtcNow;
        Settings.Current.Save();

        if (!IsTrusted(info.Url))
            throw new InvalidOperationException("Untrusted download URL: " + info.Url);

        // A version equal to or lower than the current one gives null, so offering an older build
        // does nothing.
        return info.Version > CurrentVersion ? info : null;
    }

    /// <summary>
    /// Requires an absolute HTTPS URL whose host equals TrustedHost, ignoring case; subdomains and
    /// other schemes are refused.
    /// </summary>
    static bool IsTrusted(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) &&
        u.Scheme == Uri.UriSchemeHttps &&
        u.Host.Equals(TrustedHost, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Streams the .exe to a temp file, verifying SHA-256 along the way. Returns
    /// the verified path. Throws on any mismatch so a corrupt or tampered binary
    /// is never staged for install.
    /// </summary>
    public static async Task<string> DownloadAsync(UpdateInfo info, IProgress<double> progress, CancellationToken ct = default)
    {
        // Checked again here because the UpdateInfo passed in need not have come from CheckAsync.
        if (!IsTrusted(info.Url))
            throw new InvalidOperationException("Untrusted download URL: " + info.Url);

        // Under %LOCALAPPDATA%, not %TEMP%: the install helper may relaunch the
        // staged copy from here if it cannot replace the original.
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Diskat", "updates");
        Directory.CreateDirectory(dir);
        // The file name includes the offered version, so a later offer is staged next to the
        // earlier one instead of replacing it.
        var target = Path.Combine(dir, $"Diskat-{info.Version}.exe");
        var partial = target + ".part";

        using var http = CreateClient(TimeSpan.FromMinutes(30));
        // ResponseHeadersRead starts streaming once the headers arrive instead of buffering the
        // whole executable in memory.
        using var resp = await http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();

        // Without a Content-Length header the advertised size is used; if both are zero, no
        // progress is reported.
        var total = resp.Content.Headers.ContentLength ?? info.Size;
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        await using (var src = await resp.Content.ReadAsStreamAsync(ct))
        await using (var dst = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
        {
            var buffer = new byte[64 * 1024];
            long done = 0;
            int read;
            while ((read = await src.ReadAsync(buffer, ct)) > 0)
            {
                sha.AppendData(buffer, 0, read);
                await dst.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;
                // Progress is reported as a fraction: 32 MiB received out of 64 MiB gives 0.5.
                if (total > 0) progress?.Report((double)done / total);
            }
        }

        var got = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
        // Both sides are lowercase hex, so plain string equality is enough.
        if (got != info.Sha256)
        {
            File.Delete(partial);
            throw new InvalidDataException($"SHA-256 mismatch: expected {info.Sha256}, got {got}");
        }

        // Only a file whose hash matched gets the final name; until then it stays under the .part
        // name.
        File.Move(partial, target, overwrite: true);
        return target;
    }

    /// <summary>
    /// Can we overwrite our own .exe right now? True when running from a
    /// user-owned folder (%LOCALAPPDATA%, USB stick). False when installed under
    /// Program Files - the swap then needs an elevated helper and a UAC prompt.
    /// </summary>
    public static bool CanReplaceRunningExe()
    {
        try
        {
            // The probe name includes the process ID, so two instances testing at the same time do
            // not trip over each other's file.
            var probe = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath!)!, $".diskat-write-test-{Environment.ProcessId}");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Hands the swap off to a detached helper script, then the caller exits.
    /// The script waits for our PID to actually die (a fixed sleep races on slow
    /// disks or under AV scan), copies the new binary over the old path, and
    /// relaunches. Staying running ourselves while being overwritten is not
    /// possible on NTFS - the image stays locked until the last handle closes.
    /// </summary>
    public static void InstallAfterExit(string newExe)
    {
        // The current executable path becomes the copy destination DST, and newExe becomes the
        // source SRC.
        var target = Environment.ProcessPath!;
        // The process ID in the name keeps the scripts of different instances apart; the script
        // deletes itself when it finishes.
        var script = Path.Combine(Path.GetTempPath(), $"diskat-update-{Environment.ProcessId}.cmd");
        // The helper deletes the staged binary once the copy lands:
        // %LOCALAPPDATA%\Diskat\updates would otherwise accumulate every version
        // ever offered.
        File.WriteAllText(script,
            "@echo off\n" +
            "setlocal\n" +
            "set \"PID=%~1\"\n" +
            "set \"SRC=%~2\"\n" +
            "set \"DST=%~3\"\n" +
            ":wait\n" +
            "tasklist /FI \"PID eq %PID%\" 2>nul | find \"%PID%\" >nul\n" +
            "if not errorlevel 1 (\n" +
            "  timeout /t 1 /nobreak >nul\n" +
            "  goto wait\n" +
            ")\n" +
            "copy /Y \"%SRC%\" \"%DST%\" >nul\n" +
            "if errorlevel 1 (\n" +
            // Copy failed (locked, or permissions): leave the new one in place
            // and launch it from the staging path instead of losing the update.
            "  start \"\" \"%SRC%\"\n" +
            ") else (\n" +
            "  del \"%SRC%\" >nul 2>&1\n" +
            "  start \"\" \"%DST%\"\n" +
            ")\n" +
            // Self-delete: (goto) leaves the batch context before del runs, so
            // the script can remove its own file.
            "(goto) 2>nul & del \"%~f0\"");

        // The whole command after /c is wrapped in one more pair of quotes because cmd strips the
        // outer pair, which keeps the quoted script path and arguments intact. The arguments are
        // the PID, the source and the destination, in that order.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe",
            $"/c \"\"{script}\" {Environment.ProcessId} \"{newExe}\" \"{target}\"\"")
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
        });
    }
}
