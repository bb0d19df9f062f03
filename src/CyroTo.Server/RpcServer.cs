using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using CyroTo.Core;
using CyroTo.Server.Dsl;

namespace CyroTo.Server;

/// <summary>
/// The driver service on one port: <c>GET /</c> — the page with the session token
/// (<c>meta cb-session</c>), <c>GET /instance</c> — "cyroto-driver …" for <see cref="InstanceProbe"/>,
/// <c>ws://…/dsl</c> — the DSL, one text message per command and per reply, <c>HELLO</c> first.
/// </summary>
public sealed class RpcServer(DeviceManager devices, DriverState state)
{
    /// <summary>
    /// A new 128-bit token per server instance, 32 lowercase hex characters. DSL clients read it
    /// from the page.
    /// </summary>
    private readonly string _session = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>Serves until <paramref name="ct"/> is cancelled; binds the port itself when no started listener is given.</summary>
    public async Task RunAsync(HttpListener? listener, string host, int port, CancellationToken ct, Action? onListening = null)
    {
        // A listener passed in must already be started, as ServerLauncher.PrepareAsync leaves it.
        if (listener is null)
        {
            listener = new HttpListener();
            listener.Prefixes.Add($"http://{host}:{port}/");
            listener.Start();
        }
        // Stopping the listener on cancel is what unblocks GetContextAsync.
        using var stop = ct.Register(listener.Stop);
        onListening?.Invoke();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (ct.IsCancellationRequested)
                {
                    break;
                }
                // Each request runs on its own task, so a long DSL session never blocks new
                // connections.
                _ = Task.Run(() => HandleAsync(context, ct), CancellationToken.None);
            }
        }
        finally
        {
            listener.Close();
        }
    }

    private async Task HandleAsync(HttpListenerContext context, CancellationToken ct)
    {
        try
        {
            var path = context.Request.Url?.AbsolutePath ?? "/";
            if (path == "/dsl" && context.Request.IsWebSocketRequest)
            {
                // Disposing aborts the socket, so a client never waits on a session that ended (service stop, failure).
                using var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                await DslAsync(socket, ct);
                return;
            }
            var (status, type, body) = path switch
            {
                "/" => (200, "text/html; charset=utf-8", Page()),
                "/instance" => (200, "text/plain; charset=utf-8", "cyroto-driver " + AppVersion.Current),
                _ => (404, "text/plain; charset=utf-8", "not found"),
            };
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            // Length in bytes, not characters, since the body may contain non-ASCII text.
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes, ct);
            context.Response.Close();
        }
        catch (Exception)
        {
            // One client's broken connection never stops the service.
            context.Response.Abort();
        }
    }

    private string Page()
    {
        var device = devices.Active?.Info.Id ?? "none";
        return "<!doctype html>\n<html><head><meta charset=\"utf-8\">"
               + $"<meta name=\"cb-session\" content=\"{_session}\"><title>CyroTo Driver</title></head>\n"
               + $"<body><h1>CyroTo Driver</h1><p>Version {WebUtility.HtmlEncode(AppVersion.Current)}</p>"
               + $"<p>Service: running · device: {WebUtility.HtmlEncode(device)}</p></body></html>\n";
    }

    private async Task DslAsync(WebSocket socket, CancellationToken ct)
    {
        var authenticated = false;
        var buffer = new byte[16 * 1024];
        while (socket.State == WebSocketState.Open)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult received;
            // Fragments are collected until EndOfMessage, so a command longer than the 16 KiB
            // buffer still arrives whole.
            do
            {
                received = await socket.ReceiveAsync(buffer, ct);
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", ct);
                    return;
                }
                message.Write(buffer, 0, received.Count);
            } while (!received.EndOfMessage);

            // Trim lets a command end with a newline.
            var line = Encoding.UTF8.GetString(message.ToArray()).Trim();
            string reply;
            if (line.StartsWith("HELLO", StringComparison.OrdinalIgnoreCase))
            {
                var tokens = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Needs the exact token. Any proto= other than proto=1 fails, and no proto token
                // is accepted. A failed HELLO also drops an earlier successful one.
                authenticated = tokens.Contains("session=" + _session) && tokens.All(t => !t.StartsWith("proto=", StringComparison.Ordinal) || t == "proto=1");
                reply = authenticated ? "+OK HELLO proto=1" : "-ERR AUTH \"wrong session token\"";
            }
            else
            {
                reply = authenticated ? await state.ExecuteAsync(line, ct) : "-ERR AUTH \"HELLO with the session token first\"";
            }
            await socket.SendAsync(Encoding.UTF8.GetBytes(reply), WebSocketMessageType.Text, true, ct);
        }
    }
}
