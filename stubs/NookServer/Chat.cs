// A stand-in for the Nook server: chat (/api/w/{ws}/channels, /dms, /messages, /search, /saved,
// /needs-you, /reminders, /scheduled, /notifications) kept in memory — channels and direct messages,
// their icons and who may post, pin, add people or share files, combining one into another,
// messages and threads, edits, deletes, reactions, pins, saves, marks (an action adds its owner's
// task), forwards, reminders and scheduled sends that fire on time, and the websocket events
// (message, message_update, channel, read, read_receipt, typing, saved, scheduled, notification) to
// the members concerned.
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace NookServer;

public record ScheduledSend(int Id, string WorkspaceId, int UserId, int ChannelId, int? ParentId, string Body,
    List<string> FileIds, bool Announcement, long SendAt, string? Error = null)
{
    /// <summary>The client's ScheduledItem.</summary>
    public object View() => new { Id, ChannelId, ParentId, Body, SendAt, Announcement = Announcement ? true : (bool?)null, FileCount = FileIds.Count, Error };
}

public record Reminder(int Id, string WorkspaceId, int UserId, int MessageId, long At)
{
    public object View() => new { Id, MessageId, At };
}

/// <summary>The client's AppNotification; Link holds channelId, messageId, parentId or eventId.</summary>
public record Notice(int Id, string WorkspaceId, int UserId, string Kind, string? Title, string? Body, long At, object? Link);

public class ChatData
{
    public Dictionary<(string, int), HashSet<int>> Saved { get; } = [];
    public List<ScheduledSend> Scheduled { get; } = [];
    public List<Reminder> Reminders { get; } = [];
    public List<Notice> Notices { get; } = [];
    /// <summary>(workspace, user) → notifications not yet seen.</summary>
    public Dictionary<(string, int), int> Unseen { get; } = [];
    public Dictionary<int, Timer> Timers { get; } = [];
}

/// <summary>Events gathered under the state's lock and sent once it is released.</summary>
public class Outbox(State state, string workspaceId)
{
    readonly List<(List<int> To, JsonNode Payload)> items = [];

    /// <summary>Takes a copy of the payload now, so later changes don't leak into it.</summary>
    public void To(IEnumerable<int> users, object payload)
        => items.Add((users.ToList(), JsonSerializer.SerializeToNode(payload, State.Json)!));

    /// <summary>The channel as each of its members (and anyone just removed) sees it.</summary>
    public void Channel(Workspace w, Channel c, params int[] alsoTo)
    {
        foreach (var uid in c.MemberIds.Concat(alsoTo).Distinct().ToList())
            To([uid], new { Type = "channel", Channel = c.View(w, uid) });
    }

    public Task Send() => Task.WhenAll(items.Select(i => state.Sockets.ToUsers(workspaceId, i.To, i.Payload)));
}

public static class ChatArea
{
    const int PageSize = 50;
    static readonly ConditionalWeakTable<State, ChatData> stores = new();

    static ChatData Of(State state) => stores.GetValue(state, _ => new());

    static HashSet<int> SavedOf(ChatData d, Workspace w, Member me)
        => d.Saved.TryGetValue((w.Id, me.Id), out var s) ? s : d.Saved[(w.Id, me.Id)] = [];

    static bool IsAdmin(Member m) => m.Role is "owner" or "admin";

    static bool CanManage(Channel c, Member me)
        => c.Kind != "dm" && (IsAdmin(me) || c.CreatedBy == me.Id || (me.Role == "manager" && c.MemberIds.Contains(me.Id)));

    /// <summary>From a channel they can't manage, a member may move only their own messages elsewhere.</summary>
    static bool OnlyMine(Channel c, Member me) => c.Kind != "dm" && !CanManage(c, me);

    /// <summary>Members read their channels; anyone may look into a public one.</summary>
    static bool Sees(Channel c, Member me) => c.MemberIds.Contains(me.Id) || c.Kind == "public";

    static IResult Ok(object payload) => Results.Json(payload, State.Json);

    static IResult Page(IEnumerable<Message> list, bool? hasMore = null) => Ok(new { Messages = list.ToList(), HasMore = hasMore });

    static int Int(JsonNode? n) => n is JsonValue v && v.TryGetValue<int>(out var i) ? i : 0;

    static List<int> Ints(JsonNode? n) => n is JsonArray a ? a.Select(Int).Where(i => i != 0).Distinct().ToList() : [];

    static List<string> Strings(JsonNode? n) => n is JsonArray a ? a.Select(x => (string?)x).OfType<string>().ToList() : [];

    /// <summary>The body with mentions spelled out, for search and previews.</summary>
    static string Plain(State state, Workspace w, string body)
        => Regex.Replace(body, @"<@(\d+)>|<!g:(\d+)>", m => "@" + (m.Groups[1].Success ? w.User(int.Parse(m.Groups[1].Value))?.Name ?? "someone"
            : AdminArea.GroupHandle(state, w, int.Parse(m.Groups[2].Value)) ?? "group"));

