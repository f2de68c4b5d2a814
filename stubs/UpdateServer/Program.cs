/*
 * Stand-in for the update server, which can't be had here: a small HTTPS server on loopback that
 * offers one file as the newest version. /api/latest answers the JSON that Updater.CheckAsync
 * reads, computed from the file and the version it is given; the "url" in it serves the file. Its
 * self-signed certificate for localhost lies beside this file; a client trusts it through
 * SSL_CERT_FILE.
 *
 *   dotnet run --project stubs/UpdateServer -- FILE VERSION [PORT]
 *
 * then start the program with DISKAT_UPDATE_URL=https://localhost:PORT/api/latest.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Diskat.Stubs;

public static class UpdateServer
{
    public static async Task Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: UpdateServer FILE VERSION [PORT]");
            Environment.Exit(2);
        }
        var app = await StartAsync(args[0], args[1], args.Length > 2 ? int.Parse(args[2]) : 5443);
        Console.WriteLine($"Serving {args[0]} as version {args[1]} at https://localhost:{new Uri(app.Urls.First()).Port}/api/latest");
        await app.WaitForShutdownAsync();
    }

    /// <summary>Starts serving on 127.0.0.1; port 0 takes a free one (see the returned app's Urls).</summary>
    public static async Task<WebApplication> StartAsync(string file, string version, int port)
    {
        var here = AppContext.BaseDirectory;
        var pem = X509Certificate2.CreateFromPemFile(Path.Combine(here, "localhost.crt"), Path.Combine(here, "localhost.key"));
        // Windows' TLS takes no key that lives only in memory, as one read from PEM does.
        var cert = X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, o => o.UseHttps(cert)));
        var app = builder.Build();
        var name = Path.GetFileName(file);

        // Read at each request, so the answer always describes the file as it is now.
        app.MapGet("/api/latest", async (HttpRequest request) =>
        {
            var bytes = await File.ReadAllBytesAsync(file);
            return Results.Json(new Dictionary<string, object>
            {
                ["version"] = version,
                ["url"] = $"https://{request.Host}/files/{Uri.EscapeDataString(name)}",
                ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(bytes)),
                ["size"] = bytes.LongLength,
                ["notes"] = "",
            });
        });
        app.MapGet("/files/{requested}", (string requested) =>
            requested == name ? Results.File(Path.GetFullPath(file), "application/octet-stream") : Results.NotFound());

        await app.StartAsync();
        return app;
    }
}
