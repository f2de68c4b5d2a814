/*
 * Runs Updater's check, download and verification against a local HTTPS server started on a free
 * port. InitializeAsync writes the offered file, starts the server and sets DISKAT_UPDATE_URL.
 * DisposeAsync clears both environment variables, stops the server and removes the folder. Each
 * test sets DISKAT_FAKE_VERSION to choose the version Updater compares against.
 */
using Diskat.Core;
using Diskat.Stubs;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Diskat.Tests;

/// <summary>
/// Runs Updater against the update server stand-in, which offers version 9.1.0 of a file the test
/// writes. DISKAT_UPDATE_URL points Updater at it.
/// </summary>
public sealed class UpdaterTests : IAsyncLifetime
{
    private readonly TempDir _dir = new();
    private WebApplication _server = null!;
    private byte[] _bytes = null!;

    public async Task InitializeAsync()
    {
        // 200,000 bytes of a repeating pattern, compared byte for byte after download.
        _bytes = Enumerable.Range(0, 200_000).Select(i => (byte)(i * 7)).ToArray();
        var file = Path.Combine(_dir.Root, "Diskat.exe");
        File.WriteAllBytes(file, _bytes);
        // Port 0 lets the server choose a free port, which is read back from its Urls.
        _server = await UpdateServer.StartAsync(file, "9.1.0", 0);
        var port = new Uri(_server.Urls.First()).Port;
        Environment.SetEnvironmentVariable("DISKAT_UPDATE_URL", $"https://localhost:{port}/api/latest");
    }

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable("DISKAT_UPDATE_URL", null);
        Environment.SetEnvironmentVariable("DISKAT_FAKE_VERSION", null);
        await _server.DisposeAsync();
        _dir.Dispose();
    }

    [Fact]
    public async Task Check_offers_a_newer_version_and_download_stages_the_verified_file()
    {
        // With 1.0.0 as the running version, 9.1.0 is newer, so CheckAsync returns the offer.
        Environment.SetEnvironmentVariable("DISKAT_FAKE_VERSION", "1.0.0");
        var info = await Updater.CheckAsync();
        Assert.NotNull(info);
        Assert.Equal(new Version(9, 1, 0), info.Version);
        Assert.Equal(_bytes.Length, info.Size);
        // CheckAsync records when it checked in the settings.
        Assert.NotNull(Settings.Current.LastUpdateCheckUtc);

        var reported = new List<double>();
        // SyncProgress adds each report to the list in order, so the last entry can be checked as
        // 1.0, the finished fraction.
        var staged = await Updater.DownloadAsync(info, new SyncProgress(reported.Add));
        Assert.Equal(_bytes, File.ReadAllBytes(staged));
        // The staged file name carries the offered version.
        Assert.Equal("Diskat-9.1.0.exe", Path.GetFileName(staged));
        Assert.Equal(1.0, reported[^1]);
        File.Delete(staged);
    }

    [Fact]
    public async Task Check_gives_null_for_the_same_version()
    {
        Environment.SetEnvironmentVariable("DISKAT_FAKE_VERSION", "9.1.0");
        Assert.Null(await Updater.CheckAsync());
    }

    [Fact]
    public async Task Download_refuses_a_wrong_hash_and_an_untrusted_address()
    {
        Environment.SetEnvironmentVariable("DISKAT_FAKE_VERSION", "1.0.0");
        var info = (await Updater.CheckAsync())!;

        // With a hash that does not match, DownloadAsync must throw InvalidDataException. It must
        // also leave no file, partial or whole, under that name in the updates folder.
        var tampered = info with { Sha256 = new string('0', 64) };
        await Assert.ThrowsAsync<InvalidDataException>(() => Updater.DownloadAsync(tampered, new SyncProgress(_ => { })));
        var staging = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Diskat", "updates");
        Assert.Empty(Directory.GetFiles(staging, "Diskat-9.1.0.exe*"));

        // A plain http address and a different host both make DownloadAsync throw
        // InvalidOperationException.
        foreach (var url in new[] { info.Url.Replace("https:", "http:"), info.Url.Replace("localhost", "updates.example") })
            await Assert.ThrowsAsync<InvalidOperationException>(() => Updater.DownloadAsync(info with { Url = url }, new SyncProgress(_ => { })));
    }

    // Progress<T> would post to the thread pool; this one reports at once.
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        /// <summary>
        /// Reports on the calling thread, so the list is complete when DownloadAsync returns.
        /// </summary>
        public void Report(double value) => report(value);
    }
}