    /// <summary>Who the groups a body mentions (<!g:id>) hold, or null when it mentions none.</summary>
    static List<int>? GroupMembers(State state, Workspace w, string body)
    {
        var ids = Regex.Matches(body, @"<!g:(\d+)>").SelectMany(m => AdminArea.GroupMembers(state, w, int.Parse(m.Groups[1].Value))).Distinct().ToList();
        return ids.Count == 0 ? null : ids;
    }

    /// <summary>A reply changed: the thread root's count, last reply time and repliers follow.</summary>
    static void Recount(Workspace w, Message root)
    {
        var replies = w.Messages.Values.Where(m => m.ParentId == root.Id && m.Deleted != true).ToList();
        root.ReplyCount = replies.Count == 0 ? null : replies.Count;
        root.LastReplyAt = replies.LastOrDefault()?.CreatedAt;
        root.ReplyUserIds = replies.Count == 0 ? null : replies.Select(m => m.UserId).Distinct().ToList();
    }

    /// <summary>Posts a message as the member, or says why it can't be posted.</summary>
    static (Message? Posted, IResult? Refused, string? Why) Post(State state, Workspace w, Member me, Channel c, string body, int? parentId,
        List<string> fileIds, bool announcement, Outbox o, JsonObject? forward = null, List<FileRef>? carried = null)
    {
        (Message?, IResult?, string?) No(int status, string why) => (null, State.Error(status, why), why);
        if (!c.MemberIds.Contains(me.Id)) return No(403, "You're not in this conversation.");
        if (c.Archived == true) return No(403, "This channel is archived.");
        if (c.PostPolicy == "managers" && !CanManage(c, me)) return No(403, "Only managers can post in this channel.");
        body = body.Trim();
        var files = FilesArea.FindAll(state, w.Id, fileIds, out _);
        if (files == null) return No(400, "A file is missing; attach it again.");
        files.AddRange(carried ?? []);
        if (files.Count > 0 && c.AllowFiles == false && !CanManage(c, me)) return No(403, "Files can't be shared in this channel.");
        if (body.Length == 0 && files.Count == 0 && forward == null) return No(400, "A message needs text or a file.");
        Message? root = null;
        if (parentId is int pid && (!w.Messages.TryGetValue(pid, out root) || root.ChannelId != c.Id || root.ParentId != null || root.Deleted == true))
            return No(404, "That thread is gone.");
        if (announcement && !(CanManage(c, me) || (c.Kind != "dm" && me.Role == "manager")))
            return No(403, "Only managers can send announcements here.");
        var m = new Message
        {
            Id = state.NextId(), ChannelId = c.Id, UserId = me.Id, ParentId = parentId, Body = body, CreatedAt = State.Now,
            Kind = announcement ? "announcement" : "message", Files = files, Forward = forward,
            GroupMemberIds = GroupMembers(state, w, body),
        };
        w.Messages[m.Id] = m;
        if (root == null) c.Reads[me.Id] = m.Id;
        o.To(c.MemberIds, new { Type = "message", Message = m });
        if (root != null)
        {
            Recount(w, root);
            o.To(c.MemberIds, new { Type = "message_update", Message = root });
        }
        return (m, null, null);
    }

    /// <summary>Adds a notification for a member and pushes it; for any area (take state.Gate).</summary>
    public static void Notify(State state, Workspace w, int userId, string kind, string? title, string? body, object? link, Outbox o)
    {
        var d = Of(state);
        var n = new Notice(state.NextId(), w.Id, userId, kind, title, body, State.Now, link);
        d.Notices.Add(n);
        d.Unseen[(w.Id, userId)] = d.Unseen.GetValueOrDefault((w.Id, userId)) + 1;
        o.To([userId], new { Type = "notification", Notification = View(n) });
    }

    static object View(Notice n) => new { n.Id, n.Kind, n.Title, n.Body, n.At, n.Link };

    static List<object> ScheduledOf(ChatData d, Workspace w, Member me)
        => d.Scheduled.Where(s => s.WorkspaceId == w.Id && s.UserId == me.Id).OrderBy(s => s.SendAt).Select(s => s.View()).ToList();

    static List<object> RemindersOf(ChatData d, Workspace w, Member me)
        => d.Reminders.Where(r => r.WorkspaceId == w.Id && r.UserId == me.Id).OrderBy(r => r.At).Select(r => r.View()).ToList();

    /// <summary>Runs once the time comes; a timer can't wait past about 49 days, so it waits again.</summary>
    static void At(State state, int id, long at, Action due)
    {
        var d = Of(state);
        var wait = Math.Clamp(at - State.Now, 0, 4_000_000_000L);
        var t = new Timer(_ => { if (State.Now >= at) due(); else At(state, id, at, due); }, null, TimeSpan.FromMilliseconds(wait), Timeout.InfiniteTimeSpan);
        lock (state.Gate)
        {
            if (d.Timers.Remove(id, out var old)) old.Dispose();
            d.Timers[id] = t;
        }
    }

