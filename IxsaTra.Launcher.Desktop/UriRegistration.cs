/*
 * Registers the ixsatra:// scheme for the current user (Software\Classes\ixsatra), pointing at the
 * running executable with "%1".
 */
using System;
using Microsoft.Win32;

namespace IxsaTra.Launcher.Desktop;

public static class UriRegistration
{
    private const string Key = @"Software\Classes\ixsatra";
    private static string Command => "\"" + (Environment.ProcessPath ?? throw new InvalidOperationException("Путь лаунчера неизвестен")) + "\" \"%1\"";
    public static void Register()
    {
        using var scheme = Registry.CurrentUser.CreateSubKey(Key);
        scheme.SetValue("", "URL:IxsaTra");
        scheme.SetValue("URL Protocol", "");
        using var command = scheme.CreateSubKey(@"shell\open\command");
        command.SetValue("", Command);
    }
    /// <summary>
    /// Rewrites the registration only when it already points at this launcher.
    /// </summary>
    public static void RefreshOwnedRegistration()
    {
        using var command = Registry.CurrentUser.OpenSubKey(Key + @"\shell\open\command");
        if (string.Equals(command?.GetValue("") as string, Command, StringComparison.OrdinalIgnoreCase)) Register();
    }
    public static void Unregister() => Registry.CurrentUser.DeleteSubKeyTree(Key, false);
}
