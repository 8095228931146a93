/*
 * Talks to a local service over a named pipe, sending one JSON request and reading one JSON reply
 * per call. ConnectAsync must succeed first; it retries until a deadline and stores the live
 * stream that every request method then uses through SendRequestAsync. SendRequestAsync holds a
 * one-slot semaphore so only one request/reply pair is on the wire, and frames both directions as
 * a four-byte length followed by the body. A timeout or DisconnectAsync drops the stream, so a
 * later call must reconnect.
 */
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using GarteRio.Text;

namespace JsonSourceGeneration;

/// <summary>
/// The host's pipe client. One shared connection to the local service: one request, one reply at a time,
/// raw little-endian uint32 prefix + UTF-8 JSON body.
/// </summary>
internal sealed class PipeClient : IDisposable
{
    /// <summary>A peer that stops reading/acking fails the request after this — never stalled indefinitely.</summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);

    private readonly string _pipeName;
    /// <summary>
    /// Null until ConnectAsync succeeds and again after Dispose; IsConnected and SendRequestAsync
    /// both test it.
    /// </summary>
    private NamedPipeClientStream? _stream;
    /// <summary>
    /// Serializes SendRequestAsync so each reply is read by the call that wrote its request.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    public PipeClient(string pipeName) => _pipeName = pipeName;

    public bool IsConnected => _stream is { IsConnected: true };

    /// <summary>
    /// Connect (ride out a service that's still starting): loops New/Connect with a short per-attempt slice until
    /// the deadline. A fresh pipe instance per attempt.
    /// </summary>
    public async Task ConnectAsync(TimeSpan timeout, CancellationToken ct)
    {
        // Example: with a 5 s timeout, attempts start until 5 s have passed, but one attempt can
        // take 1.5 s plus a 250 ms pause, so the call can overrun the deadline.
        var deadline = Environment.TickCount64 + (long)timeout.TotalMilliseconds;
        Exception? last = null;

        while (Environment.TickCount64 < deadline)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var candidate = new NamedPipeClientStream(StringTable.hqa(), _pipeName,
                    PipeDirection.InOut, PipeOptions.Asynchronous);
                await candidate.ConnectAsync(1500, ct).ConfigureAwait(false);

                // The previous stream is replaced only once the new one has connected.
                _stream?.Dispose();
                _stream = candidate;
                return;
            }
            catch (Exception ex)
            {
                last = ex;
                // Cancelling ct throws from this delay instead of waiting for the next loop check.
                await Task.Delay(250, ct).ConfigureAwait(false);
            }
        }

        // last carries the most recent connect failure as the inner exception; it is null if the
        // loop never ran, as with a zero timeout.
        throw new TimeoutException(StringTable.kbq(), last);
    }

    /// <summary>
    /// The reply is discarded, so only transport errors or a timeout reach the caller.
    /// </summary>
    public Task RequestStatusAsync(CancellationToken ct) =>
        SendRequestAsync(new EngineLaunchInfo { Cmd = StringTable.hsx() }, ct);

    public Task RequestInfoAsync(CancellationToken ct) =>
        SendRequestAsync(new EngineLaunchInfo { Cmd = StringTable.hsy() }, ct);

    public Task RequestResetAsync(CancellationToken ct) =>
        SendRequestAsync(new EngineLaunchInfo { Cmd = StringTable.hsz() }, ct);

    public async Task StartEngineAsync(string enginePath, string binDir, IReadOnlyList<string> args, CancellationToken ct)
    {
        var reply = await SendRequestAsync(new EngineLaunchInfo
        {
            Cmd = StringTable.kbw(),
            EnginePath = enginePath,
            BinDir = binDir,
            Args = args.ToArray(),
        }, ct).ConfigureAwait(false);
        // A reply with Ok false becomes an exception, using the service's Error text when present.
        if (!reply.Ok)
            throw new InvalidOperationException(reply.Error ?? StringTable.kbx());
    }

    public async Task StopEngineAsync(string enginePath, string binDir, IReadOnlyList<string> args, CancellationToken ct)
    {
        var reply = await SendRequestAsync(new EngineLaunchInfo
        {
            Cmd = StringTable.kby(),
            EnginePath = enginePath,
            BinDir = binDir,
            Args = args.ToArray(),
        }, ct).ConfigureAwait(false);
        if (!reply.Ok)
            throw new InvalidOperationException(reply.Error ?? StringTable.kbz());
    }

    public async Task DisconnectAsync(CancellationToken ct)
    {
        try
        {
            await SendRequestAsync(new EngineLaunchInfo { Cmd = StringTable.kbv() }, ct).ConfigureAwait(false);
        }
        finally
        {
            // Runs even when the farewell request fails, so the stream is dropped either way.
            Dispose();
        }
    }

    private async Task<EngineLaunchInfo> SendRequestAsync(EngineLaunchInfo msg, CancellationToken ct)
    {
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_stream is not { IsConnected: true })
                throw new InvalidOperationException(StringTable.kbs());

            // The linked source fires on caller cancellation or after 20 s, whichever comes first.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(RequestTimeout);
            try
            {
                await WriteMessageAsync(_stream, msg, timeout.Token).ConfigureAwait(false);
                // Null means the service closed the pipe before sending any byte of a reply.
                return await ReadMessageAsync(_stream, timeout.Token).ConfigureAwait(false)
                       ?? throw new EndOfStreamException(StringTable.kbt());
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                Dispose(); // peer stalled half-way; this stream's framing is unknown now
                // The filter lets caller cancellation pass through unchanged; only the internal
                // limit becomes a TimeoutException.
                throw new TimeoutException(StringTable.kbu());
            }
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private static async Task WriteMessageAsync(Stream stream, EngineLaunchInfo msg, CancellationToken ct)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(msg);
        var length = BitConverter.GetBytes(body.Length); // little-endian host = little-endian wire
        await stream.WriteAsync(length, ct).ConfigureAwait(false);
        await stream.WriteAsync(body, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    private static async Task<EngineLaunchInfo?> ReadMessageAsync(Stream stream, CancellationToken ct)
    {
        var length = await ReadExactAsync(stream, 4, ct).ConfigureAwait(false);
        if (length is null)
            return null;

        // Read in host byte order like the writer; e.g. bytes 10 00 00 00 give 16 on a
        // little-endian host.
        var size = BitConverter.ToInt32(length, 0);
        // Only lengths from 1 byte to 1 MiB pass, so an oversized prefix fails before any buffer
        // is allocated.
        if (size <= 0 || size > 1024 * 1024)
            throw new InvalidOperationException(StringTable.kbr());

        var body = await ReadExactAsync(stream, size, ct).ConfigureAwait(false)
                   ?? throw new EndOfStreamException();

        return JsonSerializer.Deserialize<EngineLaunchInfo>(body);
    }

    private static async Task<byte[]?> ReadExactAsync(Stream stream, int count, CancellationToken ct)
    {
        var buffer = new byte[count];
        var received = 0;
        while (received < count)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(received, count - received), ct).ConfigureAwait(false);
            // Null only for end of stream before any byte, letting callers tell a closed pipe from
            // a message cut short.
            if (read == 0)
                return received == 0 ? null : throw new EndOfStreamException();
            received += read;
        }

        return buffer;
    }

    public void Dispose()
    {
        // After this IsConnected is false and requests throw until ConnectAsync runs again.
        _stream?.Dispose();
        _stream = null;
    }
}
