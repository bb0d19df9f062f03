/*
 * Talks to a local driver service in three stages: ConnectAsync fetches the root HTML page, pulls
 * a session token from a meta tag, opens a WebSocket on /dsl, starts a background receive loop and
 * sends HELLO with that token. Each SendAsync queues a completion source and sends one text frame,
 * and the loop turns every complete incoming message into a DslReply for the oldest waiter, so
 * replies are matched to commands purely by order. Disconnecting, a dropped socket or the loop's
 * end fails all pending waiters with an IOException, and the loop then raises Closed.
 */
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;

namespace CyroTo.Tray.Rpc;

/// <summary>
/// RPC-клиент к встроенному драйвер-сервису.
/// Токен сессии берём из `<meta name="cb-session">` главной страницы
/// (`GET http://host:port/`), затем WS `/dsl` и команда `HELLO session=...`.
/// </summary>
public sealed partial class DriverClient : IAsyncDisposable
{
    /// <summary>
    /// Shared by every instance; the 5-second timeout applies to each page request separately.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    private ClientWebSocket? _ws;
    private CancellationTokenSource? _cts;
    private Task? _receiveLoop;

    /// <summary>Очередь TaskCompletionSource под ответы (FIFO).</summary>
    private readonly Queue<TaskCompletionSource<DslReply>> _waiters = new();
    private readonly object _waitersGate = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    /// <summary>Сработало при разрыве соединения; аргумент — причина или null.</summary>
    public event Action<string?>? Closed;

    public bool IsConnected => _ws?.State == WebSocketState.Open;

