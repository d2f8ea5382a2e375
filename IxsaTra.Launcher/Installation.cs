/*
 * Manages a marker-guarded install folder with one directory per release under releases.
 * current.json names the active release, and transaction.json journals a pending switch. Install
 * verifies the signed manifest and fills a staging directory, copying files that already match
 * from the same or the current release and downloading the rest. It checks every staged file,
 * writes the journal and calls CompleteTransaction, which parks the old directory in recovery,
 * moves staging into releases and rewrites current.json. Install, Recover and Launch each hold an
 * exclusive operation.lock stream for their whole run.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace IxsaTra.Launcher;

public sealed class Installation
{
    /// <summary>
    /// Journal entry: Stage is a directory name under staging and Hash is Hash of the whole signed
    /// manifest; CompleteTransaction checks Id and Stage with Trust.Id before building paths from
    /// them.
    /// </summary>
    private record Transaction(string Id, string Stage, string Hash);
    private readonly Trust trust; private readonly Downloads downloads;
    /// <summary>
    /// Root is made absolute once, so SafeDelete's prefix test compares full paths; AvailableBytes
    /// defaults to the free space on Root's drive and can be replaced.
    /// </summary>
    public Installation(string root, Trust trust, Downloads downloads) { Root = Path.GetFullPath(root); this.trust = trust; this.downloads = downloads; AvailableBytes = () => new DriveInfo(Path.GetPathRoot(Root)!).AvailableFreeSpace; }
    public string Root { get; }
    public Func<long> AvailableBytes { get; set; }
    /// <summary>
    /// May stay null, since every call site uses ?.Invoke; it receives the stage names prepared,
    /// old-moved, directory-moved and activated.
    /// </summary>
    public Action<string>? Checkpoint { get; set; }
    private string InRoot(string relative) => Paths.Under(Root, relative);
    /// <summary>
    /// A folder without the marker is adopted only when empty; on every call the marker must hold
    /// exactly the expected text, so a foreign non-empty folder or a changed marker throws
    /// IOException.
    /// </summary>
    public void Initialize()
    {
        Paths.NoLinks(Root); Directory.CreateDirectory(Root);
        var marker = InRoot(".ixsatra-managed");
        if (!File.Exists(marker))
        {
            if (Directory.EnumerateFileSystemEntries(Root).Any()) throw new IOException("Выберите пустую папку установки.");
            Paths.Atomic(marker, "ixsatra/1"u8.ToArray());
        }
        if (File.ReadAllText(marker) != "ixsatra/1") throw new IOException("Неизвестный каталог установки");
    }
    /// <summary>
    /// FileShare.None makes a second opener fail with IOException rather than wait, so operations
    /// from this or another process never overlap; the lock is held until the caller disposes the
    /// stream.
    /// </summary>
    private FileStream Lock()
    {
        Initialize();
        return new FileStream(InRoot("operation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }
    /// <summary>
    /// Returns null without a pointer; otherwise the pointed manifest must hash to the stored
    /// ManifestHash, pass Verify and Validate, and carry the same ID, or InvalidDataException is
    /// thrown.
    /// </summary>
    public Release? Current()
    {
        var pointer = InRoot("current.json");
        if (!File.Exists(pointer)) return null;
        var state = Json.Read<InstallState>(File.ReadAllBytes(pointer));
        if (!Trust.Id(state.ReleaseId)) throw new InvalidDataException("Повреждён указатель установки");
        var manifestBytes = File.ReadAllBytes(InRoot("releases/" + state.ReleaseId + "/manifest.json"));
        if (Hash(manifestBytes) != state.ManifestHash) throw new InvalidDataException("Повреждён manifest установки");
        var r = trust.Verify<Release>(manifestBytes);
        trust.Validate(r, "windows-x64");
        if (r.ReleaseId != state.ReleaseId) throw new InvalidDataException("Release ID установки не совпал");
        return r;
    }
    /// <summary>
    /// Unlike Current, no stored hash is compared: any manifest in releases/id that verifies and
    /// names the same ID is returned, and a missing manifest gives null.
    /// </summary>
    public Release? Installed(string id)
    {
        if (!Trust.Id(id)) throw new InvalidDataException("Release ID");
        var manifest = InRoot("releases/" + id + "/manifest.json");
        if (!File.Exists(manifest)) return null;
        var release = trust.Verify<Release>(File.ReadAllBytes(manifest));
        trust.Validate(release, "windows-x64");
        if (release.ReleaseId != id) throw new InvalidDataException("Release ID");
        return release;
    }
    public string Files(Release r) => InRoot("releases/" + r.ReleaseId + "/files");
    /// <summary>
    /// For each installed release it looks for processes named like the entry point whose main
    /// module path equals that release's entry point, ignoring case.
    /// </summary>
    public bool GameRunning()
    {
        var releases = InRoot("releases");
        if (!Directory.Exists(releases)) return false;
        foreach (var directory in Directory.EnumerateDirectories(releases))
        {
            Paths.NoLinks(directory);
            var id = Path.GetFileName(directory);
            var release = Installed(id);
            if (release is null) continue;
            var expected = Paths.Under(Files(release), release.EntryPoint);
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(release.EntryPoint)))
            using (process)
            {
                // A process whose module path cannot be read (Win32Exception) counts as running,
                // so it blocks install and launch; one that has already exited
                // (InvalidOperationException) is skipped.
                try
                {
                    if (string.Equals(process.MainModule?.FileName, expected, StringComparison.OrdinalIgnoreCase)) return true;
                }
                catch (System.ComponentModel.Win32Exception) { return true; }
                catch (InvalidOperationException) { }
            }
        }
        return false;
    }
    /// <summary>
    /// Stops at the first file that fails Matches; an empty file list returns true.
    /// </summary>
    public async Task<bool> Verify(Release r, CancellationToken ct)
    {
        foreach (var f in r.Files) if (!await Downloads.Matches(Paths.Under(Files(r), f.Path), f, ct)) return false;
        return true;
    }
    /// <summary>
    /// The lock is taken before GameRunning and CompleteTransaction, so a journal left by an
    /// interrupted run is finished before Current is read and new staging starts.
    /// </summary>
    public async Task Install(byte[] signed, IProgress<TransferProgress>? progress, CancellationToken ct)
    {
        var r = trust.Verify<Release>(signed); trust.Validate(r, "windows-x64");
        using var operation = Lock();
        if (GameRunning()) throw new IOException("Игра запущена. Закройте её перед установкой или обновлением.");
        CompleteTransaction();
        var current = Current();
        var finalDirectory = InRoot("releases/" + r.ReleaseId);
        // An existing directory for this ID must hold the same payload; if its files still pass,
        // only current.json is rewritten, otherwise it is rebuilt through staging.
        if (Directory.Exists(finalDirectory))
        {
            var existingSigned = File.ReadAllBytes(Paths.Under(finalDirectory, "manifest.json"));
            if (PayloadHash(existingSigned) != PayloadHash(signed)) throw new InvalidDataException("Release ID уже принадлежит другому manifest");
            if (await Verify(r, ct)) { Activate(r, existingSigned); return; }
        }
        // The name carries the first 16 hex characters of the payload hash, so a retry of the same
        // manifest resumes the same directory and keeps files already staged.
        var stage = InRoot("staging/" + r.ReleaseId + "-" + PayloadHash(signed)[..16]);
        Directory.CreateDirectory(stage);
        var stagedFiles = Paths.Under(stage, "files");
        Directory.CreateDirectory(stagedFiles);
        var reuse = new Dictionary<string, string>();
        long needed = 0, downloadTotal = 0;
        // Sizes the work: needed counts every unstaged file, downloadTotal only those no release
        // can supply; e.g. files of 10, 20 and 30 bytes, with 10 staged and 20 found locally, give
        // needed 50 and downloadTotal 30; checked throws OverflowException on overflow.
        foreach (var f in r.Files)
        {
            if (await Downloads.Matches(Paths.Under(stagedFiles, f.Path), f, ct)) continue;
            needed = checked(needed + f.Size);
            // The target release's own directory is tried before the current one, and the first
            // match wins.
            foreach (var existing in new[] { r, current }.Where(x => x is not null).Cast<Release>())
            {
                var candidate = Paths.Under(Files(existing), f.Path);
                if (await Downloads.Matches(candidate, f, ct)) { reuse[f.Path] = candidate; break; }
            }
            if (!reuse.ContainsKey(f.Path)) downloadTotal = checked(downloadTotal + f.Size);
        }
        // Requires needed plus a 16 MiB (16,777,216-byte) margin.
        if (AvailableBytes() < needed + 16L * 1024 * 1024) throw new IOException("Недостаточно свободного места для staging и последней рабочей версии.");
        long complete = 0;
        // Files that already match are skipped again; progress reports complete plus the bytes n
        // of the file in flight, against downloadTotal, and only downloaded files advance
        // complete.
        foreach (var f in r.Files)
        {
            ct.ThrowIfCancellationRequested();
            var target = Paths.Under(stagedFiles, f.Path);
            if (await Downloads.Matches(target, f, ct)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // The overwrite flag replaces a partial or wrong staged file.
            if (reuse.TryGetValue(f.Path, out var source)) File.Copy(source, target, true);
            else { await downloads.Fetch(f, target, (n, speed) => progress?.Report(new TransferProgress(complete + n, downloadTotal, speed, "Загрузка")), ct); complete += f.Size; }
        }
        // Checksum the complete staging set before the first installed Release
        // directory or pointer is changed. A transport or reuse error therefore
        // cannot replace a correctly installed build.
        progress?.Report(new TransferProgress(complete, downloadTotal, 0, "Проверка SHA-256"));
        foreach (var f in r.Files)
            if (!await Downloads.Matches(Paths.Under(stagedFiles, f.Path), f, ct)) throw new InvalidDataException("Ошибка проверки staging");
        Paths.Atomic(Paths.Under(stage, "manifest.json"), signed);
        ct.ThrowIfCancellationRequested();
        Checkpoint?.Invoke("prepared");
        // Writing transaction.json is the commit point: from here CompleteTransaction, now or in a
        // later Recover, finishes the switch; before it, an interruption leaves only staging.
        Paths.Atomic(InRoot("transaction.json"), Json.Bytes(new Transaction(r.ReleaseId, Path.GetFileName(stage), Hash(signed))));
        CompleteTransaction();
    }
    /// <summary>
    /// The journal is not replayed while a game process is detected; staging directories older than
    /// seven days are deleted only when no journal is pending, since a journal can point into
    /// staging.
    /// </summary>
    public void Recover()
    {
        using var operation = Lock();
        if (!GameRunning()) CompleteTransaction();
        var stagingRoot = InRoot("staging");
        if (Directory.Exists(stagingRoot) && !File.Exists(InRoot("transaction.json"))) foreach (var directory in Directory.EnumerateDirectories(stagingRoot)) if (Directory.GetLastWriteTimeUtc(directory) < DateTime.UtcNow.AddDays(-7)) SafeDelete(directory);
    }
    /// <summary>
    /// Safe to rerun after a crash at any step: while staging exists it is the source, otherwise
    /// the already moved release directory is, and its manifest hash and every file are checked
    /// before anything moves.
    /// </summary>
    private void CompleteTransaction()
    {
        var journal = InRoot("transaction.json");
        if (!File.Exists(journal)) return;
        var transaction = Json.Read<Transaction>(File.ReadAllBytes(journal));
        if (!Trust.Id(transaction.Id) || !Trust.Id(transaction.Stage)) throw new InvalidDataException("Повреждён журнал восстановления");
        var stage = InRoot("staging/" + transaction.Stage);
        var final = InRoot("releases/" + transaction.Id);
        var recovery = InRoot("recovery/" + transaction.Id);
        var source = Directory.Exists(stage) ? stage : final;
        var bytes = File.ReadAllBytes(Paths.Under(source, "manifest.json"));
        var r = trust.Verify<Release>(bytes); trust.Validate(r, "windows-x64");
        if (r.ReleaseId != transaction.Id || Hash(bytes) != transaction.Hash) throw new InvalidDataException("Ошибка журнала восстановления");
        // Matches is awaited synchronously with no cancellation token, so this check cannot be
        // cancelled.
        foreach (var f in r.Files) if (!Downloads.Matches(Paths.Under(source, "files/" + f.Path), f, default).GetAwaiter().GetResult()) throw new InvalidDataException("Повреждена подготовленная сборка");
        if (Directory.Exists(stage))
        {
            Directory.CreateDirectory(InRoot("releases")); Directory.CreateDirectory(InRoot("recovery"));
            if (Directory.Exists(final))
            {
                // A recovery directory from an earlier interrupted switch is removed first,
                // because Directory.Move fails when the destination exists.
                if (Directory.Exists(recovery)) SafeDelete(recovery);
                Directory.Move(final, recovery);
            }
            Checkpoint?.Invoke("old-moved");
            Directory.Move(stage, final);
        }
        Checkpoint?.Invoke("directory-moved");
        Activate(r, bytes);
        Checkpoint?.Invoke("activated");
        if (Directory.Exists(recovery)) SafeDelete(recovery);
        // The journal goes last, so a crash at any earlier point repeats the sequence on the next
        // call.
        File.Delete(journal);
    }
    private void Activate(Release r, byte[] signed) => Paths.Atomic(InRoot("current.json"), Json.Bytes(new InstallState(r.ReleaseId, Hash(signed))));
    /// <summary>
    /// Only paths strictly below Root are deleted: the appended separator rejects Root itself and
    /// siblings such as Root2; every entry of the tree goes through NoLinks before the recursive
    /// delete.
    /// </summary>
    private void SafeDelete(string path)
    {
        var full = Path.GetFullPath(path);
        if (!full.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Удаление вне установки");
        Paths.NoLinks(path); CheckTree(path); Directory.Delete(path, true);
    }
    private static void CheckTree(string root)
    {
        Paths.NoLinks(root);
        foreach (var item in Directory.EnumerateFileSystemEntries(root)) { Paths.NoLinks(item); if (Directory.Exists(item)) CheckTree(item); }
    }
    /// <summary>
    /// Needs the same release ID and a protocol in the inclusive range; e.g. min 3 and max 5 accept
    /// 3, 4 and 5.
    /// </summary>
    public static bool Compatible(Release r, Server s) => r.ReleaseId == s.ReleaseId && s.Protocol >= r.ProtocolMin && s.Protocol <= r.ProtocolMax;
    /// <summary>
    /// r must equal the installed manifest byte for byte once serialized to JSON; all checks run
    /// under the lock, which is released when the method returns after starting the process.
    /// </summary>
    public async Task<Process> Launch(Release r, Server? server, CancellationToken ct, bool smoke = false, bool joinFromLink = false)
    {
        using var operation = Lock();
        var current = Installed(r.ReleaseId) ?? throw new InvalidDataException("Нет подписанной установленной сборки");
        if (!Json.Bytes(current).SequenceEqual(Json.Bytes(r))) throw new InvalidDataException("Manifest запуска не совпал с установленным");
        if (GameRunning()) throw new IOException("Игра уже запущена. Вернитесь в её меню; текущая сессия сохранена.");
        if (server is not null && !Compatible(r, server)) throw new InvalidDataException("Несовместимый сервер / протокол");
        if (!await Verify(r, ct)) throw new InvalidDataException("Файлы игры повреждены. Выполните проверку и восстановление.");
        var entry = Paths.Under(Files(r), r.EntryPoint);
        var start = new ProcessStartInfo(entry) { UseShellExecute = false, WorkingDirectory = Files(r) };
        start.ArgumentList.Add("--rendering-driver");
        start.ArgumentList.Add("opengl3");
        start.ArgumentList.Add("--rendering-method");
        start.ArgumentList.Add("gl_compatibility");
        // Smoke runs are headless, capped at 60 fps, and quit after 120, or 1200 when a server is
        // given.
        if (smoke)
        {
            start.ArgumentList.Add("--headless");
            start.ArgumentList.Add("--quit-after");
            start.ArgumentList.Add(server is null ? "120" : "1200");
            start.ArgumentList.Add("--max-fps");
            start.ArgumentList.Add("60");
        }
        // The join arguments follow a -- separator and are added only for link joins or smoke runs
        // with a server, not for a plain server choice.
        if ((joinFromLink || smoke) && server is not null)
        {
            // One-shot scene argument: deliberately not persisted as user state.
            start.ArgumentList.Add("--");
            start.ArgumentList.Add("--launcher-join");
            start.ArgumentList.Add("--lan-host=" + server.Host);
            start.ArgumentList.Add("--lan-port=" + server.Port);
        }
        return Process.Start(start) ?? throw new IOException("Не удалось запустить игру");
    }
    public static string Hash(byte[] b) => Convert.ToHexStringLower(SHA256.HashData(b));
    /// <summary>
    /// Hashes the decoded Payload rather than the whole envelope, so two envelopes that carry the
    /// same payload compare equal.
    /// </summary>
    private static string PayloadHash(byte[] signed) => Hash(Convert.FromBase64String(Json.Read<Envelope>(signed).Payload));
}
