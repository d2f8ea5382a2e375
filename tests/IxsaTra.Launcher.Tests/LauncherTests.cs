/*
 * Integration tests that copy the stub's example folder into a temporary directory, run the stub
 * publisher on it, and drive the launcher library against the served documents and files.
 * InitializeAsync copies and starts the publisher before each test, and DisposeAsync stops it and
 * deletes the folder. Because the publisher rebuilds its documents on each request, a test can
 * edit the copied folder or publish.json and fetch the changed result at once. Every check uses a
 * test trust, so only the stub's test signatures are accepted.
 */
using System.Net.Http.Json;
using IxsaTra.Launcher;
using IxsaTra.Stubs;
using Xunit;
using Microsoft.AspNetCore.Builder;

namespace IxsaTra.Launcher.Tests;

public sealed class LauncherTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own temporary folder and
    /// publisher.
    /// </summary>
    private readonly string work = Directory.CreateTempSubdirectory("ixsatra-").FullName;
    private WebApplication publisher = null!;
    private string origin = "";
    /// <summary>
    /// A test trust, so it accepts the stub's test-key signatures and its loopback http addresses.
    /// </summary>
    private readonly Trust trust = new(true);

    public async Task InitializeAsync()
    {
        // The relative path climbs five levels from the test output folder to reach the stub's
        // example folder.
        CopyTree(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/IxsaTra.Stubs/example"), Path.Combine(work, "publish"));
        // Port 0 lets the server choose a free port; after StartAsync, Urls holds the bound
        // address, which becomes origin.
        publisher = Publisher.Create(Path.Combine(work, "publish"), 0);
        await publisher.StartAsync();
        origin = publisher.Urls.First();
    }
    public async Task DisposeAsync() { await publisher.DisposeAsync(); Directory.Delete(work, true); }
    private static void CopyTree(string from, string to)
    {
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        { var target = Path.Combine(to, Path.GetRelativePath(from, file)); Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.Copy(file, target); }
    }

    [Fact]
    public void LinksAndDistribution()
    {
        Assert.Equal("nsk-1", Links.Parse("ixsatra://join?server=nsk-1"));
        Assert.Throws<InvalidDataException>(() => Links.Parse("ixsatra://join?server=../x"));
        // A release trust accepts this pair, but the next two lines expect it to refuse a catalog
        // on another host and a plain-http loopback catalog.
        new Distribution(1, "https://cdn.ixsatra.ru/catalog.json", "https://ixsatra.ru/launcher/").Validate(new Trust(false));
        Assert.Throws<InvalidDataException>(() => new Distribution(1, "https://example.com/c.json", "https://ixsatra.ru/l/").Validate(new Trust(false)));
        Assert.Throws<InvalidDataException>(() => new Distribution(1, "http://127.0.0.1/c.json", "https://ixsatra.ru/l/").Validate(new Trust(false)));
    }

    [Fact]
    public async Task SignedCatalogIsTrustedOnlyByTheTestTrust()
    {
        using var downloads = new Downloads(trust);
        var signed = await downloads.Document(origin + "/catalog/windows-x64.json", default);
        var catalog = trust.Verify<Catalog>(signed); trust.Validate(catalog);
        Assert.Equal("windows-1.0.0", catalog.Latest);
        // The same bytes fail under a release trust, because it verifies only with the release
        // key.
        Assert.Throws<InvalidDataException>(() => new Trust(false).Verify<Catalog>(signed));
        var envelope = Json.Read<Envelope>(signed);
        // Flipping the lowest bit of payload byte 10 keeps the envelope readable but must break
        // the signature.
        var payload = Convert.FromBase64String(envelope.Payload); payload[10] ^= 1;
        Assert.Throws<InvalidDataException>(() => trust.Verify<Catalog>(Json.Bytes(envelope with { Payload = Convert.ToBase64String(payload) })));
        Assert.Throws<InvalidDataException>(() => trust.Validate(catalog with { Latest = "missing" }));
        // 4 << 20 is 4,194,304, so this file is one byte over 4 MiB, and Document is expected to
        // refuse it.
        File.WriteAllBytes(Path.Combine(work, "publish/windows-1.0.0/big.bin"), new byte[(4 << 20) + 1]);
        await Assert.ThrowsAsync<InvalidDataException>(() => downloads.Document(origin + "/files/windows-1.0.0/big.bin", default));
    }

    [Fact]
    public async Task FetchResumesFromPartWithSavedETag()
    {
        using var downloads = new Downloads(trust);
        var release = trust.Verify<Release>(await downloads.Document(origin + "/releases/windows-1.0.0.json", default));
        var file = release.Files.Single(f => f.Path == "data/levels.txt");
        var target = Path.Combine(work, "get", "levels.txt");
        // Writes the first five bytes as a .part file and saves the server's ETag beside it, as an
        // interrupted download would leave them.
        using (var http = new HttpClient()) { var response = await http.GetAsync(file.Url); Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllBytes(target + ".part", (await response.Content.ReadAsByteArrayAsync())[..5]); File.WriteAllText(target + ".part.etag", response.Headers.ETag!.ToString()); }
        long first = -1;
        await downloads.Fetch(file, target, (n, _) => { if (first < 0) first = n; }, default);
        // The first progress value must already exceed the five saved bytes, and the finished file
        // must match the manifest's size and hash.
        Assert.True(first > 5 && await Downloads.Matches(target, file, default));
        // A hash of 64 zeros cannot match the served bytes, so Fetch must throw instead of keeping
        // the file.
        await Assert.ThrowsAsync<InvalidDataException>(() => downloads.Fetch(file with { Sha256 = new string('0', 64) }, target + "2", (_, _) => { }, default));
    }

    [Fact]
    public async Task InstallUpdateRecoverAndLaunch()
    {
        using var downloads = new Downloads(trust);
        var root = Path.Combine(work, "game");
        var install = new Installation(root, trust, downloads);
        var signed = await downloads.Document(origin + "/releases/windows-1.0.0.json", default);
        await install.Install(signed, null, default);
        var current = install.Current()!;
        Assert.Equal("windows-1.0.0", current.ReleaseId);
        // Changing one installed file must make Verify report the installation as damaged.
        File.WriteAllText(Path.Combine(install.Files(current), "data/levels.txt"), "damaged");
        Assert.False(await install.Verify(current, default));

        var publish = Path.Combine(work, "publish");
        // The entry point becomes a shell script that writes its arguments to launched.txt one
        // folder above its working directory.
        File.WriteAllText(Path.Combine(publish, "windows-1.0.0/IxsaTra.cmd"), "#!/bin/sh\necho \"$@\" > ../launched.txt\n");
        // The first Replace renames the release entry and the second the server's releaseId, both
        // relying on the exact spacing in the example publish.json.
        var description = File.ReadAllText(Path.Combine(publish, "publish.json")).Replace("\"releaseId\": \"windows-1.0.0\", \"platform\"", "\"releaseId\": \"windows-1.0.1\", \"platform\"").Replace("\"releaseId\": \"windows-1.0.0\", \"status\"", "\"releaseId\": \"windows-1.0.1\", \"status\"");
        File.WriteAllText(Path.Combine(publish, "publish.json"), description);
        var update = await downloads.Document(origin + "/releases/windows-1.0.1.json", default);
        // Checkpoint throws at the "directory-moved" stage to simulate a crash midway, and Recover
        // on the first Installation is then expected to complete the switch to windows-1.0.1.
        var interrupted = new Installation(root, trust, downloads) { Checkpoint = stage => { if (stage == "directory-moved") throw new IOException("crash"); } };
        await Assert.ThrowsAsync<IOException>(() => interrupted.Install(update, null, default));
        install.Recover();
        var updated = install.Current()!;
        Assert.Equal("windows-1.0.1", updated.ReleaseId);

        var catalog = trust.Verify<Catalog>(await downloads.Document(origin + "/catalog/windows-x64.json", default));
        var server = catalog.Servers.Single(s => s.Id == Links.Parse("ixsatra://join?server=nsk-1"));
        // The script needs the execute bit before it can run, so this step depends on a Unix file
        // system.
        File.SetUnixFileMode(Path.Combine(install.Files(updated), "IxsaTra.cmd"), UnixFileMode.UserRead | UnixFileMode.UserExecute | UnixFileMode.UserWrite);
        using (var game = await install.Launch(updated, server, default, joinFromLink: true)) await game.WaitForExitAsync();
        Assert.Contains("--lan-host=127.0.0.1 --lan-port=7777", File.ReadAllText(Path.Combine(root, "releases/windows-1.0.1/launched.txt")));
        // Protocol 9 must fall outside the release's supported protocol range, so Launch is
        // expected to refuse it.
        await Assert.ThrowsAsync<InvalidDataException>(() => install.Launch(updated, server with { Protocol = 9 }, default));
    }

    [Fact]
    public async Task LauncherAndAndroidUpdates()
    {
        using var downloads = new Downloads(trust);
        var updates = new LauncherUpdates(trust, downloads);
        var manifest = LauncherUpdates.ManifestUrl(new Distribution(1, origin + "/catalog/windows-x64.json", origin + "/launcher/"));
        // Version 1.0.1 must not be offered an update, while 1.0.0 must get the published launcher
        // release.
        Assert.Null(await updates.Check(manifest, new Version(1, 0, 1), default));
        var release = await updates.Check(manifest, new Version(1, 0, 0), default);
        var executable = Path.Combine(work, "bin", LauncherUpdates.FileName);
        Directory.CreateDirectory(Path.GetDirectoryName(executable)!); File.WriteAllText(executable, "old");
        LauncherUpdates.Replace(executable, await updates.Download(release!, executable, null, default));
        Assert.Equal("example launcher executable\n", File.ReadAllText(executable));
        // CleanUp must remove the .old copy that Replace left beside the executable.
        LauncherUpdates.CleanUp(executable);
        Assert.False(File.Exists(executable + ".old"));

        var android = new AndroidUpdates(trust, downloads, Path.Combine(work, "apk"));
        var apk = await android.Check(origin + "/catalog/android.json", default);
        // A stale APK placed in the cache must be gone after Download, leaving only the new
        // package.
        Directory.CreateDirectory(Path.Combine(work, "apk")); File.WriteAllText(Path.Combine(work, "apk", "stale.apk"), "x");
        var path = await android.Download(apk, null, default);
        Assert.Equal(apk.Files[0].Size, android.CachedBytes(apk));
        Assert.Single(Directory.GetFiles(Path.Combine(work, "apk")), path);
    }

    [Fact]
    public async Task AdminSignInThroughTheAccountService()
    {
        await using var service = Accounts.Create(["admin@ixsatra.test"], 0, TimeSpan.FromMinutes(5));
        await service.StartAsync();
        var url = service.Urls.First() + "/";
        using var admin = new AccountAdmin(trust, url, url) { PollInterval = TimeSpan.FromMilliseconds(50) };
        using var http = new HttpClient();
        foreach (var (email, expected) in new[] { ("admin@ixsatra.test", true), ("player@ixsatra.test", false) })
        {
            var request = await admin.Start(default);
            // The request ID and browser secret travel in the URL fragment, as the stub's browser
            // page reads them.
            var fragment = System.Web.HttpUtility.ParseQueryString(new Uri(request.BrowserUrl).Fragment.TrimStart('#'));
            (await http.PostAsJsonAsync(url + "game/browser/approve", new { request_id = fragment["request_id"], browser_secret = fragment["browser_secret"], email })).EnsureSuccessStatusCode();
            var result = await admin.Wait(request, default);
            Assert.Equal((email, expected), (result.Email, result.LauncherAdmin));
        }
        var pending = await admin.Start(default);
        using var cancel = new CancellationTokenSource(200);
        // Waiting on a request nobody approves must stop with cancellation after 200 ms.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => admin.Wait(pending, cancel.Token));
        // A second wait on the cancelled request must fail with IOException instead of polling
        // again.
        await Assert.ThrowsAsync<IOException>(() => admin.Wait(pending, default));
    }

    [Fact]
    public void PathsRefuseEscapes()
    {
        Assert.Throws<InvalidDataException>(() => Paths.Under(work, "../x"));
        Assert.Throws<InvalidDataException>(() => Paths.Under(work, "/etc/passwd"));
        File.WriteAllText(Path.Combine(work, "foreign.txt"), "x");
        // A root that already holds a file the installation did not create must be refused by
        // Initialize.
        Assert.Throws<IOException>(() => new Installation(work, trust, new Downloads(trust)).Initialize());
        var server = new Server("a", "A", "h", 1, 3, "r", "онлайн", DateTimeOffset.UtcNow.AddSeconds(-40));
        // A status observed 40 seconds ago must show as unknown, while a fresh one shows the given
        // status.
        Assert.Contains("статус неизвестен", server.ToString());
        Assert.Contains("онлайн", (server with { ObservedAt = DateTimeOffset.UtcNow }).ToString());
    }
}
