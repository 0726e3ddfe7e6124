// A stand-in for the Nook server: calls, and the Zoom and Google Meet services.
// A call is the page /call/{ws}/{channel}; its media (WebRTC) isn't rebuilt: the page joins the call
// when it loads and its Leave button leaves and goes to /call/ended. The server keeps each channel's
// call (who is in it, since when), sends call / call_ended / call_error to the channel's members and
// posts the call record when the call ends. Zoom (/api/zoom/*) and Google Meet (/google/meet) are
// outside services: here a Zoom account per Nook account (connected until disconnected) whose meetings
// carry zoom.us join links and SDK tickets signed by this server, and Meet links on this host.
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NookServer;

public class CallPart
{
    public string ConnId { get; set; } = "";
    public int UserId { get; set; }
    public long JoinedAt { get; set; }
    public JsonObject Media { get; set; } = [];
}

public class LiveCall
{
    public string WorkspaceId { get; set; } = "";
    public int ChannelId { get; set; }
    public int CallerId { get; set; }
    public long StartedAt { get; set; }
    public List<CallPart> Participants { get; } = [];
    /// <summary>Someone other than the caller joined at some point.</summary>
    public bool Answered { get; set; }

    public object View() => new { ChannelId, Participants = Participants.ToList(), StartedAt };
}

public record ZoomMeetingRecord(string Id, string Topic, string Password, int HostAccountId, long? Start, int Minutes);

public static class CallsArea
{
    class Data
    {
        public readonly List<LiveCall> Calls = [];
        public readonly HashSet<int> ZoomOff = [];
        public readonly Dictionary<string, ZoomMeetingRecord> Zoom = [];
        public readonly Dictionary<string, int> Meets = [];
        public readonly byte[] SdkSecret = RandomNumberGenerator.GetBytes(32);
    }

    static readonly ConditionalWeakTable<State, Data> all = new();
    static Data Of(State state) => all.GetValue(state, _ => new Data());

    /// <summary>The account's Zoom is connected (it is until disconnected).</summary>
    public static bool ZoomConnected(State state, int accountId) { lock (state.Gate) return !Of(state).ZoomOff.Contains(accountId); }

    public static void SetZoomConnected(State state, int accountId, bool on)
    {
        lock (state.Gate) { if (on) Of(state).ZoomOff.Remove(accountId); else Of(state).ZoomOff.Add(accountId); }
    }

    static string H(string? s) => WebUtility.HtmlEncode(s ?? "");

    static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Adds the user to the channel's call (starting it), or null with the error; the caller sends the events.</summary>
    static (LiveCall Call, CallPart Part)? Join(State state, Workspace w, Member me, int channelId, bool video, out string error)
    {
        error = "You can't join a call in this conversation.";
        lock (state.Gate)
        {
            var c = w.Channel(channelId);
            if (c == null || !c.MemberIds.Contains(me.Id)) return null;
            error = "This conversation is archived.";
            if (c.Archived == true) return null;
            var calls = Of(state).Calls;
            var call = calls.FirstOrDefault(x => x.WorkspaceId == w.Id && x.ChannelId == channelId);
            if (call == null) calls.Add(call = new LiveCall { WorkspaceId = w.Id, ChannelId = channelId, CallerId = me.Id, StartedAt = State.Now });
            var part = new CallPart
            {
                ConnId = B64Url(RandomNumberGenerator.GetBytes(9)), UserId = me.Id, JoinedAt = State.Now,
                Media = new JsonObject { ["audio"] = true, ["video"] = video },
            };
            call.Participants.Add(part);
            if (me.Id != call.CallerId) call.Answered = true;
            return (call, part);
        }
    }

    /// <summary>Takes the connection out of its call; the last one out ends it and posts the record.</summary>
    static async Task Leave(State state, Workspace w, LiveCall call, string connId)
    {
        Channel? c;
        Message? record = null;
        object view;
        lock (state.Gate)
        {
            if (call.Participants.RemoveAll(p => p.ConnId == connId) == 0) return;
            c = w.Channel(call.ChannelId);
            view = call.View();
            if (call.Participants.Count == 0)
            {
                Of(state).Calls.Remove(call);
                var now = State.Now;
                record = new Message
                {
                    Id = state.NextId(), ChannelId = call.ChannelId, UserId = call.CallerId, CreatedAt = now, Kind = "call",
                    Call = new JsonObject
                    {
                        ["status"] = call.Answered ? "answered" : "missed", ["callerId"] = call.CallerId,
                        ["startedAt"] = call.StartedAt, ["endedAt"] = now, ["duration"] = (int)((now - call.StartedAt) / 1000),
                    },
                };
                w.Messages[record.Id] = record;
            }
        }
        if (c == null) return;
        await state.Sockets.ToChannel(w.Id, c, new { Type = "call", Call = view });
        if (record == null) return;
        await state.Sockets.ToChannel(w.Id, c, new { Type = "call_ended", ChannelId = call.ChannelId });
        await state.Sockets.ToChannel(w.Id, c, new { Type = "message", Message = record });
    }

