/*
 * Checks, downloads and swaps the launcher executable. Check returns the signed manifest only when
 * its three-part version is higher than the running version. Download fills executable.update,
 * which must pass Matches afterwards. Replace renames the running file to .old and moves the
 * update in. CleanUp later retries deleting the .old file.
 */
using System.IO;

namespace IxsaTra.Launcher;

public sealed class LauncherUpdates
{
    public const string FileName = "IxsaTraLauncher.exe";
    public const string ManifestName = "launcher.json";
    public const string AfterUpdateArgument = "--after-update=";
    private Trust trust; private Downloads downloads;
    public LauncherUpdates(Trust trust, Downloads downloads) { this.trust = trust; this.downloads = downloads; }
    public static string ManifestUrl(Distribution distribution) => new Uri(new Uri(distribution.LauncherDownloadUrl), ManifestName).AbsoluteUri;
    public static Version? ParseVersion(string value)
    {
        if (!System.Text.RegularExpressions.Regex.IsMatch(value, @"^\d{1,5}\.\d{1,5}\.\d{1,5}$")) return null;
        return Normalize(Version.Parse(value));
    }
    /// <summary>
    /// Version reports missing parts as -1, which become 0, so 1.2 compares equal to 1.2.0; the
    /// revision is dropped.
    /// </summary>
    public static Version Normalize(Version v) => new(v.Major, Math.Max(v.Minor, 0), Math.Max(v.Build, 0));
    public async Task<LauncherRelease?> Check(string manifestUrl, Version current, CancellationToken ct)
    {
        var signed = await downloads.Document(manifestUrl, ct);
        var release = trust.Verify<LauncherRelease>(signed); trust.Validate(release);
        // An equal or lower version returns null.
        return ParseVersion(release.Version)! > Normalize(current) ? release : null;
    }
    public async Task<string> Download(LauncherRelease release, string executable, IProgress<TransferProgress>? progress, CancellationToken ct)
    {
        trust.Validate(release);
        var target = executable + ".update";
        if (!await Downloads.Matches(target, release.File, ct)) await downloads.Fetch(release.File, target, (count, speed) => progress?.Report(new TransferProgress(count, release.File.Size, speed, "Загрузка лаунчера")), ct);
        if (!await Downloads.Matches(target, release.File, ct)) throw new IOException("Проверка нового лаунчера не пройдена");
        return target;
    }
    public static void Replace(string executable, string downloaded)
    {
        Paths.NoLinks(executable); Paths.NoLinks(downloaded);
        var previous = Previous(executable);
        if (File.Exists(previous)) File.Delete(previous);
        File.Move(executable, previous);
        // If moving the new file in fails, the old executable is moved back before rethrowing.
        try { File.Move(downloaded, executable); }
        catch { File.Move(previous, executable); throw; }
    }
    public static void CleanUp(string executable)
    {
        var previous = Previous(executable);
        // Up to 20 attempts 250 ms apart, about five seconds, tolerating only IOException and
        // UnauthorizedAccessException.
        for (var i = 0; i < 20 && File.Exists(previous); i++)
        {
            try { File.Delete(previous); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Thread.Sleep(250); }
        }
    }
    private static string Previous(string executable) => executable + ".old";
}
