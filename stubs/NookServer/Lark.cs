// A stand-in for the Nook server's Lark import. Lark can't be had, so the import reads a small local
// export (stubs/NookServer/lark-export.json: people, direct chats and a group with their messages, pins
// and reactions) and copies it into the workspace as DMs and a private channel, chat by chat, reporting
// its progress. The Lark sign-in is a plain "allow" page on this server. Keeping in sync copies what is
// new on the chosen interval until the chosen date, and stops when asked.
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NookServer;

public static class LarkArea
{
    record ExportUser(string Id, string Name, string? Email);
    record ExportMessage(string Id, string From, DateTimeOffset At, string Text);
    record ExportReaction(string Message, string Emoji, string By);
    record ExportChat(string Id, string Type, string? With, string? Name, List<string>? Members, List<ExportMessage> Messages, List<string>? Pins, List<ExportReaction>? Reactions);
    record Export(List<ExportUser> Users, List<ExportChat> Chats);

    /// <summary>One member's import (use under state.Gate).</summary>
    class Import
    {
        public bool Connected, Running, Groups = true, Reactions = true, Syncing, Notify;
        public string? Phase, Chat, Error, Pending;
        public int ChatNumber, ChatTotal;
        public Dictionary<string, int> Counts = [];
        public List<string> Skipped = [];
        public long? Until, Every, Next, LastAt;
        public readonly Dictionary<string, int> Channels = [], Messages = [];
    }

    static readonly ConditionalWeakTable<State, Dictionary<(string, int), Import>> imports = new();

    static string File => Path.Combine(AppContext.BaseDirectory, "lark-export.json");

    /// <summary>Whether the import can be offered: the workspace record carries it as larkApp.</summary>
    public static bool Available => System.IO.File.Exists(File);

    static readonly Dictionary<string, long> Every = new() { ["hourly"] = 3_600_000, ["4h"] = 14_400_000, ["daily"] = 86_400_000 };

    static Import Of(State state, Workspace w, Member me)
    {
        var all = imports.GetValue(state, _ => []);
        if (!all.TryGetValue((w.Id, me.Id), out var i)) all[(w.Id, me.Id)] = i = new Import();
        return i;
    }

    static object View(Import i) => new
    {
        Available, i.Connected, i.Phase, Counts = new
        {
            Messages = i.Counts.GetValueOrDefault("messages"), Chats = i.Counts.GetValueOrDefault("chats"), Groups = i.Counts.GetValueOrDefault("groups"),
            Pins = i.Counts.GetValueOrDefault("pins"), Reactions = i.Counts.GetValueOrDefault("reactions"), Skipped = i.Skipped.ToList(),
        },
        i.Chat, ChatNumber = i.Running ? i.ChatNumber : (int?)null, ChatTotal = i.Running ? i.ChatTotal : (int?)null,
        i.Running, i.Error, i.Syncing, CanSync = true,
        Sync = i.Until is { } until ? new { Until = until, Every = i.Every, Next = i.Next, i.LastAt } : null,
    };

    /// <summary>The Nook user for a Lark person: the member with their email, else a placeholder member.</summary>
    static int UserFor(State state, Workspace w, Member me, Dictionary<string, ExportUser> users, string id)
    {
        if (id == "me") return me.Id;
        var u = users[id];
        if (w.Members.FirstOrDefault(m => string.Equals(m.Email, u.Email, StringComparison.OrdinalIgnoreCase)) is { } known) return known.Id;
        var email = $"{u.Id}@import.invalid";
        if (w.Members.FirstOrDefault(m => m.Email == email) is { } placeholder) return placeholder.Id;
        var added = new Member { Id = state.NextId(), Email = email, Name = u.Name, Role = "member" };
        w.Members.Add(added);
        return added.Id;
    }

