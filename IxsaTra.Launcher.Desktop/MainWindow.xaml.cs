/*
 * Main launcher window. It loads settings, fetches and verifies the signed catalog, picks a
 * release for the selected server, and installs, verifies or launches the game. It also handles
 * links forwarded over the instance channel, the launcher's own update, and admin tools. Every
 * long task goes through Run: the busy flag allows one task at a time, and pendingServer queues a
 * link that Run drains once the task ends. RefreshCatalog and SelectRelease fill catalog,
 * available and signed, which LaunchAvailable, ShowVersions and PrimaryAction then read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;

namespace IxsaTra.Launcher.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Stored as settings.json in the settings folder. LinksConfigured makes startup register link
    /// handling once and afterwards only refresh the existing registration.
    /// </summary>
    private record Settings(string Folder, string Source, bool LinksConfigured = false);
    private readonly Trust trust;
    private readonly Downloads downloads;
    /// <summary>
    /// When null, the launcher download button is hidden and the launcher update check is skipped.
    /// The constructor dereferences it in non-test builds, so those builds must supply it.
    /// </summary>
    private readonly Distribution? distribution;
    /// <summary>
    /// Cancelled when the window closes, which ends the Listen loop.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Token source of the running Run call, or null when idle. CancelClick and ExitLauncher cancel
    /// it.
    /// </summary>
    private CancellationTokenSource? operation;
    private readonly string settingsRoot;
    private readonly string settingsPath;
    private Catalog? catalog;
    private Release? available;
    /// <summary>
    /// Raw bytes of the verified release document. Install receives these bytes, not the parsed
    /// Release.
    /// </summary>
    private byte[]? signed;
    /// <summary>
    /// Server id from a link that is still waiting. RefreshCatalog takes it and clears it, and Run
    /// keeps refreshing while it is set.
    /// </summary>
    private string? pendingServer;
    /// <summary>
    /// Set by Run and around the server update dialog. Most handlers return early while it is true,
    /// so tasks never overlap.
    /// </summary>
    private bool busy;
    private bool adminUnlocked;
    private bool linksConfigured;
    private readonly DispatcherTimer statusTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private readonly LauncherTray tray;
    /// <summary>
    /// Set when exit is requested during a task, or after the launcher file has been replaced.
    /// Run's finally block, or AdminServerUpdateClick once the dialog closes, then calls ExitLauncher.
    /// </summary>
    private bool exitWhenIdle;
    private readonly bool test;
    private readonly LauncherUpdates launcherUpdates;
    /// <summary>
    /// Falls back to 1.0.0 when the assembly has no version.
    /// </summary>
    private readonly Version launcherVersion = typeof(MainWindow).Assembly.GetName().Version ?? new(1, 0, 0);
    private LauncherRelease? launcherRelease;
    public MainWindow(Trust trust, InstanceChannel channel, string? link, bool test, Distribution? distribution = null, string? settingsDirectory = null)
    { InitializeComponent(); this.trust = trust; this.distribution = distribution; downloads = new(trust); launcherUpdates = new(trust, downloads); this.test = test;
        LauncherUpdate.Visibility = distribution == null ? Visibility.Collapsed : Visibility.Visible;
        // Settings and logs live under LocalApplicationData in DalviDex, or DalviDexTest for test
        // builds, unless a directory is passed in.
        settingsRoot = settingsDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalviDex" + (test ? "Test" : ""));
        Directory.CreateDirectory(settingsRoot); Directory.CreateDirectory(Path.Combine(settingsRoot, "logs"));
        settingsPath = Path.Combine(settingsRoot, "settings.json");
        // With no settings file, the game folder defaults to IxsaTraGame (IxsaTraGameTest in
        // test builds) under LocalApplicationData, and the source is empty.
        var settings = File.Exists(settingsPath) ? Json.Read<Settings>(File.ReadAllBytes(settingsPath)) : new Settings(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), test ? "IxsaTraGameTest" : "IxsaTraGame"), "");
        Folder.Text = settings.Folder; Source.Text = settings.Source; linksConfigured = settings.LinksConfigured;
        // Non-test builds always use the distribution catalog URL, overriding any saved source,
        // and hide the field.
        if (!test) { Source.Text = distribution!.CatalogUrl; Source.IsReadOnly = true; SourceSettings.Visibility = Visibility.Collapsed;
            Notes.Text = "Подключение к официальному источнику обновлений IxsaTra…"; Status.Text = "Выберите папку установки игры."; }
        BuildInfo.Text = test ? "LOCAL TEST BUILD · доверяет только отдельному тестовому ключу · loopback HTTP разрешён" : $"Лаунчер {LauncherUpdates.Normalize(launcherVersion)} · Вход не требуется для установки и одиночной игры";
        // The parsed link is only stored here. The first Run after Loaded either consumes it in
        // RefreshCatalog or drains it in its loop.
        if (link != null) pendingServer = Links.Parse(link);
        // Refreshes the server list display and info every 5 seconds, but not while a task runs or
        // the drop-down is open.
        statusTimer.Tick += (_, _) => { if (!busy && !Servers.IsDropDownOpen) { Servers.Items.Refresh(); UpdateServerInfo(); } };
        statusTimer.Start();
        Loaded += async (_, _) => {
            // Registration errors are only logged, so startup continues.
            if (!test) { try { if (!linksConfigured) { UriRegistration.Register(); linksConfigured = true; Save(); } else UriRegistration.RefreshOwnedRegistration(); } catch (Exception e) { Log(e); } }
            // Listen is started without awaiting it and runs until lifetime is cancelled. Recover
            // runs on the thread pool before the first catalog fetch. With an empty source, only
            // the local versions are shown.
            _ = Listen(channel); await Run(async ct => { await Task.Run(Installer().Recover, ct); if (Source.Text.Length > 0) await Refresh(ct); else ShowVersions(); }); };
        // SessionEnding sets the same tray.Exiting flag that ExitLauncher sets before Close.
        tray = new(this, ExitLauncher); Application.Current.SessionEnding += SessionEnding;
        // Cancelling lifetime ends Listen before downloads is disposed.
        Closed += (_, _) => { Application.Current.SessionEnding -= SessionEnding; tray.Dispose(); statusTimer.Stop(); lifetime.Cancel(); downloads.Dispose(); lifetime.Dispose(); };
    }
    /// <summary>
    /// Creates a new Installation on each call from the current folder text, so a folder change
    /// applies at once.
    /// </summary>
    private Installation Installer() => new(Folder.Text, trust, downloads);
    /// <summary>
    /// Callbacks run on the dispatcher. "activate" only restores the window; any other text is
    /// parsed as a server link. When idle, the link starts a refresh. Otherwise it overwrites any
    /// earlier pending link and Run handles it when the current task ends.
    /// </summary>
    private async Task Listen(InstanceChannel channel)
    { try { await channel.Listen(link => Dispatcher.Invoke(() => { tray.Restore(); if (link == InstanceChannel.ActivateMessage) return; pendingServer = Links.Parse(link); if (!busy) _ = Run(Refresh);
            else Status.Text = "Запрос подключения принят. Подключение начнётся после текущей операции."; }), lifetime.Token); }
        catch (OperationCanceledException) { } catch (Exception e) { Log(e); } }
    /// <summary>
    /// A call made while busy is dropped, not queued. After the action, each link that arrived
    /// meanwhile gets its own Refresh. Cancellation and errors end up in Status, and errors also
    /// show Retry. The finally block restores the controls and performs a deferred exit.
    /// </summary>
    private async Task Run(Func<CancellationToken, Task> action)
    { if (busy) return; busy = true; Primary.IsEnabled = false; CheckUpdates.IsEnabled = false; Cancel.IsEnabled = true; Cancel.Visibility = Visibility.Visible; Retry.Visibility = Visibility.Collapsed; Servers.IsEnabled = false; Source.IsEnabled = false; AdminButton.IsEnabled = false; operation = new(); try { await action(operation.Token); while (pendingServer != null) { operation.Token.ThrowIfCancellationRequested(); await Refresh(operation.Token); } }
        catch (OperationCanceledException) { Status.Text = "Операция отменена. Проверенные части загрузки сохранены для повтора."; } catch (Exception e) { Status.Text = "Ошибка: " + e.Message; Log(e); Retry.Visibility = Visibility.Visible; }
        finally { busy = false; operation.Dispose(); operation = null; Primary.IsEnabled = true; CheckUpdates.IsEnabled = true; Cancel.IsEnabled = false; Cancel.Visibility = Visibility.Collapsed; Servers.IsEnabled = true; Source.IsEnabled = true; AdminButton.IsEnabled = true; Progress.IsIndeterminate = false; if (exitWhenIdle) ExitLauncher(); } }
    internal void ExitLauncher()
    {
        // A running server update or rollback always blocks exit. The dialog is brought forward
        // instead.
        var update = OwnedWindows.OfType<ServerUpdateWindow>().FirstOrDefault(w => w.IsRunning);
        if (update != null) { tray.Restore(); update.Show(); update.Activate(); Status.Text = "Дождитесь завершения обновления сервера или отката перед выходом."; return; }
        // Clearing pendingServer stops Run's loop from starting another refresh once the cancelled
        // task returns.
        if (busy) { exitWhenIdle = true; pendingServer = null; operation?.Cancel(); Status.Text = "Завершение операции перед выходом…"; return; }
        tray.Exiting = true; Close();
    }
    private void SessionEnding(object? sender, SessionEndingCancelEventArgs e) => tray.Exiting = true;
    /// <summary>
    /// Writes only the UTC timestamp and exception type name to a daily file, then deletes logs
    /// last written more than 14 days ago. IO and access errors are swallowed.
    /// </summary>
    private void Log(Exception e)
    { try { var path = Path.Combine(settingsRoot, "logs", $"{DateTime.UtcNow:yyyy-MM-dd}.log"); File.AppendAllText(path, $"{DateTime.UtcNow:O} {e.GetType().Name}\n");
        foreach (var file in Directory.GetFiles(Path.Combine(settingsRoot, "logs"), "*.log")) if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-14)) File.Delete(file); }
      catch (IOException) { } catch (UnauthorizedAccessException) { } }
    /// <summary>
    /// The source is saved trimmed, matching how it is used for fetching.
    /// </summary>
    private void Save() => Paths.Atomic(settingsPath, Json.Bytes(new Settings(Folder.Text, Source.Text.Trim(), linksConfigured)));
    /// <summary>
    /// Toggles admin mode. Test builds unlock without login. Other builds need the account and
    /// website URLs plus a successful login dialog; the AccountAdmin is disposed when the dialog
    /// closes.
    /// </summary>
    private void AdminClick(object sender, RoutedEventArgs e)
    { if (busy) return; if (adminUnlocked) { adminUnlocked = false; AdminPanel.Visibility = Visibility.Collapsed; AdminButton.Content = "Администратор"; return; }
        if (!test)
        { if (distribution?.AccountApiUrl == null || distribution.WebsiteUrl == null) { Status.Text = "В этой сборке не настроен вход администратора через аккаунт."; return; }
            using var admin = new AccountAdmin(trust, distribution.AccountApiUrl, distribution.WebsiteUrl);
            if (new AccountLoginWindow(admin) { Owner = this }.ShowDialog() != true) return; }
        adminUnlocked = true; AdminPanel.Visibility = Visibility.Visible; AdminButton.Content = "Выйти из режима администратора"; }
    private async void AdminRefreshClick(object sender, RoutedEventArgs e) { if (adminUnlocked) await Run(Refresh); }
    /// <summary>
    /// Sets busy by hand for the modal dialog, so links that arrive meanwhile are only queued. They
    /// are handled afterwards by the Run call below, unless exit was requested meanwhile.
    /// </summary>
    private async void AdminServerUpdateClick(object sender, RoutedEventArgs e)
    { if (!adminUnlocked || busy) return; busy = true; try { new ServerUpdateWindow(settingsRoot) { Owner = this }.ShowDialog(); }
        catch (Exception ex) { Status.Text = "Ошибка: " + ex.Message; Log(ex); } finally { busy = false; }
        if (exitWhenIdle) ExitLauncher(); else if (pendingServer != null) await Run(Refresh); }
    /// <summary>
    /// installedAvailable is the installed copy of the available release, or the current install
    /// when no catalog is loaded. Example: the available release is missing locally but another
    /// version is installed, so the label is "Обновить". With nothing installed it is "Установить",
    /// and with the release present it is "Играть".
    /// </summary>
    private void ShowVersions()
    { var installed = Installer().Current(); var installedAvailable = available == null ? installed : Installer().Installed(available.ReleaseId);
      Versions.Text = "Установленная: " + (installedAvailable?.Version ?? "—") + "   /   Доступная: " + (available?.Version ?? "—");
      Primary.Content = available == null ? (installed == null ? "Проверить обновления" : "Играть") : (installedAvailable == null ? (installed != null ? "Обновить" : "Установить") : "Играть"); }
    private async Task Refresh(CancellationToken ct) => await RefreshCatalog(ct);
    /// <summary>
    /// Clears the previous catalog state first, so a failure leaves nothing stale to launch. The
    /// first list entry is a plain string for the main menu. A linked server must be in the
    /// verified catalog, otherwise this throws; selectedServerId restores the earlier choice.
    /// Setting the selection while busy does not trigger ServerChanged, which is why SelectRelease
    /// is called directly. Returns whether a link was handled.
    /// </summary>
    private async Task<bool> RefreshCatalog(CancellationToken ct, string? selectedServerId = null)
    {
        available = null; signed = null; catalog = null; Primary.Content = "Проверить обновления"; Status.Text = "Получение подписанного каталога…"; Progress.IsIndeterminate = true; Save();

        // Проверка новой версии лаунчера не должна зависеть от загрузки и валидации игрового каталога.
        await CheckLauncherUpdate(ct);

        var fetched = await downloads.Document(Source.Text.Trim(), ct);
        var verified = trust.Verify<Catalog>(fetched); trust.Validate(verified); catalog = verified;
        Servers.Items.Clear(); Servers.Items.Add("Актуальная сборка / главное меню");
        foreach (var server in catalog.Servers) Servers.Items.Add(server);
        var joinFromLink = pendingServer != null;
        if (pendingServer != null) { var requestedId = pendingServer; pendingServer = null;
            Server target = catalog.Servers.FirstOrDefault(s => s.Id == requestedId) ?? throw new InvalidDataException("Сервер из ссылки отсутствует в доверенном каталоге");
            Servers.SelectedItem = target; }
        else if (selectedServerId != null) Servers.SelectedItem = catalog.Servers.FirstOrDefault(s => s.Id == selectedServerId) ?? throw new InvalidDataException("Выбранный сервер отсутствует в доверенном каталоге");
        else Servers.SelectedIndex = 0;
        await SelectRelease(ct);
        // Launches for the link only if no newer link arrived while the release was being fetched.
        if (joinFromLink && pendingServer == null) await LaunchAvailable(ct, joinFromLink: true);
        return joinFromLink; }
    private async Task SelectRelease(CancellationToken ct)
    {
        // The main menu string entry gives a null server, so the catalog's Latest release is used.
        available = null; signed = null; if (catalog == null) return;
        var server = Servers.SelectedItem as Server;
        var id = server?.ReleaseId ?? catalog.Latest;
        signed = await downloads.Document(catalog.Releases[id], ct);
        var verified = trust.Verify<Release>(signed); trust.Validate(verified, "windows-x64");
        // The signed document must name the requested id, be on the stable channel, and fit the
        // selected server.
        if (verified.ReleaseId != id || verified.Channel != "stable" || (server != null && !Installation.Compatible(verified, server))) throw new InvalidDataException("Сборка не совместима с выбранным сервером / каналом");
        available = verified;
        Notes.Text = verified.Notes; UpdateServerInfo(); Status.Text = "Каталог и подпись проверены. Нажмите основную кнопку для продолжения."; Progress.IsIndeterminate = false; ShowVersions();
    }
    private async void PrimaryClick(object sender, RoutedEventArgs e) => await Run(PrimaryAction);
    /// <summary>
    /// If the release is available but not installed, it is installed (without launching).
    /// Otherwise the catalog is re-fetched with the same server kept. If that handled a link or
    /// another link is waiting, Run's loop takes over. Then the game launches if the release is
    /// installed, or the user is told an update exists.
    /// </summary>
    private async Task PrimaryAction(CancellationToken ct)
    {
        var install = Installer();
        if (available != null && install.Installed(available.ReleaseId) == null) { await LaunchAvailable(ct); return; }
        if (await RefreshCatalog(ct, (Servers.SelectedItem as Server)?.Id) || pendingServer != null) return;
        ct.ThrowIfCancellationRequested();
        if (available != null && install.Installed(available.ReleaseId) != null) await LaunchAvailable(ct);
        else if (install.Current() != null) Status.Text = "Доступно обновление. Нажмите «Обновить», чтобы установить его.";
    }
    /// <summary>
    /// Without a verified release, offers to start the current install with no server, or refreshes
    /// if nothing is installed. An install that fails verification is (re)installed. A normal click
    /// stops after installing so the user presses Play, while a link join goes on to launch.
    /// </summary>
    private async Task LaunchAvailable(CancellationToken ct, bool joinFromLink = false)
    {
        var install = Installer();
        if (available == null)
        {
            var installed = install.Current();
            if (installed == null) { await Refresh(ct); return; }
            if (MessageBox.Show("Запустить установленную игру без подключения к серверу?", "Одиночная игра", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            { await install.Launch(installed, null, ct, false, false); Status.Text = "Игра запущена."; }
            return;
        }
        var verified = available;
        // Only a server connection is refused on an expired catalog. Launching to the main menu is
        // still allowed.
        if (Servers.SelectedItem is Server && catalog?.ExpiresAt is { } catalogExpiry && catalogExpiry < DateTimeOffset.UtcNow)
            throw new IOException("Каталог серверов устарел. Проверьте обновления перед подключением.");
        if (!await install.Verify(verified, ct))
        {
            // Example: 52,428,800 of 104,857,600 bytes gives 50%, shown as 50.0 / 100.0 MiB. A
            // total of 0 shows 0 instead of dividing.
            Status.Text = "Подготовка установки…"; Progress.Value = 0; var reporter = new System.Progress<TransferProgress>(p => { Progress.IsIndeterminate = false; Progress.Value = p.Total == 0 ? 0 : 100d * p.Downloaded / p.Total; Transfer.Text = $"{p.Phase} · {p.Downloaded / 1_048_576.0:F1} / {p.Total / 1_048_576.0:F1} MiB · {p.BytesPerSecond / 1_048_576.0:F1} MiB/с"; });
            // The reporter was created on the UI thread, so progress updates come back there while
            // Install runs on the thread pool.
            await Task.Run(() => install.Install(signed!, reporter, ct), ct); ShowVersions();
            Status.Text = "Установка проверена и готова. Нажмите «Играть»."; if (!joinFromLink) return;
        }
        // A newer link arrived during the install, so this launch is dropped and Run's loop
        // handles that link.
        if (joinFromLink && pendingServer != null) return;
        if (joinFromLink && (catalog == null || catalog.ExpiresAt < DateTimeOffset.UtcNow))
            throw new IOException("Каталог серверов устарел. Повторите подключение с сайта.");
        await install.Launch(verified, Servers.SelectedItem as Server, ct, smoke: false, joinFromLink: joinFromLink);
        Status.Text = joinFromLink ? "Игра запущена. Подключение к серверу с сайта…" : "Игра запущена. Настройки, язык и подключение к серверу доступны в главном меню.";
    }
    private async void RefreshClick(object sender, RoutedEventArgs e) => await Run(Refresh);
    private async void VerifyClick(object sender, RoutedEventArgs e)
    { await Run(async ct => { var install = Installer(); var release = available ?? install.Current() ?? throw new IOException("Игра ещё не установлена"); Progress.IsIndeterminate = true; Status.Text = await install.Verify(release, ct) ? "Все файлы проверены по SHA-256." : "Есть повреждённые или отсутствующие файлы. Нажмите основную кнопку для восстановления."; }); }
    private void CancelClick(object sender, RoutedEventArgs e) => operation?.Cancel();
    /// <summary>
    /// The new folder is saved before Recover runs on it. The loaded catalog is kept, and
    /// ShowVersions re-reads the new folder's state.
    /// </summary>
    private void BrowseClick(object sender, RoutedEventArgs e)
    { if (busy) return; var dialog = new OpenFolderDialog { Title = "Пустая папка для IxsaTra" }; if (dialog.ShowDialog() == true) { Folder.Text = dialog.FolderName; Save(); _ = Run(async ct => { await Task.Run(Installer().Recover, ct); ShowVersions(); }); } }
    /// <summary>
    /// Only admins re-pick the release on a selection change. Busy is true during programmatic
    /// changes in RefreshCatalog, so those are ignored here.
    /// </summary>
    private async void ServerChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { if (adminUnlocked && !busy && catalog != null) await Run(SelectRelease); }
    private void OpenGameClick(object sender, RoutedEventArgs e) { if (Directory.Exists(Folder.Text)) OpenFolder(Folder.Text); }
    private void OpenLogsClick(object sender, RoutedEventArgs e) { if (adminUnlocked) OpenFolder(Path.Combine(settingsRoot, "logs")); }
    private void RegisterLinksClick(object sender, RoutedEventArgs e)
    { if (!adminUnlocked || busy) return; try { UriRegistration.Register(); Status.Text = "Ссылки ixsatra:// связаны с этим лаунчером. Сохраните EXE в постоянной папке."; } catch (Exception ex) { Status.Text = ex.Message; Log(ex); } }
    private void UnregisterLinksClick(object sender, RoutedEventArgs e)
    { if (!adminUnlocked || busy) return; try { UriRegistration.Unregister(); Status.Text = "Обработчик ссылок ixsatra:// удалён для текущего пользователя."; } catch (Exception ex) { Status.Text = ex.Message; Log(ex); } }
    private void LauncherUpdateClick(object sender, RoutedEventArgs e)
    {
        if (!adminUnlocked || distribution == null) return;
        // The URL goes through trust.Url before it is handed to the shell.
        trust.Url(distribution.LauncherDownloadUrl);
        Process.Start(new ProcessStartInfo(distribution.LauncherDownloadUrl) { UseShellExecute = true });
    }
    /// <summary>
    /// Failures other than cancellation are logged and ignored, leaving the panel as it was so the
    /// catalog fetch still runs. Cancellation still propagates.
    /// </summary>
    private async Task CheckLauncherUpdate(CancellationToken ct)
    {
        if (distribution == null) return;
        try { launcherRelease = await launcherUpdates.Check(LauncherUpdates.ManifestUrl(distribution), launcherVersion, ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { Log(ex); return; }
        LauncherUpdatePanel.Visibility = launcherRelease == null ? Visibility.Collapsed : Visibility.Visible;
        if (launcherRelease != null) LauncherUpdateText.Text = $"Доступен новый лаунчер {launcherRelease.Version} (у вас {LauncherUpdates.Normalize(launcherVersion)}). " + launcherRelease.Notes;
    }
    /// <summary>
    /// Downloads on the thread pool and swaps the executable file. It then starts the new file with
    /// the current process id in --after-update and sets exitWhenIdle, so Run's finally closes this
    /// window. Missing rights to replace the file become an IOException with a user-facing message.
    /// </summary>
    private async void LauncherUpdateApplyClick(object sender, RoutedEventArgs e)
    { await Run(async ct =>
      {
          var release = launcherRelease; var executable = Environment.ProcessPath;
          if (release == null || executable == null) return;
          Status.Text = "Загрузка нового лаунчера…"; Progress.Value = 0;
          var reporter = new System.Progress<TransferProgress>(p => { Progress.IsIndeterminate = false; Progress.Value = p.Total == 0 ? 0 : 100d * p.Downloaded / p.Total; Transfer.Text = $"{p.Phase} · {p.Downloaded / 1_048_576.0:F1} / {p.Total / 1_048_576.0:F1} MiB · {p.BytesPerSecond / 1_048_576.0:F1} MiB/с"; });
          var replacement = await Task.Run(() => launcherUpdates.Download(release, executable, reporter, ct), ct);
          ct.ThrowIfCancellationRequested();
          try { LauncherUpdates.Replace(executable, replacement); }
          catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw new IOException("Нет прав на замену файла лаунчера. Переместите лаунчер в папку пользователя или скачайте новую версию вручную.", ex); }
          Process.Start(new ProcessStartInfo(executable) { UseShellExecute = false, ArgumentList = { LauncherUpdates.AfterUpdateArgument + Environment.ProcessId } });
          Status.Text = "Лаунчер обновлён, перезапуск…"; exitWhenIdle = true;
      }); }
    /// <summary>
    /// Opens the folder through explorer.exe with the full path as its argument, without shell
    /// execute.
    /// </summary>
    private static void OpenFolder(string path) => Process.Start(new ProcessStartInfo("explorer.exe") { UseShellExecute = false, ArgumentList = { Path.GetFullPath(path) } });
    private void UpdateServerInfo()
    {
        // The main menu string entry casts to null and gets the main menu text.
        var server = Servers.SelectedItem as Server;
        ServerInfo.Text = server == null
            ? "Игра откроется в главном меню: одиночная игра, серверы, настройки и язык."
            : $"{server.Host}:{server.Port} · {server}\nСборка {server.ReleaseId}. Подключение — через меню игры.";
    }
}