    /// <param name="host">Адрес драйвер-сервиса.</param>
    /// <param name="port">Порт драйвер-сервиса.</param>
    public async Task ConnectAsync(string host, int port, CancellationToken ct = default)
    {
        // Any previous connection is torn down first, failing its pending waiters, so one instance
        // holds at most one socket.
        await DisconnectAsync();

        // Отказ соединения при коннекте может быть окном запуска драйвера: ждём и пробуем снова.
        var html = "";
        // Only HttpRequestException is retried. Attempts 0 to 19 each wait 100 ms, and the failure
        // on attempt 20 passes the filter and propagates, giving at most 21 requests.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                html = await Http.GetStringAsync($"http://{host}:{port}/", ct);
                break;
            }
            catch (HttpRequestException) when (attempt < 20)
            {
                await Task.Delay(100, ct);
            }
        }

        var match = SessionMetaRegex().Match(html);
        if (!match.Success)
        {
            throw new InvalidOperationException(
                "Драйвер не отдал сессионный токен (meta cb-session)");
        }
        // Group 1 is the content attribute value; the character class stops it at the first quote.
        var token = match.Groups[1].Value;

        var ws = new ClientWebSocket();
        // The field is set before connecting, so a later DisconnectAsync disposes this socket even
        // if ConnectAsync throws.
        _ws = ws;
        await ws.ConnectAsync(new Uri($"ws://{host}:{port}/dsl"), ct);
        // The loop token is linked to the caller's token, so cancelling the token given to
        // ConnectAsync also stops the receive loop later.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var loopToken = _cts.Token;
        // The socket is passed in, so the loop keeps reading the socket it was started for even
        // after _ws is cleared.
        _receiveLoop = Task.Run(() => ReceiveLoopAsync(ws, loopToken));

        // HELLO is the first queued waiter, so the first reply resolves it; an -ERR reply becomes
        // an exception through AsError.
        var hello = await SendAsync("HELLO session=" + token + " proto=1", ct);
        if (!hello.Ok) throw hello.AsError();
    }

    public async Task DisconnectAsync()
    {
        // _ws is cleared before closing, so SendAsync calls from here on throw the no-connection
        // error.
        var ws = _ws;
        _ws = null;
        // Cancelling ends the receive loop, whose finally also fails waiters and raises Closed.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;

        if (ws is not null)
        {
            try
            {
                // A close handshake is attempted only in states that still allow sending one;
                // otherwise the socket is just disposed.
                if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
            }
            catch { /* закрытие уже оборванного сокета — не событие */ }
            ws.Dispose();
        }

        FailWaiters("Соединение закрыто");
    }

    /// <summary>
    /// Одна команда → один <see cref="DslReply"/>. Отправки сериализуются:
    /// задача кладётся в очередь ожидающих и отправляется строка одним
    /// кадром; получатель разбирает кадры по порядку.
    /// </summary>
    public async Task<DslReply> SendAsync(string line, CancellationToken ct = default)
    {
        var ws = _ws ?? throw new InvalidOperationException("Нет соединения с драйвер-сервисом");
        // RunContinuationsAsynchronously keeps the caller's continuation from running inline on
        // the receive loop inside Resolve.
        var tcs = new TaskCompletionSource<DslReply>(TaskCreationOptions.RunContinuationsAsynchronously);

        await _sendLock.WaitAsync(ct);
        try
        {
            // Enqueue and send both happen under the send lock, so queue order equals wire order,
            // which Resolve relies on.
            lock (_waitersGate) _waiters.Enqueue(tcs);
            try
            {
                await ws.SendAsync(Encoding.UTF8.GetBytes(line), WebSocketMessageType.Text, true, ct);
            }
            catch
            {
                lock (_waitersGate)
                {
                    // If the send fails, the waiter is removed only while it is still at the head
                    // of the queue, then the exception is rethrown.
                    if (_waiters.Count > 0 && ReferenceEquals(_waiters.Peek(), tcs))
                        _waiters.Dequeue();
                }
                throw;
            }
        }
        finally { _sendLock.Release(); }

        // Cancelling after the send only ends the caller's wait. The entry stays queued and still
        // takes the late reply, because TrySetResult on a cancelled task does nothing, so the next
        // command's reply is not shifted.
        using var reg = ct.Register(() => tcs.TrySetCanceled(ct));
        return await tcs.Task;
    }

    public Task<DslReply> PingAsync(CancellationToken ct = default) => SendAsync("PING", ct);
    public Task<DslReply> IdentAsync(CancellationToken ct = default) => SendAsync("IDENT", ct);
    public Task<DslReply> DeviceAsync(CancellationToken ct = default) => SendAsync("DEVICE", ct);
    public Task<DslReply> ReadAsync(string table, int offset, int len, CancellationToken ct = default)
        => SendAsync($"READ type=SFP table={table} offset=0x{offset:X2} len={len}", ct);
    public Task<DslReply> ReadAllAsync(string type, CancellationToken ct = default)
        => SendAsync("READALL type=" + type + " port=1", ct);
    public Task<DslReply> JobAsync(string id, CancellationToken ct = default)
        => SendAsync("JOB " + id, ct);

    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync();
        // The lock is disposed only after disconnecting.
        _sendLock.Dispose();
    }

    private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        // Одно сообщение = один ответ.
        var buffer = new byte[64 * 1024];
        // Stays null on a close frame or cancellation, so Closed then receives null.
        string? lostReason = null;
        try
        {
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult result;
                // Frames are appended until EndOfMessage; the 64 KiB buffer limits a single read,
                // not the message size.
                do
                {
                    result = await ws.ReceiveAsync(buffer, ct);
                    // Returning still runs the finally, so waiters fail and Closed fires.
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    ms.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                Resolve(Parse(Encoding.UTF8.GetString(ms.ToArray())));
            }
        }
        catch (OperationCanceledException)
        {
            // остановка клиента — не разрыв
        }
        catch (Exception ex) // разрыв соединения
        {
            lostReason = ex.Message;
        }
        finally
        {
            // Runs on every exit path of the loop.
            FailWaiters(lostReason ?? "Соединение закрыто");
            Closed?.Invoke(lostReason);
        }
    }

    private void Resolve(DslReply reply)
    {
        TaskCompletionSource<DslReply>? waiter;
        // The waiter is dequeued under the lock and completed outside it.
        lock (_waitersGate) waiter = _waiters.Count > 0 ? _waiters.Dequeue() : null;
        waiter?.TrySetResult(reply);   // ответ без ожидающего — игнор
    }

    private void FailWaiters(string reason)
    {
        lock (_waitersGate)
        {
            while (_waiters.Count > 0)
                _waiters.Dequeue().TrySetException(new IOException(reason));
        }
    }

    /// <summary>
    /// Разбор ответа: строка состояния (`-ERR код "текст"` или `+OK тег`
    /// с токенами `ключ=значение` и hex-строкой), затем строки тела.
    /// </summary>
    private static DslReply Parse(string text)
    {
        // Trailing newlines are removed before splitting; empty text gives one empty status line,
        // which parses as success with an empty tag.
        var lines = text.TrimEnd('\n').Split('\n');
        var status = lines[0];

        if (status.StartsWith("-ERR", StringComparison.Ordinal))
        {
            // For `-ERR E42 "bad table"`, Code is E42 and Message is bad table; a line that
            // doesn't match gives code ERR and the whole line as the message.
            var m = Regex.Match(status, "^-ERR (\\S+) \"([^\"]*)\"");
            return new DslReply
            {
                Ok = false,
                Code = m.Success ? m.Groups[1].Value : "ERR",
                Message = m.Success ? m.Groups[2].Value : status,
            };
        }

        // Any status not starting with -ERR is treated as success.
        var tokens = Tokenize(status);
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        string? hex = null;
        // For `+OK READ len=2 name="A B" 0AFF`, Tag is READ, the fields are len=2 and name=A B,
        // and Hex is 0AFF. Later duplicate keys and later hex tokens overwrite earlier ones.
        for (var i = 2; i < tokens.Count; i++)   // tokens[0] — +OK, tokens[1] — тег
        {
            var t = tokens[i];
            var eq = t.IndexOf('=');
            if (eq > 0) fields[t[..eq]] = Unquote(t[(eq + 1)..]);
            else if (IsHex(t)) hex = t;
        }

        // Lone "." lines and blank lines are dropped, and leading whitespace is trimmed from each
        // line.
        var body = lines.Skip(1).Where(l => l != "." && l.Trim().Length > 0)
                        .Select(l => l.TrimStart()).ToArray();

        return new DslReply
        {
            Ok = true,
            Tag = tokens.Count > 1 ? tokens[1] : "",
            Fields = fields,
            Hex = hex,
            Body = body,
        };
    }

    /// <summary>Токенизация с учётом кавычек (`<Имя>="значение с пробелами"`).</summary>
    private static List<string> Tokenize(string line)
    {
        var tokens = new List<string>();
        var i = 0;
        while (i < line.Length)
        {
            if (line[i] == ' ') { i++; continue; }
            var start = i;
            var inQuotes = false;
            // Spaces inside quotes don't end a token; the quotes stay in it until Unquote removes
            // them.
            while (i < line.Length && (inQuotes || line[i] != ' '))
            {
                if (line[i] == '"') inQuotes = !inQuotes;
                i++;
            }
            tokens.Add(line[start..i]);
        }
        return tokens;
    }

    private static string Unquote(string s) =>
        s.Length >= 2 && s[0] == '"' && s[^1] == '"' ? s[1..^1] : s;

    /// <summary>
    /// Odd lengths are rejected, so "ABC" is not hex but "0ABC" is.
    /// </summary>
    private static bool IsHex(string s) => s.Length > 0 && s.Length % 2 == 0 && s.All(Uri.IsHexDigit);

    // Сессионный токен из meta cb-session главной страницы
    [GeneratedRegex("<meta\\s+name=[\"']cb-session[\"']\\s+content=[\"']([^\"']+)[\"']",
        RegexOptions.IgnoreCase)]
    private static partial Regex SessionMetaRegex();
}