    /// <summary>Copies every chat (or only what is new, when syncing) and sends the changed channels.</summary>
    static async Task Run(State state, Workspace w, Member me, Import i)
    {
        try
        {
            // Every run, including each timed sync, rereads the same local export file instead of
            // asking Lark for new messages, so a sync copies something only when that file has
            // gained message ids that i.Messages lacks.
            var export = JsonSerializer.Deserialize<Export>(await System.IO.File.ReadAllTextAsync(File), State.Json)!;
            var users = export.Users.ToDictionary(u => u.Id);
            List<ExportChat> chats;
            lock (state.Gate)
            {
                chats = export.Chats.Where(c => c.Type == "p2p" || i.Groups).ToList();
                i.Skipped = i.Groups ? [] : export.Chats.Where(c => c.Type != "p2p").Select(c => c.Name ?? c.Id).ToList();
                (i.Phase, i.ChatTotal) = ("messages", chats.Count);
            }
            foreach (var (chat, n) in chats.Select((c, n) => (c, n + 1)))
            {
                Channel c;
                var news = new List<Message>();
                List<object> people;
                lock (state.Gate)
                {
                    var known = w.Members.Count;
                    (i.Chat, i.ChatNumber) = (chat.Name ?? users.GetValueOrDefault(chat.With ?? "")?.Name, n);
                    var members = (chat.Type == "p2p" ? [chat.With!] : chat.Members ?? []).Select(id => UserFor(state, w, me, users, id)).Append(me.Id).Distinct().ToList();
                    if (!i.Channels.TryGetValue(chat.Id, out var channelId) || w.Channel(channelId) == null)
                    {
                        var dm = chat.Type == "p2p" ? w.Channels.FirstOrDefault(x => x.Kind == "dm" && x.MemberIds.Order().SequenceEqual(members.Order())) : null;
                        if (dm == null)
                            w.Channels.Add(dm = new Channel
                            {
                                Id = state.NextId(), Kind = chat.Type == "p2p" ? "dm" : "private", Name = chat.Type == "p2p" ? "" : chat.Name ?? "Lark group",
                                MemberIds = members, CreatedAt = State.Now, CreatedBy = me.Id,
                            });
                        i.Channels[chat.Id] = channelId = dm.Id;
                        i.Counts[chat.Type == "p2p" ? "chats" : "groups"] = i.Counts.GetValueOrDefault(chat.Type == "p2p" ? "chats" : "groups") + 1;
                    }
                    c = w.Channel(channelId)!;
                    foreach (var m in chat.Messages.Where(m => !i.Messages.ContainsKey(m.Id)))
                    {
                        var msg = new Message { Id = state.NextId(), ChannelId = c.Id, UserId = UserFor(state, w, me, users, m.From), Body = m.Text, CreatedAt = m.At.ToUnixTimeMilliseconds() };
                        if (i.Reactions && chat.Pins?.Contains(m.Id) == true) { (msg.PinnedAt, msg.PinnedBy) = (msg.CreatedAt, msg.UserId); i.Counts["pins"] = i.Counts.GetValueOrDefault("pins") + 1; }
                        if (i.Reactions)
                            foreach (var g in (chat.Reactions ?? []).Where(r => r.Message == m.Id).GroupBy(r => r.Emoji))
                            {
                                msg.Reactions.Add(new Reaction(g.Key, g.Select(r => UserFor(state, w, me, users, r.By)).Distinct().ToList()));
                                i.Counts["reactions"] = i.Counts.GetValueOrDefault("reactions") + g.Count();
                            }
                        w.Messages[msg.Id] = msg;
                        i.Messages[m.Id] = msg.Id;
                        i.Counts["messages"] = i.Counts.GetValueOrDefault("messages") + 1;
                        news.Add(msg);
                    }
                    people = w.Members.Skip(known).Select(m => m.View(false)).ToList();
                }
                foreach (var person in people) await state.Sockets.ToWorkspace(w.Id, new { Type = "user", User = person });
                if (news.Count > 0)
                {
                    object view;
                    lock (state.Gate) view = c.View(w, me.Id);
                    await state.Sockets.ToChannel(w.Id, c, new { Type = "channel", Channel = view });
                }
                await Task.Delay(1500);
            }
            var o = new Outbox(state, w.Id);
            lock (state.Gate)
            {
                (i.Phase, i.Chat, i.Running, i.Syncing, i.LastAt) = ("done", null, false, false, State.Now);
                if (i.Notify) ChatArea.Notify(state, w, me.Id, "import", "Lark import finished", $"{i.Counts.GetValueOrDefault("messages")} messages copied", null, o);
                i.Notify = false;
            }
            await o.Send();
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            lock (state.Gate) (i.Error, i.Running, i.Syncing, i.Notify) = (e.Message, false, false, false);
        }
    }

    static void Start(State state, Workspace w, Member me, Import i, bool syncing = false)
    {
        lock (state.Gate)
        {
            if (i.Running) return;
            (i.Running, i.Syncing, i.Error) = (true, syncing, null);
        }
        _ = Task.Run(() => Run(state, w, me, i));
    }

    static string? SaveSync(Import i, JsonObject body)
    {
        if (!DateTimeOffset.TryParse((string?)body["until"], out var until)) return "Choose the date to keep copying until.";
        if (!Every.TryGetValue((string?)body["every"] ?? "", out var every)) return "Choose how often to copy.";
        if (until.ToUnixTimeMilliseconds() <= State.Now) return "Choose a date after today.";
        (i.Until, i.Every, i.Next) = (until.ToUnixTimeMilliseconds(), every, State.Now + every);
        return null;
    }

