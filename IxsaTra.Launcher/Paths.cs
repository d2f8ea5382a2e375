/*
 * Path rules for everything the launcher writes: Under keeps a relative path inside its root, NoLinks
 * refuses symbolic links and reparse points, Atomic replaces a file through a temporary neighbour.
 */
namespace IxsaTra.Launcher;

public static class Paths
{
    public static string Under(string root, string relative)
    {
        if (Path.IsPathRooted(relative) || relative.Split('/', '\\').Contains("..")) throw new InvalidDataException("Путь выходит за пределы папки: " + relative);
        var full = Path.GetFullPath(Path.Combine(root, relative));
        var baseDirectory = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Путь выходит за пределы папки: " + relative);
        return full;
    }
    /// <summary>
    /// Checks the path and every existing parent; parts that do not exist yet are accepted.
    /// </summary>
    public static void NoLinks(string path)
    {
        for (var current = Path.GetFullPath(path); current != null; current = Path.GetDirectoryName(current))
        {
            FileSystemInfo info = Directory.Exists(current) ? new DirectoryInfo(current) : new FileInfo(current);
            if (info.Exists && (info.LinkTarget != null || info.Attributes.HasFlag(FileAttributes.ReparsePoint))) throw new IOException("Символические ссылки не допускаются: " + current);
        }
    }
    public static void Atomic(string path, byte[] bytes)
    {
        NoLinks(path);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, bytes);
        File.Move(temporary, path, true);
    }
}