    static void Stop(ChatData d, int id)
    {
        if (d.Timers.Remove(id, out var t)) t.Dispose();
    }

    /// <summary>A scheduled send whose time has come: posted, or kept with the reason it failed.</summary>
    static void Deliver(State state, int id)
    {
        var d = Of(state);
        Outbox? o = null;
        lock (state.Gate)
        {
            Stop(d, id);
            var s = d.Scheduled.FirstOrDefault(x => x.Id == id);
            var w = s == null ? null : state.Workspace(s.WorkspaceId);
            if (s == null || w == null) return;
            o = new Outbox(state, w.Id);
            var me = w.User(s.UserId);
            var c = w.Channel(s.ChannelId);
            var why = me == null || c == null ? "Conversation not found."
                : Post(state, w, me, c, s.Body, s.ParentId, s.FileIds, s.Announcement, o).Why;
            d.Scheduled.Remove(s);
            if (why != null) d.Scheduled.Add(s with { Error = why });
            if (me != null) o.To([me.Id], new { Type = "scheduled", Scheduled = ScheduledOf(d, w, me) });
        }
        o?.Send().Wait();
    }

    /// <summary>A reminder whose time has come turns into a notification.</summary>
    static void Remind(State state, int id)
    {
        var d = Of(state);
        Outbox? o = null;
        lock (state.Gate)
        {
            Stop(d, id);
            var r = d.Reminders.FirstOrDefault(x => x.Id == id);
            if (r == null || state.Workspace(r.WorkspaceId) is not { } w) return;
            d.Reminders.Remove(r);
            o = new Outbox(state, w.Id);
            var m = w.Messages.GetValueOrDefault(r.MessageId);
            var who = m == null ? null : w.User(m.UserId)?.Name;
            Notify(state, w, r.UserId, "reminder", who == null ? "Reminder" : $"Reminder: {who}'s message",
                m == null || m.Deleted == true ? "The message was deleted." : Plain(state, w, m.Body),
                m == null ? null : new { ChannelId = m.ChannelId, MessageId = m.Id, m.ParentId }, o);
        }
        o?.Send().Wait();
    }

    record Req(HttpContext Ctx, JsonObject Body)
    {
        public int Id => int.Parse((string)Ctx.Request.RouteValues["id"]!);
        public string? Query(string key) => Ctx.Request.Query.TryGetValue(key, out var v) ? v.ToString() : null;
    }

    delegate IResult Handler(Workspace w, Member me, Req r, Outbox o);