    public static void Map(WebApplication app, State state)
    {
        var all = imports.GetValue(state, _ => []);

        // Copies what's new for every import whose sync is due, and ends syncs past their date.
        var ticker = new Timer(_ =>
        {
            List<(Workspace, Member, Import)> due = [];
            lock (state.Gate)
                foreach (var ((ws, id), i) in all)
                {
                    if (i.Until is not { } until || i.Next > State.Now || i.Running) continue;
                    if (State.Now > until) { (i.Until, i.Every, i.Next) = (null, null, null); continue; }
                    i.Next = State.Now + i.Every;
                    if (state.Workspace(ws) is { } w && w.User(id) is { } me) due.Add((w, me, i));
                }
            foreach (var (w, me, i) in due) Start(state, w, me, i, syncing: true);
        }, null, 1000, 1000);
        app.Lifetime.ApplicationStopping.Register(() => ticker.Dispose());

        app.MapGet("/api/w/{ws}/lark/dms", (HttpContext ctx, string ws) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            lock (state.Gate) return Results.Json(View(Of(state, w, me)), State.Json);
        });

        // Answers with the Lark sign-in page; allowing it there starts the copy.
        app.MapPost("/api/w/{ws}/lark/dms/start", (HttpContext ctx, string ws, JsonObject body) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            if (!System.IO.File.Exists(File)) return State.Error(503, "Lark import isn't set up on this server.");
            lock (state.Gate)
            {
                var i = Of(state, w, me);
                if (i.Running) return State.Error(409, "An import is already running.");
                (i.Groups, i.Reactions) = ((bool?)body["groups"] ?? true, (bool?)body["reactions"] ?? true);
                if (body["sync"] is JsonObject sync && SaveSync(i, sync) is { } bad) return State.Error(400, bad);
                i.Pending = Guid.NewGuid().ToString("N");
                return Results.Json(new { Url = $"{ctx.Request.Scheme}://{ctx.Request.Host}/lark/authorize/{w.Id}/{me.Id}/{i.Pending}" }, State.Json);
            }
        });

        app.MapGet("/lark/authorize/{ws}/{user:int}/{code}", (string ws, int user, string code) =>
            AccountArea.Page("Lark (stand-in)", "<p>Allow Nook to copy your Lark chats?</p>" +
                $"<form method=post action='/lark/authorize/{ws}/{user}/{code}'><button>Allow</button></form>"));

        // Allowing only compares the code with i.Pending and marks the import connected. Unlike an
        // OAuth sign-in, no authorization code is exchanged and no Lark token is kept. Connected
        // is never set back to false, so it stays true for as long as this in-memory state lives.
        app.MapPost("/lark/authorize/{ws}/{user:int}/{code}", (string ws, int user, string code) =>
        {
            Workspace? w;
            Member? me;
            Import? i = null;
            lock (state.Gate)
            {
                w = state.Workspace(ws);
                me = w?.User(user);
                if (w != null && me != null && Of(state, w, me) is { Pending: { } p } found && p == code) { i = found; (i.Pending, i.Connected, i.Notify) = (null, true, true); }
            }
            if (i == null) return AccountArea.Page("Lark (stand-in)", "<p>This link has expired. Start again in Nook.</p>", 410);
            Start(state, w!, me!, i);
            return AccountArea.Page("Lark (stand-in)", "<p>Copying your chats. You can go back to Nook.</p>");
        });

        app.MapPost("/api/w/{ws}/lark/dms/background", (HttpContext ctx, string ws, JsonObject body) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            var i = Of(state, w, me);
            lock (state.Gate)
            {
                if (!i.Connected) return State.Error(400, "Sign in to Lark first.");
                (i.Groups, i.Reactions, i.Notify) = ((bool?)body["groups"] ?? i.Groups, (bool?)body["reactions"] ?? i.Reactions, true);
            }
            if (i.Phase != "done") Start(state, w, me, i);
            lock (state.Gate) return Results.Json(View(i), State.Json);
        });

        app.MapPost("/api/w/{ws}/lark/dms/sync", (HttpContext ctx, string ws, JsonObject body) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            lock (state.Gate)
            {
                var i = Of(state, w, me);
                if ((bool?)body["stop"] == true) (i.Until, i.Every, i.Next) = (null, null, null);
                else if (SaveSync(i, body) is { } bad) return State.Error(400, bad);
                return Results.Json(View(i), State.Json);
            }
        });
    }
}
