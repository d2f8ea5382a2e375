/*
 * Runs the server update or rollback command line kept in server-update.json under the settings
 * folder ({"update": "…", "rollback": "…"}), shows its output and blocks closing while it runs.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace IxsaTra.Launcher.Desktop;

public partial class ServerUpdateWindow : Window
{
    /// <summary>
    /// Read from server-update.json through Json.Read, where both constructor values are required,
    /// so a file without "update" or "rollback" is refused.
    /// </summary>
    private record Commands(string Update, string Rollback);
    private readonly string path;
    public bool IsRunning { get; private set; }
    public ServerUpdateWindow(string settingsRoot)
    {
        InitializeComponent();
        path = Path.Combine(settingsRoot, "server-update.json");
        Info.Text = "Команды обновления и отката берутся из " + path;
        // Closing is cancelled while a command runs; Execute's finally clears IsRunning, so the
        // window can close again once the command ends or fails.
        Closing += (object? _, CancelEventArgs e) => e.Cancel = IsRunning;
    }
    private async void UpdateClick(object sender, RoutedEventArgs e) => await Execute(c => c.Update);
    private async void RollbackClick(object sender, RoutedEventArgs e) => await Execute(c => c.Rollback);
    private async Task Execute(Func<Commands, string> pick)
    {
        // IsRunning is set on the UI thread before the first await, so a second click during a run
        // returns here.
        if (IsRunning) return;
        IsRunning = true; Update.IsEnabled = false; Rollback.IsEnabled = false; Output.Clear();
        try
        {
            if (!File.Exists(path)) throw new FileNotFoundException("Не найден файл команд " + path);
            // The command file is read again on every click, so edits to it apply without
            // reopening the window.
            var command = pick(Json.Read<Commands>(File.ReadAllBytes(path)));
            Output.AppendText("> " + command + "\n");
            var start = new ProcessStartInfo("cmd.exe") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            // The whole command line is one argument to cmd /c, so cmd parses it as it would a
            // typed command.
            start.ArgumentList.Add("/c"); start.ArgumentList.Add(command);
            using var process = Process.Start(start) ?? throw new IOException("Не удалось запустить команду");
            // Output events arrive on background threads, so Dispatcher.Invoke moves each line to
            // the UI thread; null Data marks the end of a stream and is skipped.
            process.OutputDataReceived += (_, d) => { if (d.Data != null) Dispatcher.Invoke(() => Output.AppendText(d.Data + "\n")); };
            process.ErrorDataReceived += (_, d) => { if (d.Data != null) Dispatcher.Invoke(() => Output.AppendText(d.Data + "\n")); };
            process.BeginOutputReadLine(); process.BeginErrorReadLine();
            await process.WaitForExitAsync();
            Output.AppendText(process.ExitCode == 0 ? "Готово.\n" : $"Команда завершилась с кодом {process.ExitCode}.\n");
        }
        catch (Exception ex) { Output.AppendText("Ошибка: " + ex.Message + "\n"); }
        finally { IsRunning = false; Update.IsEnabled = true; Rollback.IsEnabled = true; }
    }
}
