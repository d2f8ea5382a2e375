/*
 * Fetches small documents into memory and release files onto disk through one HttpClient. Document
 * reads the body in 16 KiB chunks and throws before the cap would be passed. Fetch resumes the
 * .part file with a Range request when the strong ETag saved by the last attempt is still current;
 * otherwise it starts over. Both fetch paths end in Matches before the file is moved onto the
 * target, and Matches can also be called alone to test an existing file.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace IxsaTra.Launcher;

// HTTP-клиент без редиректов. Документ ограничен 4 МБ. Файл пишется в детерминированный .part; после загрузки
// .part хэшируется целиком (SHA-256). Если хэш не совпал, .part и сохранённый ETag удаляются, загрузку нужно
// повторить. Совпавший файл публикуется переносом с заменой существующего.
public sealed class Downloads : IDisposable
{
    private readonly HttpClient client;
    private readonly Trust trust;
    public Downloads(Trust trust)
    {
        client = new(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromMinutes(30),
        };
        this.trust = trust;
    }
    public async Task<byte[]> Document(string url, CancellationToken ct)
    {
        trust.Url(url);
        using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using var input = await response.Content.ReadAsStreamAsync(ct);
        using var output = new MemoryStream();
        var buffer = new byte[16 << 10];
        int read;
        while ((read = await input.ReadAsync(buffer, ct)) > 0)
        {
            // The check runs before writing, so the buffer never grows past 4L << 20 = 4,194,304
            // bytes.
            if (output.Length + read > (4L << 20))
                throw new InvalidDataException("Документ превышает 4 MiB");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }
    public static async Task<bool> Matches(string path, ReleaseFile f, CancellationToken ct)
    {
        Paths.NoLinks(path);
        // Comparing the size first skips hashing any file whose length is already wrong. The hash
        // is compared as lower-case hex.
        if (!File.Exists(path) || new FileInfo(path).Length != f.Size)
            return false;
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexStringLower(hash) == f.Sha256;
    }
    public async Task Fetch(ReleaseFile f, string target, Action<long,double> progress, CancellationToken ct)
    {
        trust.Url(f.Url);
        Paths.NoLinks(target);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var part = target + ".part";
        var marker = part + ".etag";
        Paths.NoLinks(part); Paths.NoLinks(marker);
        var offset = File.Exists(part) ? new FileInfo(part).Length : 0L;
        var saved = File.Exists(marker) ? File.ReadAllText(marker) : "";
        // A .part left complete by an earlier run is published without any request.
        if (await Matches(part, f, ct))
        {
            File.Move(part, target, true);
            if (File.Exists(marker)) File.Delete(marker);
            return;
        }
        EntityTagHeaderValue? etag;
        EntityTagHeaderValue.TryParse(saved, out etag);
        // If-Range needs a strong tag, so a weak or missing tag restarts from zero. So does a part
        // at least f.Size long that failed the hash: Size 100 with a 100-byte part gives offset 0.
        if (offset >= f.Size || etag == null || etag.IsWeak) offset = 0;
        using var request = new HttpRequestMessage(HttpMethod.Get, f.Url);
        if (offset > 0) { request.Headers.Range = new(offset, null); request.Headers.IfRange = new(etag!); }
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        if (response.StatusCode == HttpStatusCode.PartialContent)
        {
            var range = response.Content.Headers.ContentRange;
            // The reply must cover exactly from offset to the last byte, Size - 1, and carry the
            // same tag that was saved.
            if (offset == 0 || range == null || range.From != offset || range.Length != f.Size || range.To != f.Size - 1 || response.Headers.ETag?.ToString() != saved)
                throw new InvalidDataException("Неверный HTTP Range / изменившийся объект");
        }
        else if (response.StatusCode == HttpStatusCode.OK) offset = 0;
        else throw new InvalidDataException("Неподдерживаемый HTTP ответ");
        // Content-Length is optional. When present it must equal the bytes still missing: Size
        // 1000 with offset 400 needs 600.
        if (response.Content.Headers.ContentLength is {} length && length != f.Size - offset)
            throw new InvalidDataException("Неверный размер загрузки");
        // The marker is written before any data, so the next attempt knows which tag the partial
        // bytes belong to. An empty marker forces a restart.
        Paths.Atomic(marker, System.Text.Encoding.UTF8.GetBytes(response.Headers.ETag is {IsWeak:false} t ? t.ToString() : ""));
        await using var source = await response.Content.ReadAsStreamAsync(ct);
        await using var output = new FileStream(part, offset == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None, 131072, true);
        var buffer = new byte[131072]; var read = 0L; var stopwatch = Stopwatch.StartNew(); int count;
        while ((count = await source.ReadAsync(buffer, ct)) > 0)
        {
            if (offset + read + count > f.Size) throw new InvalidDataException("Сервер прислал лишние данные");
            await output.WriteAsync(buffer.AsMemory(0, count), ct);
            read += count;
            // The first value is the total bytes on disk. The second is the speed of this session
            // only: offset 1000 and 500 bytes read after 0.5 s give (1500, 1000).
            progress(offset + read, read / Math.Max(stopwatch.Elapsed.TotalSeconds,.001));
        }
        // Flush(true) also pushes the data to disk before the hash is checked.
        await output.FlushAsync(ct); output.Flush(true);
        // The stream opened with FileShare.None must be closed before Matches reopens the file and
        // before the move.
        await output.DisposeAsync();
        if (!await Matches(part, f, ct))
        {
            File.Delete(part); File.Delete(marker);
            throw new InvalidDataException("SHA-256 загрузки не совпал. Повторите загрузку.");
        }
        File.Move(part, target, true);
        File.Delete(marker);
    }
    public void Dispose() => client.Dispose();
}
