/*
 * STAND-IN for the release publisher (not the real server). Reads publish.json from its root folder,
 * computes every file entry from the real files, signs the catalog of each platform, each release
 * and launcher.json with the TEST key (whose private half lives only here), and serves them and the
 * files with a strong ETag and HTTP ranges. Documents are rebuilt on each request, so a change to
 * the folder is published at once.
 */
using System.Security.Cryptography;
using IxsaTra.Launcher;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Net.Http.Headers;

namespace IxsaTra.Stubs;

public static class Publisher
{
    private const string TestPrivateKey = "MIGHAgEAMBMGByqGSM49AgEGCCqGSM49AwEHBG0wawIBAQQgEfjyCt9VOfJw9zIrxRXQ6/HkT1C9WIPgAwmNYaaSwRmhRANCAASAdnfMkW7vavLvz4sXqhEfZnMQvSfRj4B2JkQse+7fy8XOZSZYTtgdnWh7ZkVixCLiJwYdWfVWcs/bfRDrB0Ta";
    public record Description(string Product, ServerEntry[] Servers, ReleaseEntry[] Releases, LauncherEntry? Launcher);
    public record ServerEntry(string Id, string Name, string Host, int Port, int Protocol, string ReleaseId, string Status);
    public record ReleaseEntry(string ReleaseId, string Platform, string Version, string Channel, int ProtocolMin, int ProtocolMax, string MinLauncher, string EntryPoint, string Notes, string Folder, AndroidPackage? Android);
    public record LauncherEntry(string Version, string Notes, string Folder);

    public static WebApplication Create(string root, int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        app.MapGet("/catalog/{platform}.json", (string platform, HttpRequest request) => Signed(Catalog(Read(root), Origin(request), platform)));
        app.MapGet("/releases/{id}.json", (string id, HttpRequest request) =>
            Read(root) is var description && description.Releases.FirstOrDefault(r => r.ReleaseId == id) is { } entry ? Signed(Release(root, description.Product, entry, Origin(request))) : Results.NotFound());
        app.MapGet("/launcher/", () => Results.Redirect("/launcher/" + LauncherUpdates.FileName));
        app.MapGet("/launcher/" + LauncherUpdates.ManifestName, (HttpRequest request) =>
            Read(root).Launcher is { } launcher ? Signed(new LauncherRelease(launcher.Version, launcher.Notes, Entry(Path.Combine(root, launcher.Folder), LauncherUpdates.FileName, Origin(request) + "/launcher/"))) : Results.NotFound());
        app.MapGet("/launcher/{name}", (string name) => Read(root).Launcher is { } launcher && name == LauncherUpdates.FileName ? Serve(Path.Combine(root, launcher.Folder, name)) : Results.NotFound());
        app.MapGet("/files/{id}/{**path}", (string id, string path) =>
            Read(root).Releases.FirstOrDefault(r => r.ReleaseId == id) is { } entry ? Serve(Paths.Under(Path.Combine(root, entry.Folder), path)) : Results.NotFound());
        return app;
    }

    private static Description Read(string root) => System.Text.Json.JsonSerializer.Deserialize<Description>(File.ReadAllBytes(Path.Combine(root, "publish.json")), System.Text.Json.JsonSerializerOptions.Web)!;
    private static string Origin(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    /// <summary>
    /// The catalog lists the platform's releases; Latest is the last stable one in publish.json.
    /// </summary>
    private static Catalog Catalog(Description description, string origin, string platform)
    {
        var releases = description.Releases.Where(r => r.Platform == platform).ToArray();
        return new Catalog(1, description.Product, DateTimeOffset.UtcNow.AddDays(7), releases.Last(r => r.Channel == "stable").ReleaseId,
            releases.ToDictionary(r => r.ReleaseId, r => $"{origin}/releases/{r.ReleaseId}.json"),
            description.Servers.Select(s => new Server(s.Id, s.Name, s.Host, s.Port, s.Protocol, s.ReleaseId, s.Status, DateTimeOffset.UtcNow)).ToArray());
    }

    private static Release Release(string root, string product, ReleaseEntry entry, string origin)
    {
        var folder = Path.Combine(root, entry.Folder);
        var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal)
            .Select(file => Entry(folder, Path.GetRelativePath(folder, file).Replace('\\', '/'), $"{origin}/files/{entry.ReleaseId}/")).ToArray();
        return new Release(1, product, entry.Platform, entry.ReleaseId, entry.Version, entry.Channel, entry.ProtocolMin, entry.ProtocolMax,
            entry.MinLauncher, entry.EntryPoint, entry.Notes, files) { Android = entry.Android };
    }

    private static ReleaseFile Entry(string folder, string relative, string baseUrl)
    {
        var bytes = File.ReadAllBytes(Path.Combine(folder, relative));
        return new ReleaseFile(relative, bytes.Length, Convert.ToHexStringLower(SHA256.HashData(bytes)), baseUrl + string.Join('/', relative.Split('/').Select(Uri.EscapeDataString)));
    }

    /// <summary>
    /// Wraps the document's JSON bytes in an Envelope signed with the test key.
    /// </summary>
    public static byte[] Sign(object document)
    {
        using var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(Convert.FromBase64String(TestPrivateKey), out _);
        var payload = Json.Bytes(document);
        return Json.Bytes(new Envelope(Convert.ToBase64String(payload), Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256))));
    }

    private static IResult Signed(object document) => Results.Bytes(Sign(document), "application/json");

    /// <summary>
    /// The strong ETag is the file's SHA-256, so If-Range matches only the same bytes.
    /// </summary>
    private static IResult Serve(string path)
    {
        if (!File.Exists(path)) return Results.NotFound();
        var tag = new EntityTagHeaderValue("\"" + Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path))) + "\"");
        return Results.File(path, "application/octet-stream", entityTag: tag, enableRangeProcessing: true);
    }
}
