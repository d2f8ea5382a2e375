/*
 * Decides what the launcher accepts: https addresses (a test trust also loopback http), documents
 * signed with the trusted key, and releases, catalogs and launcher manifests that fit the schema.
 * A release trust trusts only the release key; a test trust only the separate test key.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace IxsaTra.Launcher;

/// <summary>
/// The flag picks the public key used by Verify and whether Url accepts loopback http.
/// </summary>
public sealed class Trust(bool test)
{
    public const string Product = "IxsaTra";
    private const string ReleaseKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEHw5qbl96yREnYpoPclPtv/UXynKJ2Kb3dZ+w4NCjpJnfAHJDaErNNb4ccuf5he18pexZbdeC4TQDFTJx/DhyLQ==";
    private const string TestKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEgHZ3zJFu72ry78+LF6oRH2ZzEL0n0Y+AdiZELHvu38vFzmUmWE7YHZ1oe2ZFYsQi4icGHVn1VnLP230Q6wdE2g==";
    private readonly bool test = test;

    public void Url(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !(uri.Scheme == Uri.UriSchemeHttps || test && uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
            throw new InvalidDataException("Недопустимый адрес: " + url);
    }

    public T Verify<T>(byte[] signed)
    {
        // The payload is checked as raw bytes and parsed as T only after the signature holds, so T
        // never comes from unsigned bytes.
        var envelope = Json.Read<Envelope>(signed);
        byte[] payload, signature;
        try { payload = Convert.FromBase64String(envelope.Payload); signature = Convert.FromBase64String(envelope.Signature); }
        catch (FormatException) { throw new InvalidDataException("Повреждён подписанный документ"); }
        using var key = ECDsa.Create();
        // Only one key is imported, so a document signed with the test key fails under a release
        // trust and the reverse.
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(test ? TestKey : ReleaseKey), out _);
        // An empty signature is refused before VerifyData is called.
        if (signature.Length == 0 || !key.VerifyData(payload, signature, HashAlgorithmName.SHA256)) throw new InvalidDataException("Подпись документа не прошла проверку");
        return Json.Read<T>(payload);
    }

    /// <summary>
    /// Expiry is not checked here: MainWindow refuses server connections on an expired catalog itself.
    /// </summary>
    public void Validate(Catalog catalog)
    {
        Require(catalog.Schema == 1 && catalog.Product == Product, "Неподдерживаемый каталог");
        // Latest must be one of the listed release IDs; the test swaps it to "missing" and expects
        // this to throw.
        Require(catalog.Releases.ContainsKey(catalog.Latest), "Каталог не содержит актуальную сборку");
        foreach (var (id, url) in catalog.Releases) { Require(Id(id), "Некорректный Release ID в каталоге"); Url(url); }
        foreach (var server in catalog.Servers)
            Require(Id(server.Id) && Id(server.ReleaseId) && server.Host.Length > 0 && server.Port is > 0 and <= 65535, "Некорректный сервер в каталоге");
    }

    public void Validate(Release release, string platform)
    {
        Require(release.Schema == 1 && release.Product == Product && release.Platform == platform, "Сборка не для этой платформы");
        Require(Id(release.ReleaseId) && release.ProtocolMin >= 0 && release.ProtocolMin <= release.ProtocolMax, "Некорректный manifest сборки");
        // Paths are compared without case, so "Data/a.txt" and "data/a.txt" in one manifest count
        // as a duplicate.
        Require(release.Files.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() == release.Files.Length, "Повторяющиеся файлы в manifest");
        foreach (var file in release.Files) Validate(file);
        // The entry point is matched with ordinal, case-sensitive equality against a listed file
        // path.
        Require(release.Files.Any(f => f.Path == release.EntryPoint), "Точка входа отсутствует среди файлов сборки");
        if (platform == "android")
            Require(release.Files.Length == 1 && release.Android is { PackageName.Length: > 0, VersionCode: > 0 } a && Sha256(a.CertificateSha256), "Некорректные данные Android-пакета");
    }

    public void Validate(LauncherRelease release)
    {
        Require(LauncherUpdates.ParseVersion(release.Version) != null, "Некорректная версия лаунчера");
        Validate(release.File);
    }

    /// <summary>
    /// Letters, digits, '.', '_' and '-', at most 128 characters, never "..".
    /// </summary>
    public static bool Id(string value) => Regex.IsMatch(value, @"\A[A-Za-z0-9._-]{1,128}\z") && !value.Contains("..");

    private void Validate(ReleaseFile file)
    {
        // Only forward slashes are allowed, and no segment may be empty, "." or "..": "a//b",
        // "./a" and "a/../b" are all refused.
        Require(file.Path.Length > 0 && !file.Path.Contains('\\') && !Path.IsPathRooted(file.Path) && file.Path.Split('/').All(part => part.Length > 0 && part != "." && part != ".."), "Небезопасный путь файла: " + file.Path);
        Require(Sha256(file.Sha256) && file.Size >= 0, "Некорректные размер или SHA-256 файла");
        Url(file.Url);
    }

    /// <summary>
    /// Exactly 64 lowercase hex digits; uppercase hex is refused.
    /// </summary>
    private static bool Sha256(string value) => Regex.IsMatch(value, @"\A[0-9a-f]{64}\z");

    /// <summary>
    /// Every failed rule throws InvalidDataException with the given message.
    /// </summary>
    private static void Require(bool condition, string message) { if (!condition) throw new InvalidDataException(message); }
}
