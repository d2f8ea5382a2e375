/*
 * The program's start. Reads the command line (an ixsatra:// link, or --after-update=PID left by a
 * launcher self-update), hands the link to an already running launcher, creates Trust for this
 * build, reads distribution.json beside the executable and opens MainWindow.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;

namespace IxsaTra.Launcher.Desktop;

public sealed class App : Application
{
#if TEST_BUILD
    private const bool Test = true;
#else
    private const bool Test = false;
#endif
    [STAThread]
    public static int Main(string[] args) => new App { ShutdownMode = ShutdownMode.OnMainWindowClose }.Run(args);

    private int Run(string[] args)
    {
        InstanceChannel? channel = null;
        try
        {
            string? link = null;
            foreach (var argument in args)
            {
                if (argument.StartsWith(LauncherUpdates.AfterUpdateArgument, StringComparison.Ordinal)) AfterUpdate(argument[LauncherUpdates.AfterUpdateArgument.Length..]);
                else { Links.Parse(argument); link = argument; }
            }
            channel = new InstanceChannel();
            if (!channel.Primary)
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                channel.Send(link ?? InstanceChannel.ActivateMessage, timeout.Token).GetAwaiter().GetResult();
                channel.Dispose(); return 0;
            }
            var trust = new Trust(Test);
            var path = Path.Combine(AppContext.BaseDirectory, "distribution.json");
            Distribution? distribution = null;
            if (File.Exists(path)) { distribution = Json.Read<Distribution>(File.ReadAllBytes(path)); distribution.Validate(trust); }
            else if (!Test) throw new FileNotFoundException("Рядом с лаунчером нет distribution.json");
            var window = new MainWindow(trust, channel, link, Test, distribution);
            MainWindow = window; window.Show();
            Exit += (_, _) => channel.Dispose();
            return Run();
        }
        catch (Exception e)
        {
            channel?.Dispose();
            MessageBox.Show("Не удалось запустить лаунчер: " + e.Message, "IxsaTra", MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }
    }

    /// <summary>
    /// Waits for the previous launcher process to end, then deletes the executable it left behind.
    /// </summary>
    private static void AfterUpdate(string pid)
    {
        try { using var previous = Process.GetProcessById(int.Parse(pid)); previous.WaitForExit(); }
        catch (ArgumentException) { }
        if (Environment.ProcessPath is { } executable) LauncherUpdates.CleanUp(executable);
    }
}