    static LiveCall? Find(State state, string ws, int channelId)
    {
        lock (state.Gate) return Of(state).Calls.FirstOrDefault(x => x.WorkspaceId == ws && x.ChannelId == channelId);
    }

    const string Script = """
        <script>
        const api = location.pathname.replace(/^\/call\/([^/]+)\/(\d+).*/, '/api/w/$1/calls/$2');
        let conn = null;
        async function show() {
          const r = await fetch(api); if (!r.ok) return;
          const c = await r.json();
          document.getElementById('who').textContent = (c.participants || []).length + ' in the call';
        }
        async function join() {
          const r = await fetch(api + '/join', { method: 'POST', headers: { 'Content-Type': 'application/json' },
            body: JSON.stringify({ video: new URLSearchParams(location.search).get('video') === '1' }) });
          const j = await r.json();
          if (!r.ok) { document.getElementById('who').textContent = j.error; return; }
          conn = j.connId; show(); setInterval(show, 2000);
        }
        async function leave() {
          if (conn) await fetch(api + '/leave', { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify({ connId: conn }) });
          conn = null; location.href = '/call/ended';
        }
        addEventListener('pagehide', () => { if (conn) navigator.sendBeacon(api + '/leave', new Blob([JSON.stringify({ connId: conn })], { type: 'application/json' })); });
        join();
        </script>
        """;

