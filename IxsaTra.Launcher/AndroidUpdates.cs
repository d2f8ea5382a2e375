/*
 * Finds the current stable Android release through a catalog passed to Trust.Verify, and downloads
 * its single APK into a cache named by the file's SHA-256. It also reports how much of that APK is
 * already cached. Check produces the Release that Download and CachedBytes take. Download prunes
 * every other cache file before fetching.
 */
using System.IO;
using System.Linq;

namespace IxsaTra.Launcher;

public sealed class AndroidUpdates(Trust trust, Downloads downloads, string cacheRoot)
{
    private readonly Trust trust = trust;
    private readonly Downloads downloads = downloads;
    private readonly string cacheRoot = cacheRoot;

    public async Task<Release> Check(string catalogUrl, CancellationToken ct)
    {
        Catalog catalog = trust.Verify<Catalog>(await downloads.Document(catalogUrl, ct));
        trust.Validate(catalog);
        // The release is fetched from the catalog's entry for its Latest id. It must then name
        // that same id and the stable channel.
        Release release = trust.Verify<Release>(await downloads.Document(catalog.Releases[catalog.Latest], ct));
        trust.Validate(release, "android");
        if (release.ReleaseId != catalog.Latest || release.Channel != "stable") throw new InvalidDataException("Релиз не соответствует каталогу");
        // Only servers on this release are checked, and the bounds are inclusive: with ProtocolMin
        // 3 and ProtocolMax 5, a server on 6 fails.
        foreach (Server server in catalog.Servers.Where(server => server.ReleaseId == release.ReleaseId))
            if (server.Protocol < release.ProtocolMin || server.Protocol > release.ProtocolMax) throw new InvalidDataException("APK несовместим с протоколом сервера");
        return release;
    }

    public async Task<string> Download(Release release, IProgress<TransferProgress>? progress, CancellationToken ct)
    {
        trust.Validate(release, "android");
        Directory.CreateDirectory(cacheRoot);
        ReleaseFile file = release.Files.Single();
        string target = Paths.Under(cacheRoot, file.Sha256 + ".apk");
        // Keep is matched as a filename prefix, so both the finished APK and its ".apk.part"
        // partial survive while other cached files are deleted.
        Prune(file.Sha256 + ".apk");
        // A file that already matches skips the fetch; the check after fetching rejects a download
        // that still does not match.
        if (!await Downloads.Matches(target, file, ct)) await downloads.Fetch(file, target, (count, speed) => progress?.Report(new(count, file.Size, speed, "Загрузка APK")), ct);
        if (!await Downloads.Matches(target, file, ct)) throw new IOException("Проверка APK не пройдена");
        return target;
    }

    public long CachedBytes(Release release)
    {
        ReleaseFile file = release.Files.Single();
        string target = Paths.Under(cacheRoot, file.Sha256 + ".apk");
        // Lengths are capped at the expected size, so a 7 MB file for a 5 MB entry reports 5 MB.
        // With neither file present, the result is 0.
        if (File.Exists(target)) return Math.Min(new FileInfo(target).Length, file.Size);
        string part = target + ".part";
        return File.Exists(part) ? Math.Min(new FileInfo(part).Length, file.Size) : 0;
    }

    public void Prune(string? keep)
    {
        // A null keep deletes every file. Only top-level files are touched, and delete failures
        // from locks or permissions are ignored.
        if (!Directory.Exists(cacheRoot)) return;
        foreach (string path in Directory.GetFiles(cacheRoot))
            if (keep == null || !Path.GetFileName(path).StartsWith(keep, StringComparison.Ordinal))
                try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
