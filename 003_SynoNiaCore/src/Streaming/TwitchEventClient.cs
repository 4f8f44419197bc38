/*
 * Keeps a Twitch EventSub websocket session running and turns its messages into .NET events.
 * RunAsync connects and waits for the welcome, then registers subscriptions over Helix with the
 * welcome's session id. It then reads messages, raising Event for notifications and State for
 * status text. A reconnect message swaps in a new socket, and any failure drops the socket and
 * retries after a doubling delay capped at 30 s. ClientSocket is an IEventSocket over
 * ClientWebSocket that joins fragmented frames into one UTF-8 string.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text.Json.Nodes;

namespace SynoNia.Core.Streaming;

public sealed class ClientSocket : IEventSocket, IDisposable
{
    private readonly ClientWebSocket _ws = new();
    private readonly byte[] _buffer = new byte[16 * 1024];

    public Task ConnectAsync(Uri url, CancellationToken ct) => _ws.ConnectAsync(url, ct);

    public async Task<string?> ReceiveAsync(CancellationToken ct)
    {
        // Frames are appended until EndOfMessage; a close frame returns null even mid-message.
        using var message = new MemoryStream();
        while (true)
        {
            var received = await _ws.ReceiveAsync(_buffer, ct);
            if (received.MessageType == WebSocketMessageType.Close) return null;
            message.Write(_buffer, 0, received.Count);
            if (received.EndOfMessage) break;
        }
        // GetBuffer avoids a copy, but its array can be longer than the data, so Length bounds the
        // decoding.
        return System.Text.Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
    }

    public void Dispose()
    {
        // Abort drops the connection without a close handshake, and its errors are ignored so
        // Dispose still runs.
        try { _ws.Abort(); } catch { }
        _ws.Dispose();
    }
}

/// <summary>
/// Listens to the Twitch Eventsub Websocket to the Twitch events
/// to push local events.
/// </summary>
public sealed class TwitchEventClient
{
    public const string DefaultUrl = "wss://eventsub.wss.twitch.tv/ws";
    public const string SubscriptionsUrl = "https://api.twitch.tv/helix/eventsub/subscriptions";

    private readonly Func<IEventSocket> _newSocket;
    private readonly HttpClient _http;
    private readonly string _clientId;
    /// <summary>Gives the access token; true asks for a new one because Twitch refused the last.</summary>
    private readonly Func<bool, CancellationToken, Task<string?>> _token;
    private readonly string _userId;
    private readonly bool _alerts;
    private readonly bool _chat;

    public TwitchEventClient(
        Func<IEventSocket> newSocket, HttpClient http, string clientId,
        Func<bool, CancellationToken, Task<string?>> token, string userId,
        bool alerts, bool chat)
    {
        _newSocket = newSocket;
        _http = http;
        _clientId = clientId;
        _token = token;
        _userId = userId;
        _alerts = alerts;
        _chat = chat;
    }

    public event Action<TwitchEvent>? Event;
    public event Action<string>? State;

    public async Task RunAsync(CancellationToken ct)
    {
        // Delay in seconds before each new attempt: 1, 2, 4, 8, 16, then 30 onward; it resets to 1
        // once subscribing has finished.
        var retry = 1;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            IEventSocket? socket = null;
            try
            {
                socket = _newSocket();
                await socket.ConnectAsync(new Uri(DefaultUrl), ct);
                var welcome = await WelcomeAsync(socket, ct);
                await SubscribeAsync(welcome.SessionId, ct);
                State?.Invoke("connected");
                retry = 1;
                // The welcome's keepalive seconds, plus 5 s below, is the longest silence accepted
                // before the session is treated as lost.
                var deadline = welcome.KeepaliveSeconds;
                while (true)
                {
                    var text = await ReceiveAsync(socket, TimeSpan.FromSeconds(deadline + 5), ct);
                    // Null also comes from a timeout or a WebSocketException in the helper; every
                    // case leaves the loop for the retry path.
                    if (text is null) { State?.Invoke("Twitch closed the connection"); break; }
                    switch (EventSubParser.Parse(text))
                    {
                        case Notification { Event: { } e }:
                            // Exceptions from subscribers are swallowed so one failing handler
                            // cannot end the session.
                            try { Event?.Invoke(e); } catch { }
                            break;
                        // Only wss URLs are followed; other reconnect messages are ignored. The
                        // old socket stays open until the new one has sent its welcome, and a
                        // failing new socket is disposed before the error goes to the outer retry.
                        case Reconnect r when r.Url.StartsWith("wss://", StringComparison.Ordinal):
                            var next = _newSocket();
                            try
                            {
                                await next.ConnectAsync(new Uri(r.Url), ct);
                                var again = await WelcomeAsync(next, ct);
                                deadline = again.KeepaliveSeconds;
                            }
                            catch { next.Dispose(); throw; }
                            socket.Dispose();
                            socket = next;
                            break;
                        case Revocation r:
                            // Example: status "authorization_revoked" is shown as "authorization
                            // revoked".
                            State?.Invoke($"Twitch stopped sending {r.Type} ({r.Status.Replace('_', ' ')})");
                            break;
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                socket?.Dispose();
                throw;
            }
            catch (Exception ex)
            {
                State?.Invoke("Twitch did not answer: " + ex.Message);
            }
            socket?.Dispose();
            State?.Invoke($"trying again in {retry} s");
            // Cancelling during this wait throws out of RunAsync.
            await Task.Delay(TimeSpan.FromSeconds(retry), ct);
            retry = Math.Min(30, retry * 2);
            socket = null;
        }
    }

    private static async Task<Welcome> WelcomeAsync(IEventSocket socket, CancellationToken ct)
    {
        // The first message must arrive within 10 s and must parse as a Welcome.
        var text = await ReceiveAsync(socket, TimeSpan.FromSeconds(10), ct)
            ?? throw new IOException("no welcome from Twitch");
        return EventSubParser.Parse(text) as Welcome
            ?? throw new IOException("Twitch sent something else than a welcome");
    }

    /// <summary>Null when nothing came within the given time or the socket failed.</summary>
    private static async Task<string?> ReceiveAsync(IEventSocket socket, TimeSpan within, CancellationToken ct)
    {
        // The linked source fires on the caller's token or after the time limit, and the when
        // filter tells the two apart.
        using var quiet = CancellationTokenSource.CreateLinkedTokenSource(ct);
        quiet.CancelAfter(within);
        try { return await socket.ReceiveAsync(quiet.Token); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
        catch (WebSocketException) { return null; }
    }

    /// <summary>
    /// Sends one POST per subscription. A 401 on the first attempt fetches a fresh token and
    /// retries once, and that token is kept for the remaining subscriptions. Other failures are
    /// only reported through State, with 409 Conflict left unreported, so the session continues.
    /// </summary>
    private async Task SubscribeAsync(string sessionId, CancellationToken ct)
    {
        var access = await _token(false, ct);
        foreach (var (type, version, condition) in EventSubSubscriptions.For(_userId, _alerts, _chat))
        {
            for (var attempt = 0; attempt < 2; attempt++)
            {
                // A new request is built for each attempt because an HttpRequestMessage cannot be
                // sent twice.
                using var req = new HttpRequestMessage(HttpMethod.Post, SubscriptionsUrl);
                req.Content = new StringContent(
                    EventSubSubscriptions.Body(type, version, condition, sessionId),
                    System.Text.Encoding.UTF8, "application/json");
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
                req.Headers.Add("Client-Id", _clientId);
                using var res = await _http.SendAsync(req, ct);
                if (res.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
                {
                    access = await _token(true, ct);
                    continue;
                }
                if (!res.IsSuccessStatusCode && res.StatusCode != HttpStatusCode.Conflict)
                    State?.Invoke($"Twitch refused {type} ({(int)res.StatusCode})");
                break;
            }
        }
    }
}
