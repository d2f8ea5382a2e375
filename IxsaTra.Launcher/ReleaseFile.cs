/*
 * Holds one file entry of a release: relative path, size, expected Sha256 and source Url.
 */
namespace IxsaTra.Launcher;

public sealed record ReleaseFile(string Path, long Size, string Sha256, string Url);
