using System.IO;
using System.Text.RegularExpressions;

namespace IxsaTra.Launcher;

public static class Links
{
    public static string Parse(string text)
    {
        var match = Regex.Match(text, @"\A(?i:ixsatra://join)/?\?server=([a-zA-Z0-9][a-zA-Z0-9._-]{0,79})\z");
        if (!match.Success) throw new InvalidDataException("Ссылка должна иметь вид ixsatra://join?server=nsk-1");
        return match.Groups[1].Value;
    }
}
