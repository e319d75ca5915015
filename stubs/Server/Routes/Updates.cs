/*
 * Stands in for the update endpoints on the product's API host (https://api.streamaid.example, the
 * only base Product.IsAllowedBaseUrl lets an update use): GET /v1/app/version (the plain version
 * answer of Help > Check for updates and --check-updates), GET /v1/latest (the signed manifest),
 * GET /checksums.txt and the packages under /files/. It offers the release after the copy that
 * asks (the version in its User-Agent, last part + updates.ahead, default 1; 0 offers the same
 * version), and computes the package, its size and SHA-256, the installer archive and the
 * checksums from that version. It cannot sign with the app's release key: it signs with a key it
 * makes at start and names that key, so the app's own signature check refuses the manifest.
 * Control port: PUT /state/updates.ahead = n, PUT /state/updates.mustApply = true; GET
 * /state/updates.offered reads the last version offered.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Stubs.Routes;

public static class Updates
{
    static readonly RSA Key = RSA.Create(3072);
    static readonly string KeyId = Convert.ToHexString(SHA256.HashData(Key.ExportSubjectPublicKeyInfo())).ToLowerInvariant();

    public static void Map(WebApplication app)
    {
        var g = Stub.OnHost(app, "api.streamaid.example");
        g.MapGet("/v1/app/version", (HttpRequest req) =>
        {
            string next = Offered(req);
            if (next == null) return Results.Text("Unknown client version", "text/plain", null, 400);
            return Stub.Json(new
            {
                version = next,
                url = "/files/StreamAid-" + next + ".exe",
                mustApply = string.Equals(Store.Get("updates.mustApply"), "true", StringComparison.OrdinalIgnoreCase),
                channel = "stable",
                releaseDateUtc = DateTime.UtcNow.ToString("yyyy-MM-dd") + "T00:00:00Z",
            });
        });
        g.MapGet("/v1/latest", (HttpRequest req) =>
        {
            string next = Offered(req);
            if (next == null) return Results.Text("Unknown client version", "text/plain", null, 400);
            byte[] exe = Package(next), zip = Installer(next);
            string update = Stub.ToJson(new
            {
                version = next, size = exe.Length, url = "/files/StreamAid-" + next + ".exe", sha256 = Sha(exe),
                publishedAt = DateTime.UtcNow.ToString("yyyy-MM-dd"), minVersion = "1.0", requiredUpdater = 1,
                notes = "Stand-in release " + next + ".",
            });
            string installer = Stub.ToJson(new { version = next, size = zip.Length, url = "/files/StreamAidSetup-" + next + ".zip", sha256 = Sha(zip) });
            return Stub.Json(new
            {
                payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(update)),
                signature = Sign(update),
                keyId = KeyId,
                installer = new { payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(installer)), signature = Sign(installer), keyId = KeyId },
                notesHistory = new[] { new { version = next, notes = "Stand-in release " + next + "." } },
            });
        });
        g.MapGet("/checksums.txt", (HttpRequest req) =>
        {
            // The installer's checksum request carries no User-Agent: it gets the last release offered.
            string next = Offered(req) ?? Store.Get("updates.offered");
            if (next == null) return Results.Text("Unknown client version", "text/plain", null, 400);
            return Results.Text(Sha(Installer(next)) + "  StreamAidSetup.zip\n" + Sha(Package(next)) + "  StreamAid.exe\n", "text/plain");
        });
        g.MapGet("/files/StreamAid-{version}.exe", (string version) =>
            IsVersion(version) ? Results.Bytes(Package(version), "application/octet-stream") : Results.NotFound());
        g.MapGet("/files/StreamAidSetup-{version}.zip", (string version) =>
            IsVersion(version) ? Results.Bytes(Installer(version), "application/zip") : Results.NotFound());
    }

    static bool IsVersion(string v) { return Regex.IsMatch(v ?? "", @"^\d{1,9}(\.\d{1,9}){1,3}$"); }

    // The version after the asking copy's own ("StreamAid/1.0.1.98", "StreamAid-Installer/1.0.1.98").
    static string Offered(HttpRequest req)
    {
        var m = Regex.Match(req.Headers.UserAgent.ToString(), @"StreamAid(?:-Installer)?/(\d{1,9}(?:\.\d{1,9}){1,3})");
        if (!m.Success) return null;
        int ahead = (int.TryParse(Store.Get("updates.ahead"), out int a) ? a : 1);
        var parts = m.Groups[1].Value.Split('.').Select(int.Parse).ToArray();
        parts[parts.Length - 1] += ahead;
        string next = string.Join(".", parts);
        Store.Set("updates.offered", next);
        return next;
    }

    // The program a version ships: bytes made from its version, so size and hash follow from it.
    static byte[] Package(string version)
    {
        var sb = new StringBuilder();
        while (sb.Length < 4096) sb.Append("stand-in program " + version + "\n");
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    // The installer archive: setup and the program under app\, with fixed times so it hashes the same each time.
    static byte[] Installer(string version)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            foreach (var (name, bytes) in new[] { ("StreamAidSetup.exe", Encoding.UTF8.GetBytes("stand-in setup " + version + "\n")), ("app/StreamAid.exe", Package(version)) })
            {
                var e = zip.CreateEntry(name);
                e.LastWriteTime = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
                using var s = e.Open();
                s.Write(bytes, 0, bytes.Length);
            }
        }
        return ms.ToArray();
    }

    static string Sha(byte[] data) { return Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant(); }

    static string Sign(string payload)
    {
        return Convert.ToBase64String(Key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }
}
