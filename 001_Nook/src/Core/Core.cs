/*
 * Turns the server's direct-chat import status into progress values and localized text, maps sync
 * intervals to labels, and keeps a WebSocket to a workspace open so it can raise parsed events.
 * LarkDmStatus derives everything from nullable fields, falling back to zero, false or empty text.
 * Live runs a reconnect loop that Start begins and Stop ends. Each received JSON message with a
 * "type" property goes to Event, Connected reports every connect and drop, and Reconnected fires
 * only after the first successful connection. Send writes through whichever socket the loop
 * created last.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace Nook.Core;

// ───────────────────────────────────────────── direct-chat import status ─────────────────────────────────────────────
public record LarkDmStatus(
    bool? Available,
    bool? Connected,
    int? Found,
    int? Prepared,
    string? Phase,
    LarkCounts? Counts,
    string? Chat,
    int? ChatNumber,
    int? ChatTotal,
    bool? Running,
    string? Error,
    bool? Syncing,
    LarkSyncInfo? Sync,
    bool? CanSync)
{
    public bool IsRunning => Running ?? false;

    public bool IsDone => Phase == "done";

    /// <summary>
    /// An import counts as unfinished when it is connected, has a phase other than "done", and is
    /// not running, as after a stop partway through.
    /// </summary>
    public bool Unfinished => (Connected ?? false) && Phase != null && Phase != "done" && !IsRunning;

    /// <summary>
    /// During "messages", progress runs from 0.05 toward 0.98 by chats already finished. For
    /// example, ChatNumber 3 of ChatTotal 5 gives 0.05 + 0.93 * 2/5 = 0.422. Math.Max keeps a
    /// ChatTotal of 0 from dividing by zero. Every other phase shows a fixed 0.03.
    /// </summary>
    public double Value => Phase == "messages"
        ? 0.05 + 0.93 * ((double)((ChatNumber ?? 1) - 1) / Math.Max(1, ChatTotal ?? 1))
        : 0.03;

    public string PhaseText
    {
        get
        {
            var counts = Counts ?? new LarkCounts(null, null, null, null, null, null, null);
            // The checks run in order: copying messages, then setting up once Prepared is known,
            // then the count found so far, then plain finding.
            if (Phase == "messages")
                return L.T("import.myLark.copying",
                    ("chat", Chat ?? ""),
                    ("number", ChatNumber ?? 0),
                    ("total", ChatTotal ?? 0),
                    ("count", counts.Messages ?? 0));
            if (Prepared is int done)
                return L.T("import.myLark.settingUp", ("done", done), ("total", Found ?? 0));
            if (Found is int found && found > 0)
                return L.T("import.myLark.findingSoFar", ("count", found));
            return L.T("import.myLark.finding");
        }
    }

    public string DoneText
    {
        get
        {
            var counts = Counts ?? new LarkCounts(null, null, null, null, null, null, null);
            // The suffix picks one of four templates. With pins and reactions both nonzero the key
            // is "import.myLark.donePinsReactions". With neither it is "import.myLark.done".
            var key = "import.myLark.done"
                + ((counts.Pins ?? 0) > 0 ? "Pins" : "")
                + ((counts.Reactions ?? 0) > 0 ? "Reactions" : "");
            var chats = L.T("import.count.directChats", ("count", counts.Chats ?? 0));
            // Groups are mentioned only when their count is nonzero. Otherwise the source is just
            // the direct-chat count.
            var source = (counts.Groups ?? 0) > 0
                ? L.T("import.myLark.chatsAndGroups",
                    ("chats", chats),
                    ("groups", L.T("import.count.groups", ("count", counts.Groups ?? 0))))
                : chats;
            return L.T(key,
                ("messages", L.T("import.count.messages", ("count", counts.Messages ?? 0))),
                ("source", source),
                ("pins", L.T("import.count.pinned", ("count", counts.Pins ?? 0))),
                ("reactions", L.T("import.count.reactions", ("count", counts.Reactions ?? 0))));
        }
    }

    public string UnfinishedText
    {
        get
        {
            var counts = Counts ?? new LarkCounts(null, null, null, null, null, null, null);
            var error = Error;
            var head = error != null
                ? L.T("import.myLark.stopped", ("error", error))
                : L.T("import.myLark.unfinished");
            // With a known chat total the tail names the chat position. Without one it gives only
            // the message count.
            var tail = (ChatTotal ?? 0) > 0
                ? L.T("import.myLark.copiedChat",
                    ("count", counts.Messages ?? 0),
                    ("number", ChatNumber ?? 0),
                    ("total", ChatTotal ?? 0))
                : L.T("import.myLark.copied", ("count", counts.Messages ?? 0));
            return head + " " + tail;
        }
    }
}

public static class LarkEvery
{
    public static string Label(string id) => L.T(id switch
    {
        "hourly" => "import.sync.hourly",
        "4h" => "import.sync.every4h",
        _ => "import.sync.daily",
    });

    /// <summary>
    /// Milliseconds map to an interval id. Up to 3,600,000 (one hour) is hourly, up to 14,400,000
    /// (four hours) is "4h", and anything larger is daily. For example, 7.2e6 gives "4h".
    /// </summary>
    public static string Of(double ms) =>
        ms <= 3.6e6 ? "hourly" : ms <= 1.44e7 ? "4h" : "daily";

    public static readonly string[] All = ["daily", "4h", "hourly"];
}

// ───────────────────────────────────────────── live workspace events ─────────────────────────────────────────────
public class Live
{
    Api api;
    string workspaceId;
    /// <summary>
    /// Cancelling this token ends a pending ConnectAsync or ReceiveAsync and stops the loop before
    /// its next attempt.
    /// </summary>
    CancellationTokenSource stop;
    /// <summary>
    /// A new socket replaces this one on each loop attempt, and Send and the ping timer use
    /// whichever is current.
    /// </summary>
    ClientWebSocket? socket;

    public Live(Api api, string workspaceId)
    {
        this.api = api;
        this.workspaceId = workspaceId;
        stop = new CancellationTokenSource();
    }

    public event Action<string, JsonElement>? Event;
    public event Action<bool>? Connected;
    public event Action? Reconnected;

    /// <summary>
    /// The loop runs without being awaited, and Run catches its own failures.
    /// </summary>
    public void Start() => _ = Run();

    public void Stop()
    {
        stop.Cancel();
        try { socket?.Abort(); } catch { }
    }

    async Task Run()
    {
        // The retry delay doubles in seconds: 1, 2, 4, 8, 16, then stays at 30. It resets to 1
        // after each successful connect.
        var delay = 1;
        var first = true;
        while (!stop.IsCancellationRequested)
        {
            try
            {
                socket = new ClientWebSocket();
                var session = api.SessionCookie;
                if (session != null)
                    socket.Options.SetRequestHeader("Cookie", "nook_session=" + session);
                // An https base becomes wss and any other scheme becomes ws, on the workspace's
                // /ws path.
                var uri = new UriBuilder(api.Base)
                {
                    Scheme = api.Base.Scheme == "https" ? "wss" : "ws",
                    Path = "/api/w/" + workspaceId + "/ws",
                };
                await socket.ConnectAsync(uri.Uri, stop.Token);
                Connected?.Invoke(true);
                if (!first) Reconnected?.Invoke();
                first = false;
                delay = 1;

                // keep-alive: the server answers "pong", which is dropped below
                using var ping = new Timer(_ =>
                {
                    try
                    {
                        socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes("ping")),
                            WebSocketMessageType.Text, true, default);
                    }
                    catch { }
                }, null, 25000, 25000);

                // A message can arrive in several frames, so the text builds up until EndOfMessage
                // and is then handled as one string.
                var buffer = new byte[65536];
                var message = new StringBuilder();
                while (socket.State == WebSocketState.Open && !stop.IsCancellationRequested)
                {
                    var received = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), stop.Token);
                    if (received.MessageType == WebSocketMessageType.Close) break;
                    message.Append(Encoding.UTF8.GetString(buffer, 0, received.Count));
                    if (!received.EndOfMessage) continue;
                    var text = message.ToString();
                    message.Clear();
                    if (text == "pong") continue;
                    try
                    {
                        using var document = JsonDocument.Parse(text);
                        // Messages without "type" are dropped, and so is any JSON that fails to
                        // parse. Clone keeps the element valid after the document is disposed.
                        if (document.RootElement.TryGetProperty("type", out var type))
                            Event?.Invoke(type.GetString() ?? "", document.RootElement.Clone());
                    }
                    catch { }
                }
            }
            catch { }

            // This is raised after every failed connect or dropped connection as well as on Stop.
            Connected?.Invoke(false);
            if (stop.IsCancellationRequested) break;
            await Task.Delay(TimeSpan.FromSeconds(delay));
            delay = Math.Min(delay * 2, 30);
        }
    }

    public void Send(object payload)
    {
        try
        {
            // The send is not awaited, so Send returns before the message is written. Nothing is
            // sent before the first socket exists.
            socket?.SendAsync(new ArraySegment<byte>(JsonSerializer.SerializeToUtf8Bytes<object>(payload, Json.Options)),
                WebSocketMessageType.Text, true, default);
        }
        catch { }
    }
}

// ───────────────────────────────────────────── mail templates ─────────────────────────────────────────────
public record MailTemplate(int Id, string Name, string Body);
