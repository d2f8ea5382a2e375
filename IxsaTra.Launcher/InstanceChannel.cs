/*
 * Lets one launcher per Windows user act as primary. The Local mutex shows whether this instance
 * created it, and later instances Send an activate message or a join link over a named pipe. The
 * primary's Listen loop validates each message before calling back. Both names use the user SID
 * plus an optional suffix, and both pipe ends are restricted to the current user.
 */
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
namespace IxsaTra.Launcher;
public sealed class InstanceChannel : IDisposable
{
    public const string ActivateMessage = "activate";
    private readonly string name; private readonly Mutex mutex;
    /// <summary>
    /// Anything other than the activate word must parse as a join link, or InvalidDataException is
    /// thrown.
    /// </summary>
    private static void Validate(string message) { if (message != ActivateMessage) Links.Parse(message); }
    public bool Primary { get; }
    public InstanceChannel(string suffix = "")
    {
        var user = WindowsIdentity.GetCurrent().User!.Value;
        name = "IxsaTra.Launcher." + user + suffix;
        // The mutex is never waited on; owner is true only when this call created it, and it lives
        // until Dispose.
        mutex = new Mutex(false, "Local\\" + name, out var owner); Primary = owner;
    }
    public async Task Send(string link, CancellationToken ct)
    {
        Validate(link);
        using var pipe = new NamedPipeClientStream(".", name, PipeDirection.Out, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        // Waits up to 3000 ms for the listener, then throws TimeoutException.
        await pipe.ConnectAsync(3000, ct);
        await pipe.WriteAsync(Encoding.UTF8.GetBytes(link + "\n"), ct);
    }
    public async Task Listen(Action<string> receive, CancellationToken ct)
    {
        // Each connection gets a new one-client server; reading stops at a newline, end of stream,
        // 512 bytes or 3 seconds, and invalid, timed-out or broken messages are dropped so the
        // loop continues.
        while (!ct.IsCancellationRequested)
        {
            using var pipe = new NamedPipeServerStream(name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync(ct);
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(TimeSpan.FromSeconds(3));
            var bytes = new byte[512]; var count = 0;
            try
            {
                while (count < bytes.Length)
                {
                    var n = await pipe.ReadAsync(bytes.AsMemory(count, 1), deadline.Token);
                    if (n == 0 || bytes[count] == '\n') break;
                    count++;
                }
                var message = Encoding.UTF8.GetString(bytes, 0, count); Validate(message); receive(message);
            }
            catch (InvalidDataException) { }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
            catch (IOException) { }
        }
    }
    public void Dispose() => mutex.Dispose();
}