    public static void Map(WebApplication app, State state)
    {
        var d = Of(state);

        void On(string method, string pattern, Handler handle) =>
            app.MapMethods("/api/w/{ws}" + pattern, [method], async (HttpContext ctx, string ws) =>
            {
                if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
                JsonObject body = [];
                if (method is "POST" or "PATCH")
                    try { body = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject ?? []; }
                    catch (JsonException) { }
                var o = new Outbox(state, w.Id);
                IResult result;
                lock (state.Gate) result = handle(w, me, new Req(ctx, body), o);
                await o.Send();
                return result;
            });

        // The channel of a route's {id}, if the member may see it, or the error to send.
        Channel? Open(Workspace w, Member me, Req r, out IResult error)
        {
            var c = w.Channel(r.Id);
            error = State.Error(404, "Conversation not found.");
            return c != null && Sees(c, me) ? c : null;
        }

        // The message of a route's {id} with its channel, if the member may see it.
        (Message M, Channel C)? Find(Workspace w, Member me, Req r, out IResult error)
        {
            error = State.Error(404, "Message not found.");
            return w.Messages.TryGetValue(r.Id, out var m) && w.Channel(m.ChannelId) is { } c && Sees(c, me) ? (m, c) : null;
        }

        state.BootstrapExtras.Add((w, me, snapshot) =>
        {
            snapshot["savedIds"] = JsonSerializer.SerializeToNode(SavedOf(d, w, me).Order().ToList(), State.Json);
            snapshot["scheduled"] = JsonSerializer.SerializeToNode(ScheduledOf(d, w, me), State.Json);
            snapshot["reminders"] = JsonSerializer.SerializeToNode(RemindersOf(d, w, me), State.Json);
            snapshot["notificationsUnread"] = d.Unseen.GetValueOrDefault((w.Id, me.Id));
        });

        // Typing goes to the others in the channel, from a member of it.
        state.Sockets.Frame += (conn, type, e) =>
        {
            if (type != "typing" || !e.TryGetProperty("channelId", out var ch) || !ch.TryGetInt32(out var channelId)) return;
            int? parentId = e.TryGetProperty("parentId", out var p) && p.TryGetInt32(out var pid) ? pid : null;
            List<int> to;
            lock (state.Gate)
            {
                if (state.Workspace(conn.WorkspaceId)?.Channel(channelId) is not { } c || !c.MemberIds.Contains(conn.UserId)) return;
                to = c.MemberIds.Where(id => id != conn.UserId).ToList();
            }
            _ = state.Sockets.ToUsers(conn.WorkspaceId, to, new { Type = "typing", ChannelId = channelId, conn.UserId, ParentId = parentId });
        };

        // ---- channels and direct messages

        On("GET", "/channels/{id:int}/messages", (w, me, r, o) =>
        {
            if (Open(w, me, r, out var error) is not { } c) return error;
            var before = int.TryParse(r.Query("before"), out var b) ? b : int.MaxValue;
            var older = w.Messages.Values.Where(m => m.ChannelId == c.Id && m.ParentId == null && m.Id < before).ToList();
            return Page(older.TakeLast(PageSize), older.Count > PageSize);
        });

        On("POST", "/channels/{id:int}/read", (w, me, r, o) =>
        {
            if (Open(w, me, r, out var error) is not { } c) return error;
            if (!c.MemberIds.Contains(me.Id)) return Ok(new { Ok = true });
            var last = w.Messages.Values.LastOrDefault(m => m.ChannelId == c.Id && m.ParentId == null)?.Id ?? 0;
            c.Reads[me.Id] = Math.Max(c.Reads.GetValueOrDefault(me.Id), last);
            o.To([me.Id], new { Type = "read", ChannelId = c.Id, LastReadId = c.Reads[me.Id] });
            o.To(c.MemberIds.Where(id => id != me.Id), new { Type = "read_receipt", ChannelId = c.Id, UserId = me.Id, LastReadId = c.Reads[me.Id] });
            return Ok(new { Ok = true });
        });

        On("POST", "/channels", (w, me, r, o) =>
        {
            var name = Regex.Replace(((string?)r.Body["name"] ?? "").Trim().TrimStart('#').ToLowerInvariant(), @"\s+", "-");
            if (name.Length == 0) return State.Error(400, "A channel needs a name.");
            if (w.Channels.Any(c => c.Kind != "dm" && c.Name == name)) return State.Error(409, $"#{name} already exists.");
            var members = Ints(r.Body["memberIds"]).Where(id => w.User(id) is { Deactivated: not true }).Append(me.Id).Distinct().ToList();
            var c = new Channel
            {
                Id = state.NextId(), Name = name, Kind = (bool?)r.Body["isPrivate"] == true ? "private" : "public",
                Topic = ((string?)r.Body["topic"])?.Trim() is { Length: > 0 } t ? t : null,
                MemberIds = members, CreatedBy = me.Id, CreatedAt = State.Now,
            };
            w.Channels.Add(c);
            o.Channel(w, c);
            return Ok(new { Channel = c.View(w, me.Id) });
        });

        On("GET", "/channels/browse", (w, me, r, o) => Ok(new
        {
            Channels = w.Channels.Where(c => c.Kind == "public" || (c.Kind == "private" && c.MemberIds.Contains(me.Id)))
                .OrderBy(c => c.Name)
                .Select(c => new { c.Id, c.Name, c.Kind, c.Topic, MemberCount = c.MemberIds.Count, IsMember = c.MemberIds.Contains(me.Id) })
                .ToList(),
        }));

        On("POST", "/channels/{id:int}/join", (w, me, r, o) =>
        {
            if (Open(w, me, r, out var error) is not { } c || c.Kind == "dm") return error;
            if (!c.MemberIds.Contains(me.Id))
            {
                c.MemberIds.Add(me.Id);
                o.Channel(w, c);
            }
            return Ok(new { Channel = c.View(w, me.Id) });
        });

        On("PATCH", "/channels/{id:int}", (w, me, r, o) =>
        {
            if (Open(w, me, r, out var error) is not { } c) return error;
            if (!CanManage(c, me)) return State.Error(403, "Only the channel's managers can change it.");
            if ((string?)r.Body["name"] is { } raw)
            {
                var name = Regex.Replace(raw.Trim().TrimStart('#').ToLowerInvariant(), @"\s+", "-");
                if (name.Length == 0) return State.Error(400, "A channel needs a name.");
                if (w.Channels.Any(x => x != c && x.Kind != "dm" && x.Name == name)) return State.Error(409, $"#{name} already exists.");
                c.Name = name;
            }
            if (r.Body.ContainsKey("topic")) c.Topic = ((string?)r.Body["topic"])?.Trim() is { Length: > 0 } t ? t : null;
            if ((bool?)r.Body["archived"] is { } archived) c.Archived = archived ? true : null;
            if ((bool?)r.Body["kind"] is { } makePrivate) c.Kind = makePrivate ? "private" : "public";
            if (r.Body.ContainsKey("icon")) c.Icon = ((string?)r.Body["icon"])?.Trim() is { Length: > 0 } icon ? icon : null;
            if ((string?)r.Body["postPolicy"] is { } post) c.PostPolicy = post;
            if ((bool?)r.Body["allowFiles"] is { } allowFiles) c.AllowFiles = allowFiles;
            if ((string?)r.Body["pinPolicy"] is { } pin) c.PinPolicy = pin;
            if ((string?)r.Body["memberPolicy"] is { } add) c.MemberPolicy = add;
            o.Channel(w, c);
            return Ok(new { Channel = c.View(w, me.Id) });
        });

        On("POST", "/channels/{id:int}/members", (w, me, r, o) =>
        {
            if (Open(w, me, r, out var error) is not { } c || c.Kind == "dm") return error;
            if (!c.MemberIds.Contains(me.Id) && !CanManage(c, me)) return State.Error(403, "You're not in this channel.");
            if (c.MemberPolicy == "managers" && !CanManage(c, me)) return State.Error(403, "Only managers can add people to this channel.");
            foreach (var id in Ints(r.Body["userIds"]))
                if (w.User(id) is { Deactivated: not true } && !c.MemberIds.Contains(id)) c.MemberIds.Add(id);
            o.Channel(w, c);
            return Ok(new { Channel = c.View(w, me.Id) });
        });

        On("DELETE", "/channels/{id:int}/members/{userId:int}", (w, me, r, o) =>
        {
            if (Open(w, me, r, out var error) is not { } c || c.Kind == "dm") return error;
            var userId = int.Parse((string)r.Ctx.Request.RouteValues["userId"]!);
            if (userId != me.Id && !CanManage(c, me)) return State.Error(403, "Only the channel's managers can remove people.");
            if (c.MemberIds.Remove(userId)) o.Channel(w, c, userId);
            return Ok(new { Ok = true });
        });

        On("POST", "/channels/{id:int}/leave", (w, me, r, o) =>
        {
            if (Open(w, me, r, out var error) is not { } c) return error;
            if (c.Kind == "dm") return State.Error(400, "A direct message can't be left.");
            if (c.MemberIds.Remove(me.Id)) o.Channel(w, c, me.Id);
            return Ok(new { Ok = true });
        });

        On("POST", "/channels/{id:int}/make-general", (w, me, r, o) =>
        {
            if (Open(w, me, r, out var error) is not { } c || c.Kind == "dm") return error;
            if (!IsAdmin(me)) return State.Error(403, "Only admins can choose the general channel.");
            foreach (var x in w.Channels) x.IsDefault = x == c ? true : null;
            c.Kind = "public";
            foreach (var m in w.Members.Where(m => m.Deactivated != true && !c.MemberIds.Contains(m.Id))) c.MemberIds.Add(m.Id);
            o.To(w.Members.Select(m => m.Id), new { Type = "resync" });
            return Ok(new { Ok = true });
        });

        On("POST", "/dms", (w, me, r, o) =>
        {
            var others = Ints(r.Body["userIds"]).Where(id => id != me.Id).ToList();
            if (others.Count > 8) return State.Error(400, "A group message holds up to nine people.");
            if (others.Any(id => w.User(id) is not { Deactivated: not true })) return State.Error(404, "That person isn't in the workspace.");
            var people = others.Append(me.Id).ToHashSet();
            var c = w.Channels.FirstOrDefault(x => x.Kind == "dm" && x.MemberIds.ToHashSet().SetEquals(people));
            if (c == null)
            {
                c = new Channel { Id = state.NextId(), Kind = "dm", Name = "", MemberIds = [.. people], CreatedBy = me.Id, CreatedAt = State.Now };
                w.Channels.Add(c);
                o.Channel(w, c);
            }
            return Ok(new { Channel = c.View(w, me.Id) });
        });

        // Who a conversation could be combined into a group message with, and whether only the caller's own messages would move.
        On("GET", "/channels/{id:int}/combine-options", (w, me, r, o) =>
            Open(w, me, r, out var error) is not { } c ? error
                : Ok(new { People = w.Members.Where(m => m.Deactivated != true).Select(m => m.Id).ToList(), OnlyMine = OnlyMine(c, me) ? true : (bool?)null }));

        // {dmWith} makes or reuses the group message of those people, {into} names another channel: the
        // messages move there and the conversation goes (unless only the caller's own could move).
        On("POST", "/channels/{id:int}/combine", (w, me, r, o) =>
        {
            if (Open(w, me, r, out var error) is not { } c) return error;
            if (!c.MemberIds.Contains(me.Id) && !IsAdmin(me)) return State.Error(403, "You're not in this conversation.");
            if (c.IsDefault == true) return State.Error(400, "The general channel can't be combined.");
            Channel? into;
            if (r.Body["dmWith"] is JsonArray)
            {
                var people = Ints(r.Body["dmWith"]).Where(id => w.User(id) is { Deactivated: not true }).Append(me.Id).ToHashSet();
                if (people.Count > 9) return State.Error(400, "A group message holds up to nine people.");
                into = w.Channels.FirstOrDefault(x => x.Kind == "dm" && x.MemberIds.ToHashSet().SetEquals(people));
                if (into == null)
                {
                    into = new Channel { Id = state.NextId(), Kind = "dm", Name = "", MemberIds = [.. people], CreatedBy = me.Id, CreatedAt = State.Now };
                    w.Channels.Add(into);
                }
            }
            else if ((into = w.Channel(Int(r.Body["into"]))) is not { Kind: not "dm" } || !(into.MemberIds.Contains(me.Id) || IsAdmin(me)))
                return State.Error(404, "That channel is gone.");
            if (into == c) return State.Error(400, "Pick another conversation to combine it with.");
            var mine = OnlyMine(c, me);
            // Only the caller's own threads, replies and all, when the rest aren't theirs to move.
            bool Moves(Message m) => !mine || (m.ParentId is int p ? w.Messages.GetValueOrDefault(p) : m) is { BotId: null } root && root.UserId == me.Id;
            foreach (var m in w.Messages.Values.Where(m => m.ChannelId == c.Id && Moves(m)).ToList()) m.ChannelId = into.Id;
            if (!mine) w.Channels.Remove(c);
            o.To(c.MemberIds.Union(into.MemberIds), new { Type = "resync" });
            return Ok(new { ChannelId = into.Id });
        });

        On("GET", "/channels/{id:int}/pins", (w, me, r, o) =>
            Open(w, me, r, out var error) is not { } c ? error
                : Page(w.Messages.Values.Where(m => m.ChannelId == c.Id && m.PinnedAt != null && m.Deleted != true).OrderBy(m => m.PinnedAt)));

        On("GET", "/channels/{id:int}/decisions", (w, me, r, o) =>
            Open(w, me, r, out var error) is not { } c ? error
                : Page(w.Messages.Values.Where(m => m.ChannelId == c.Id && m.Mark != null && m.Deleted != true)));

        // ---- messages and threads

        On("POST", "/channels/{id:int}/messages", (w, me, r, o) =>
        {
            if (Open(w, me, r, out var error) is not { } c) return error;
            var (m, refused, _) = Post(state, w, me, c, (string?)r.Body["body"] ?? "", (int?)r.Body["parentId"],
                Strings(r.Body["fileIds"]), (bool?)r.Body["announcement"] == true, o);
            return refused ?? Ok(new { Message = m });
        });

        On("PATCH", "/messages/{id:int}", (w, me, r, o) =>
        {
            if (Find(w, me, r, out var error) is not (var m, var c)) return error;
            if (m.UserId != me.Id || m.BotId != null || m.Deleted == true) return State.Error(403, "Only your own messages can be edited.");
            var body = ((string?)r.Body["body"] ?? "").Trim();
            if (body.Length == 0 && m.Files.Count == 0) return State.Error(400, "A message needs text or a file.");
            m.Body = body;
            m.GroupMemberIds = GroupMembers(state, w, body);
            m.EditedAt = State.Now;
            o.To(c.MemberIds, new { Type = "message_update", Message = m });
            return Ok(new { Message = m });
        });

        On("DELETE", "/messages/{id:int}", (w, me, r, o) =>
        {
            if (Find(w, me, r, out var error) is not (var m, var c)) return error;
            if (!(m.UserId == me.Id && m.BotId == null) && !IsAdmin(me)) return State.Error(403, "Only your own messages can be deleted.");
            m.Deleted = true;
            m.Body = "";
            m.Files = [];
            m.Reactions = [];
            m.Mark = null;
            m.PinnedAt = null;
            m.PinnedBy = null;
            o.To(c.MemberIds, new { Type = "message_update", Message = m });
            if (m.ParentId is int p && w.Messages.TryGetValue(p, out var root))
            {
                Recount(w, root);
                o.To(c.MemberIds, new { Type = "message_update", Message = root });
            }
            return Ok(new { Ok = true });
        });

        On("POST", "/messages/{id:int}/reactions", (w, me, r, o) =>
        {
            if (Find(w, me, r, out var error) is not (var m, var c)) return error;
            if (!c.MemberIds.Contains(me.Id) || m.Deleted == true) return State.Error(403, "You can't react here.");
            var emoji = ((string?)r.Body["emoji"] ?? "").Trim();
            if (emoji.Length == 0) return State.Error(400, "Pick an emoji.");
            var had = m.Reactions.FirstOrDefault(x => x.Emoji == emoji);
            if (had == null) m.Reactions.Add(new Reaction(emoji, [me.Id]));
            else if (!had.UserIds.Remove(me.Id)) had.UserIds.Add(me.Id);
            else if (had.UserIds.Count == 0) m.Reactions.Remove(had);
            o.To(c.MemberIds, new { Type = "message_update", Message = m });
            return Ok(new { Message = m });
        });

        On("GET", "/messages/{id:int}/thread", (w, me, r, o) =>
            Find(w, me, r, out var error) is not (var m, _) ? error
                : m.ParentId != null ? State.Error(400, "That message is a reply.")
                : Ok(new { Parent = m, Replies = w.Messages.Values.Where(x => x.ParentId == m.Id).ToList() }));

        On("POST", "/messages/{id:int}/pin", (w, me, r, o) =>
        {
            if (Find(w, me, r, out var error) is not (var m, var c)) return error;
            if (!c.MemberIds.Contains(me.Id) || m.ParentId != null || m.Deleted == true) return State.Error(403, "Only messages in the channel can be pinned.");
            if (c.PinPolicy == "managers" && !CanManage(c, me)) return State.Error(403, "Only managers can pin messages here.");
            var pinned = (bool?)r.Body["pinned"] == true;
            m.PinnedAt = pinned ? State.Now : null;
            m.PinnedBy = pinned ? me.Id : null;
            o.To(c.MemberIds, new { Type = "message_update", Message = m });
            return Ok(new { Message = m });
        });

        On("POST", "/messages/{id:int}/save", (w, me, r, o) =>
        {
            if (Find(w, me, r, out var error) is not (var m, _)) return error;
            var saved = (bool?)r.Body["saved"] == true;
            if (saved) SavedOf(d, w, me).Add(m.Id); else SavedOf(d, w, me).Remove(m.Id);
            o.To([me.Id], new { Type = "saved", MessageId = m.Id, Saved = saved });
            return Ok(new { Ok = true });
        });

        On("POST", "/messages/{id:int}/forward", (w, me, r, o) =>
        {
            if (Find(w, me, r, out var error) is not (var m, var from)) return error;
            if (m.Deleted == true) return State.Error(400, "That message was deleted.");
            if (w.Channel(Int(r.Body["channelId"])) is not { } to) return State.Error(404, "Conversation not found.");
            var forward = new JsonObject
            {
                ["kind"] = "message", ["subject"] = "", ["text"] = Plain(state, w, m.Body), ["body"] = m.Body,
                ["authorName"] = w.User(m.UserId)?.Name, ["origin"] = from.Kind == "dm" ? null : "#" + from.Name, ["at"] = m.CreatedAt,
            };
            var (posted, refused, _) = Post(state, w, me, to, (string?)r.Body["note"] ?? "", null, [], false, o, forward, m.Files);
            return refused ?? Ok(new { Message = posted });
        });

        On("POST", "/messages/{id:int}/mark", (w, me, r, o) =>
        {
            if (Find(w, me, r, out var error) is not (var m, var c)) return error;
            if (!c.MemberIds.Contains(me.Id) || m.Deleted == true) return State.Error(403, "You can't mark this message.");
            var kind = (string?)r.Body["kind"];
            if (kind != null && kind is not ("decision" or "action" or "question" or "blocker")) return State.Error(400, "Unknown mark.");
            var owner = (int?)r.Body["ownerId"];
            if (owner != null && w.User(owner.Value) == null) return State.Error(404, "That person isn't in the workspace.");
            // An action gets its owner's task, kept while the action stays theirs.
            var taskId = m.Mark is { } had && (string?)had["kind"] == "action" && (int?)had["ownerId"] == owner ? (int?)had["taskId"] : null;
            if (kind == "action" && owner is int ownerId && taskId == null)
                taskId = TasksArea.ForMessage(state, w, me, ownerId, Plain(state, w, m.Body).Split('\n')[0].Trim() is { Length: > 0 } line ? line : "Action",
                    (long?)r.Body["dueAt"], m);
            m.Mark = kind == null ? null : new JsonObject
            {
                ["kind"] = kind, ["state"] = "open", ["ownerId"] = owner, ["dueAt"] = (long?)r.Body["dueAt"], ["by"] = me.Id, ["at"] = State.Now,
                ["taskId"] = taskId,
            };
            o.To(c.MemberIds, new { Type = "message_update", Message = m });
            return Ok(new { Message = m });
        });

        On("POST", "/messages/{id:int}/mark/state", (w, me, r, o) =>
        {
            if (Find(w, me, r, out var error) is not (var m, var c)) return error;
            if (m.Mark == null) return State.Error(400, "That message isn't marked.");
            m.Mark["state"] = (bool?)r.Body["open"] == true ? "open" : "closed";
            o.To(c.MemberIds, new { Type = "message_update", Message = m });
            return Ok(new { Message = m });
        });

        On("GET", "/search", (w, me, r, o) =>
        {
            var q = (r.Query("q") ?? "").Trim();
            if (q.Length == 0) return State.Error(400, "Type something to search for.");
            var mine = w.ChannelsOf(me.Id).Select(c => c.Id).ToHashSet();
            return Page(w.Messages.Values.Reverse()
                .Where(m => m.Deleted != true && mine.Contains(m.ChannelId) && Plain(state, w, m.Body).Contains(q, StringComparison.CurrentCultureIgnoreCase))
                .Take(PageSize));
        });

        On("GET", "/saved", (w, me, r, o) =>
            Page(SavedOf(d, w, me).Select(id => w.Messages.GetValueOrDefault(id)).OfType<Message>().Where(m => m.Deleted != true && w.Channel(m.ChannelId) is { } c && Sees(c, me))));

        On("GET", "/later", (w, me, r, o) =>
            Page(d.Reminders.Where(x => x.WorkspaceId == w.Id && x.UserId == me.Id).OrderBy(x => x.At)
                .Select(x => w.Messages.GetValueOrDefault(x.MessageId)).OfType<Message>().Where(m => m.Deleted != true)));

        // Open actions, questions and blockers that are the member's to answer.
        On("GET", "/needs-you", (w, me, r, o) =>
        {
            var mine = w.ChannelsOf(me.Id).Select(c => c.Id).ToHashSet();
            return Page(w.Messages.Values.Where(m => m.Deleted != true && mine.Contains(m.ChannelId) && m.Mark is { } k
                && (string?)k["state"] == "open" && (string?)k["kind"] != "decision" && (int?)k["ownerId"] == me.Id));
        });

        // ---- reminders and scheduled sends

        On("POST", "/messages/{id:int}/remind", (w, me, r, o) =>
        {
            if (Find(w, me, r, out var error) is not (var m, _)) return error;
            var at = (long?)r.Body["at"] ?? 0;
            if (at <= State.Now) return State.Error(400, "Pick a time in the future.");
            d.Reminders.RemoveAll(x => x.WorkspaceId == w.Id && x.UserId == me.Id && x.MessageId == m.Id);
            var reminder = new Reminder(state.NextId(), w.Id, me.Id, m.Id, at);
            d.Reminders.Add(reminder);
            At(state, reminder.Id, at, () => Remind(state, reminder.Id));
            return Ok(new { Reminders = RemindersOf(d, w, me) });
        });

        On("DELETE", "/reminders/{id:int}", (w, me, r, o) =>
        {
            d.Reminders.RemoveAll(x => x.Id == r.Id && x.WorkspaceId == w.Id && x.UserId == me.Id);
            Stop(d, r.Id);
            return Ok(new { Reminders = RemindersOf(d, w, me) });
        });

        On("GET", "/reminders", (w, me, r, o) => Ok(new { Reminders = RemindersOf(d, w, me) }));

        On("POST", "/channels/{id:int}/scheduled", (w, me, r, o) =>
        {
            if (Open(w, me, r, out var error) is not { } c) return error;
            if (!c.MemberIds.Contains(me.Id)) return State.Error(403, "You're not in this conversation.");
            var at = (long?)r.Body["at"] ?? 0;
            if (at <= State.Now) return State.Error(400, "Pick a time in the future.");
            var body = ((string?)r.Body["body"] ?? "").Trim();
            var fileIds = Strings(r.Body["fileIds"]);
            if (FilesArea.FindAll(state, w.Id, fileIds, out _) == null) return State.Error(400, "A file is missing; attach it again.");
            if (body.Length == 0 && fileIds.Count == 0) return State.Error(400, "A message needs text or a file.");
            var s = new ScheduledSend(state.NextId(), w.Id, me.Id, c.Id, (int?)r.Body["parentId"], body, fileIds, (bool?)r.Body["announcement"] == true, at);
            d.Scheduled.Add(s);
            At(state, s.Id, at, () => Deliver(state, s.Id));
            var list = ScheduledOf(d, w, me);
            o.To([me.Id], new { Type = "scheduled", Scheduled = list });
            return Ok(new { Scheduled = list });
        });

        On("DELETE", "/scheduled/{id:int}", (w, me, r, o) =>
        {
            if (d.Scheduled.RemoveAll(x => x.Id == r.Id && x.WorkspaceId == w.Id && x.UserId == me.Id) == 0)
                return State.Error(404, "That message was already sent or cancelled.");
            Stop(d, r.Id);
            var list = ScheduledOf(d, w, me);
            o.To([me.Id], new { Type = "scheduled", Scheduled = list });
            return Ok(new { Scheduled = list });
        });

        // ---- notifications

        On("GET", "/notifications", (w, me, r, o) => Ok(new
        {
            Notifications = d.Notices.Where(n => n.WorkspaceId == w.Id && n.UserId == me.Id).OrderByDescending(n => n.Id).Take(PageSize).Select(View).ToList(),
            Unread = d.Unseen.GetValueOrDefault((w.Id, me.Id)),
        }));

        On("POST", "/notifications/read", (w, me, r, o) =>
        {
            d.Unseen.Remove((w.Id, me.Id));
            return Ok(new { Ok = true });
        });
    }
}
