/*
 * Keeps one line-based TCP session to a DX cluster node and turns its incoming lines into spots.
 * ConnectAsync opens the socket and optionally sends login and password lines, then starts
 * ReadLoopAsync in the background. That loop parses each line with DxLineParser, raises
 * SpotReceived, queues the spot and releases _spotSignal once, so GetSpotsAsync can drain the
 * queue as an async stream. _stateLock guards the connected flag and the token source, and the
 * queue has its own lock. DisconnectAsync cancels the loop, disposes the streams, waits briefly
 * for the loop to end and wakes any waiting consumer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DxClusterApi;

public sealed class DxClusterClient : IDxClusterClient
{
    /// <summary>
    /// These stay set from a successful connect until DisconnectAsync clears them, and a non-null
    /// _tcpClient is how DisconnectAsync still sees a held connection after the read loop has
    /// cleared _isConnected.
    /// </summary>
    private TcpClient? _tcpClient;
    private NetworkStream? _netStream;
    private StreamReader? _reader;
    private StreamWriter? _writer;
    /// <summary>
    /// Linked to the token given to ConnectAsync, so cancelling that token also stops the read
    /// loop.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _readLoopTask;

    private readonly object _stateLock = new();
    /// <summary>
    /// Volatile so IsConnected, which reads it without the lock, sees the latest value; writes
    /// happen under _stateLock.
    /// </summary>
    private volatile bool _isConnected;

    private readonly Queue<SpotRecord> _spotQueue = new();
    /// <summary>
    /// Starts at zero. Extra releases at loop end and on disconnect can leave its count above the
    /// queue length, so GetSpotsAsync always rechecks the queue after waking.
    /// </summary>
    private readonly SemaphoreSlim _spotSignal = new(0);

    public bool IsConnected => _isConnected;
    public event EventHandler<SpotRecord>? SpotReceived;

    /// <summary>
    /// Подключение к кластеру с фоновым чтением.
    /// </summary>

public async Task ConnectAsync(string host, int port, string? login = null, string? password = null,
        CancellationToken cancellationToken = default)
{
    lock (_stateLock)
    {
        if (_isConnected) throw new InvalidOperationException("Already connected");
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
    }

    var tcp = new TcpClient();
    _tcpClient = tcp;
    try
    {
        await tcp.ConnectAsync(host, port, cancellationToken).ConfigureAwait(false);
    }
    catch (Exception ex)
    {
        Console.WriteLine(ex);
        // A failed attempt releases its socket and token source, so a retry starts clean.
        tcp.Dispose();
        _tcpClient = null;
        _cts?.Dispose();
        _cts = null;
        throw;
    }

    _netStream = tcp.GetStream();
    // leaveOpen keeps the reader from closing the shared stream, which DisconnectAsync disposes
    // itself.
    _reader = new StreamReader(_netStream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true,
        bufferSize: 4096, leaveOpen: true);
    // No BOM is written, lines end in CR LF, and each write is flushed at once.
    _writer = new StreamWriter(_netStream, new UTF8Encoding(false), bufferSize: 4096, leaveOpen: true)
    {
        NewLine = "\r\n",
        AutoFlush = true
    };

    lock (_stateLock)
    {
        // Set before login, because SendAsync refuses to send while the flag is clear.
        _isConnected = true;
    }

    // A password is sent only after a login, never on its own.
    if (!string.IsNullOrWhiteSpace(login))
    {
        await SendAsync(login, cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(password))
        {
            await SendAsync(password, cancellationToken).ConfigureAwait(false);
        }
    }

    // Started after login, so the login lines are written before any incoming line is read.
    _readLoopTask = Task.Run(() => ReadLoopAsync(_cts!.Token));
}

    /// <summary>
    /// Отключение от кластера и освобождение ресурсов.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        Task? readTask;
        lock (_stateLock)
        {
            // After the node has closed the connection the flag is already clear, but the streams
            // are still open, so only a client that holds no connection returns here.
            if (!_isConnected && _tcpClient == null)
                return;

            _isConnected = false;
            // Cancelling stops the read loop at its next await or loop check.
            _cts?.Cancel();
            readTask = _readLoopTask;
        }

        // Each dispose sits in its own try, so one failure does not skip the rest.
        try { _writer?.Dispose(); } catch { }
        try { _reader?.Dispose(); } catch { }
        try { _netStream?.Dispose(); } catch { }
        try { _tcpClient?.Close(); } catch { }

        if (readTask != null)
        {
            try
            {
                // Waits at most five seconds or until the caller cancels. Timeouts and loop errors
                // are ignored, and the fields below are cleared either way.
                await readTask.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken)
                             .ConfigureAwait(false);
            }
            catch { }
        }

        _writer = null;
        _reader = null;
        _netStream = null;
        _tcpClient = null;
        _cts?.Dispose();
        _cts = null;
        _spotSignal.Release(); // разбудить возможно ожидающий GetSpotsAsync
    }

    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync().ConfigureAwait(false);
        // Disposed only after DisconnectAsync, which still releases the semaphore.
        _spotSignal.Dispose();
    }

    /// <summary>
    /// Отправка произвольной команды кластеру.
    /// </summary>
    public async Task SendAsync(string command, CancellationToken cancellationToken = default)
    {
        // Null or empty commands are dropped without checking the connection.
        if (string.IsNullOrEmpty(command))
            return;

        StreamWriter? writer;
        lock (_stateLock)
        {
            // Both the flag check and the writer capture happen under the lock, so they see the
            // same connection state.
            if (!_isConnected) throw new InvalidOperationException("Not connected");
            writer = _writer;
        }

        if (writer == null) throw new InvalidOperationException("Writer not available");

        await writer.WriteLineAsync(command.AsMemory(), cancellationToken).ConfigureAwait(false);
        await writer.FlushAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Асинхронное перечисление спотов.
    /// </summary>
    public async IAsyncEnumerable<SpotRecord> GetSpotsAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            SpotRecord? spot = null;
            // Проверяем очередь
            lock (_spotQueue)
            {
                if (_spotQueue.Count > 0)
                {
                    spot = _spotQueue.Dequeue();
                }
            }

            if (spot != null)
            {
                yield return spot;
                continue;
            }

            // After a disconnect, spots already queued are still yielded, and the enumeration ends
            // only when the queue is empty.
            if (!IsConnected)
            {
                lock (_spotQueue)
                {
                    if (_spotQueue.Count == 0)
                        break;
                }
                // Items remain, so go back and dequeue them.
                continue;
            }

            try
            {
                // There is one release per queued spot, plus one when the read loop ends and one
                // on disconnect. Cancellation ends the enumeration without throwing.
                await _spotSignal.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Внутренний цикл чтения строк из TCP.
    /// </summary>
    private async Task ReadLoopAsync(CancellationToken token)
    {
        // Captured once, so the loop keeps its reader even after DisconnectAsync clears the field.
        var reader = _reader;
        if (reader == null) return;

        try
        {
            while (!token.IsCancellationRequested)
            {
                var line = await reader.ReadLineAsync(token).ConfigureAwait(false);
                if (line == null)
                    break; // соединение закрыто

                // Lines that are not spots, such as prompts or messages, are dropped.
                if (DxLineParser.TryParse(line, out var spot) && spot != null)
                {
                    // Handlers run on the read loop, before the spot is queued.
                    try { SpotReceived?.Invoke(this, spot); } catch { /* защита от ошибок в обработчиках */ }

                    lock (_spotQueue)
                    {
                        _spotQueue.Enqueue(spot);
                    }
                    _spotSignal.Release();
                }
            }
        }
        catch (OperationCanceledException) { }
        catch { }
        finally
        {
            lock (_stateLock)
            {
                // Cleared here so IsConnected turns false when the node closes the connection or
                // reading fails. The streams stay open until DisconnectAsync.
                _isConnected = false;
            }
            // Wakes a waiting GetSpotsAsync, so that it ends once the queue is empty.
            _spotSignal.Release();
        }
    }
}
