/*
 * Records for release manifests, Android package details, servers and the catalog, mapped by
 * System.Text.Json; a catalog maps release names to strings and lists servers whose status text
 * depends on how recent their observation time is.
 */
using System.Text.Json.Serialization;

namespace IxsaTra.Launcher;

public record Release(
    int Schema,
    string Product,
    string Platform,
    string ReleaseId,
    string Version,
    string Channel,
    int ProtocolMin,
    int ProtocolMax,
    string MinLauncher,
    string EntryPoint,
    string Notes,
    ReleaseFile[] Files)
{
    /// <summary>
    /// When serializing, a null Android is omitted instead of written as null.
    /// </summary>
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    public AndroidPackage? Android { get; init; }
}
public record AndroidPackage(
    string PackageName, long VersionCode, string CertificateSha256);

public record Server(
    string Id, string Name, string Host, int Port, int Protocol,
    string ReleaseId, string Status, DateTimeOffset ObservedAt)
{
    /// <summary>
    /// Shows Status only while Fresh; otherwise a fixed unknown-or-stale text replaces it.
    /// </summary>
    public override string ToString()=>$"{Name} · протокол {Protocol} · "+(Fresh?Status:"статус неизвестен / устарел");
    /// <summary>
    /// True only when observed under 30 seconds ago and at most 5 seconds ahead of now; for
    /// example, 40 seconds old gives false.
    /// </summary>
    public bool Fresh=>DateTimeOffset.UtcNow-ObservedAt<TimeSpan.FromSeconds(30) && ObservedAt<=DateTimeOffset.UtcNow.AddSeconds(5);
}
public record Catalog(
    int Schema, string Product, DateTimeOffset ExpiresAt,
    string Latest, Dictionary<string,string> Releases, Server[] Servers);
/// <summary>
/// A signed document: base64 of the JSON payload and base64 of its ECDSA P-256 / SHA-256 signature.
/// </summary>
public record Envelope(string Payload, string Signature);
public record TransferProgress(long Downloaded, long Total, double BytesPerSecond, string Phase);
public record LauncherRelease(string Version, string Notes, ReleaseFile File);
/// <summary>
/// The contents of current.json: the active release and the hash of its signed manifest.
/// </summary>
public record InstallState(string ReleaseId, string ManifestHash);