    public static void Map(WebApplication app, State state)
    {
        var data = Of(state);
        state.BootstrapExtras.Add((w, me, snapshot) =>
            snapshot["calls"] = JsonSerializer.SerializeToNode(data.Calls
                .Where(c => c.WorkspaceId == w.Id && w.Channel(c.ChannelId)?.MemberIds.Contains(me.Id) == true)
                .Select(c => c.View()).ToList(), State.Json));

        // The call page. The system browser has no session of the app, so it signs in first.
        app.MapGet("/call/{ws}/{channel:int}", (HttpContext ctx, string ws, int channel) =>
        {
            if (state.AccountOf(ctx) is null)
                return AccountArea.Page("Sign in to join the call", AccountArea.SignInForm(ctx.Request.Path + ctx.Request.QueryString));
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member _)) return error;
            string name;
            lock (state.Gate) name = w.Channel(channel)?.Name ?? "";
            return AccountArea.Page("Call", $"<p>#{H(name)} — voice and video aren't part of this stand-in.</p><p id=who>Joining…</p>" +
                "<button onclick='leave()'>Leave</button>" + Script);
        });

        app.MapPost("/call/{ws}/{channel:int}", async (HttpContext ctx, string ws, int channel) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            if (AccountArea.CheckForm(state, form, out var error) is not { } a)
                return AccountArea.Page("Sign in to join the call", AccountArea.SignInForm(ctx.Request.Path + ctx.Request.QueryString, error), 401);
            AccountArea.SignIn(ctx, state, a.Id);
            return Results.Redirect(ctx.Request.Path + ctx.Request.QueryString);
        });

        app.MapGet("/call/ended", () => AccountArea.Page("Call ended", "<p>You left the call.</p>"));

        app.MapGet("/api/w/{ws}/calls/{channel:int}", (HttpContext ctx, string ws, int channel) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            lock (state.Gate)
            {
                if (w.Channel(channel)?.MemberIds.Contains(me.Id) != true) return State.Error(404, "Conversation not found.");
                return Results.Json(Find(state, ws, channel)?.View() ?? new { ChannelId = channel, Participants = Array.Empty<object>(), StartedAt = (long?)null }, State.Json);
            }
        });

        app.MapPost("/api/w/{ws}/calls/{channel:int}/join", async (HttpContext ctx, string ws, int channel, JsonObject? body) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            if (Join(state, w, me, channel, (bool?)body?["video"] == true, out var why) is not { } joined)
            {
                await state.Sockets.ToUser(w.Id, me.Id, new { Type = "call_error", Message = why });
                return State.Error(403, why);
            }
            var (call, part) = joined;
            object view;
            Channel c;
            lock (state.Gate) { view = call.View(); c = w.Channel(channel)!; }
            await state.Sockets.ToChannel(w.Id, c, new { Type = "call", Call = view });
            return Results.Json(new { part.ConnId, Call = view }, State.Json);
        });

        app.MapPost("/api/w/{ws}/calls/{channel:int}/leave", async (HttpContext ctx, string ws, int channel, JsonObject body) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            var conn = (string?)body["connId"] ?? "";
            var call = Find(state, ws, channel);
            bool mine;
            lock (state.Gate) mine = call?.Participants.Any(p => p.ConnId == conn && p.UserId == me.Id) == true;
            if (!mine) return State.Error(404, "You're not in this call.");
            await Leave(state, w, call!, conn);
            return Results.Json(new { Ok = true }, State.Json);
        });

        // ---- Zoom ----

        app.MapGet("/api/zoom/status", (HttpContext ctx) =>
            state.AccountOf(ctx) is not { } a ? State.Error(401, "You are signed out.")
            : Results.Json(new { Available = true, Connected = ZoomConnected(state, a.Id), a.Name, a.Email }, State.Json));

        app.MapPost("/api/zoom/disconnect", (HttpContext ctx) =>
        {
            if (state.AccountOf(ctx) is not { } a) return State.Error(401, "You are signed out.");
            SetZoomConnected(state, a.Id, false);
            return Results.Json(new { Ok = true }, State.Json);
        });

        app.MapPost("/api/zoom/meetings", (HttpContext ctx, JsonObject body) =>
        {
            if (state.AccountOf(ctx) is not { } a) return State.Error(401, "You are signed out.");
            if (!ZoomConnected(state, a.Id)) return State.Error(400, "Connect Zoom first.");
            // Meetings exist only in this server's memory and no Zoom API is called, so the
            // zoom.us join link points to a meeting that Zoom never created. A meeting made
            // through Zoom's API would open there.
            var id = (10_000_000_000 + RandomNumberGenerator.GetInt32(int.MaxValue) * 3L).ToString();
            var password = Convert.ToHexString(RandomNumberGenerator.GetBytes(3)).ToLowerInvariant();
            var topic = ((string?)body["topic"] ?? "").Trim() is { Length: > 0 } t ? t : "Zoom meeting";
            lock (state.Gate) data.Zoom[id] = new ZoomMeetingRecord(id, topic, password, a.Id, (long?)body["start"], (int?)body["minutes"] ?? 30);
            return Results.Json(new { Meeting = new { Id = id, Topic = topic, JoinUrl = $"https://zoom.us/j/{id}?pwd={password}", Password = password } }, State.Json);
        });

        // A Meeting SDK ticket (JWT, HS256 with this server's key); the host gets role 1 and a zak.
        app.MapPost("/api/zoom/sdk", (HttpContext ctx, JsonObject body) =>
        {
            if (state.AccountOf(ctx) is not { } a) return State.Error(401, "You are signed out.");
            var number = (string?)body["meetingNumber"] ?? "";
            ZoomMeetingRecord? m;
            lock (state.Gate) m = data.Zoom.GetValueOrDefault(number);
            if (m == null) return State.Error(404, "This Zoom meeting doesn't exist.");
            var host = m.HostAccountId == a.Id && ZoomConnected(state, a.Id);
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string Part(object o) => B64Url(JsonSerializer.SerializeToUtf8Bytes(o));
            var unsigned = Part(new { alg = "HS256", typ = "JWT" }) + "." +
                Part(new { appKey = "nook-stub", mn = number, role = host ? 1 : 0, iat = now, exp = now + 7200, tokenExp = now + 7200 });
            // The HMAC key is random bytes made for each State, not an app's Meeting SDK secret,
            // and appKey is a fixed name. Zoom's Meeting SDK checks a signature only against the
            // secret of the app it names, so it would reject this ticket.
            var signature = unsigned + "." + B64Url(HMACSHA256.HashData(data.SdkSecret, Encoding.ASCII.GetBytes(unsigned)));
            // The zak here is random bytes, whereas a real Zoom access key is issued by Zoom's API
            // for the host's user. This value would not let the host start the meeting on Zoom.
            return Results.Json(new
            {
                Signature = signature, MeetingNumber = number, Role = host ? 1 : 0,
                Zak = host ? B64Url(RandomNumberGenerator.GetBytes(24)) : null,
                UserName = a.Name, UserEmail = a.Email,
            }, State.Json);
        });

        // ---- Google Meet: a meeting link on this host ----

        app.MapPost("/api/w/{ws}/google/meet", (HttpContext ctx, string ws) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace _, Member me)) return error;
            var code = string.Join("-", new[] { 3, 4, 3 }.Select(n => new string(Enumerable.Range(0, n).Select(_ => (char)('a' + RandomNumberGenerator.GetInt32(26))).ToArray())));
            lock (state.Gate) data.Meets[code] = me.Id;
            return Results.Json(new { Url = $"{ctx.Request.Scheme}://{ctx.Request.Host}/meet/{code}", Code = code }, State.Json);
        });

        app.MapGet("/meet/{code}", (string code) =>
        {
            bool known;
            lock (state.Gate) known = data.Meets.ContainsKey(code);
            return known ? AccountArea.Page("Meeting " + code, "<p>Google Meet isn't part of this stand-in; this page stands for the meeting room.</p>")
                : AccountArea.Page("Nook", "<p>No such meeting.</p>", 404);
        });
    }
}
