// A stand-in for the Nook server: workspace administration (/api/w/{ws}/workspace, /users, /groups,
// /bots, /emojis, /invites, the public join page, the workspace address, closing a workspace, and a
// bot's incoming address /api/hooks/{token}) and the platform admin (/api/admin/*: overview,
// suspend/reactivate/close/reopen, plans and custom plans, delete, account actions). Billing is not
// rebuilt: plans are only stored, nothing is ever paid, so revenue and subscriptions stay empty.
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;

namespace NookServer;

public static class AdminArea
{
    class Group { public int Id; public string Handle = "", Name = ""; public List<int> MemberIds = []; public object View() => new { Id, Handle, Name, MemberIds }; }
    class BotRec
    {
        public int Id, CreatedBy; public string Name = "", Icon = "🤖", Token = ""; public int? ChannelId, CalendarId; public bool? Disabled; public long? LastUsedAt;
        public object Info() => new { Id, Name, Icon, ChannelId, CalendarId, Disabled, LastUsedAt };
        public object Wire() => new { Id, Name, Icon };
    }
    record Emoji(string Name, int CreatedBy, byte[] Image, string Type);
    class Extra
    {
        public string? SidebarTheme; public JsonNode? WorkingHours; public byte[]? Logo; public string LogoType = "image/png"; public int LogoVersion;
        public List<Group> Groups = []; public List<BotRec> Bots = []; public List<Emoji> Emojis = [];
        public bool JoinEnabled; public string JoinSlug = NewToken(9), JoinRole = "member", JoinDescription = "", JoinRules = ""; public List<int> JoinChannels = [];
        public long CreatedAt = State.Now; public long? SuspendedAt, ClosedAt; public string Plan = "auto"; public long? TrialEndsAt; public JsonObject? Custom;
    }
    class Data
    {
        public readonly Dictionary<string, Extra> Ws = [];
        public readonly Dictionary<int, long> Disabled = [];
        public readonly List<object> Audit = [];
    }

    static readonly ConditionalWeakTable<State, Data> all = new();
    static Data Of(State s) => all.GetValue(s, _ => new());
    static Extra X(State s, Workspace w) { var d = Of(s); if (!d.Ws.TryGetValue(w.Id, out var x)) d.Ws[w.Id] = x = new(); return x; }
    /// <summary>Closed by its owner or a platform admin (use under state.Gate); the session no longer lists it.</summary>
    public static bool Closed(State s, Workspace w) => X(s, w).ClosedAt != null;
    static string NewToken(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
    static IResult Ok(object o) => Results.Json(o, State.Json);
    static string Base(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";
    static bool Admin(Member m) => m.Role is "owner" or "admin";
    static bool Inviter(Member m) => m.Role is "owner" or "admin" or "manager";
    static readonly Regex HandleRule = new("^[a-z0-9_-]{2,32}$"), EmojiRule = new("^[a-z0-9_+-]{2,32}$"), SlugRule = new("^[a-z0-9-]{2,30}$");

    static object Info(State s, Workspace w)
    {
        var x = X(s, w);
        return new { w.Name, w.LogoUrl, w.Accent, x.SidebarTheme, LarkApp = LarkArea.Available, x.WorkingHours };
    }
    static List<object> Groups(Extra x) => x.Groups.Select(g => g.View()).ToList();
    /// <summary>Who is in the workspace's group of this id, for a message that mentions it (take state.Gate).</summary>
    public static List<int> GroupMembers(State s, Workspace w, int id) => X(s, w).Groups.FirstOrDefault(g => g.Id == id)?.MemberIds ?? [];
    /// <summary>The handle of the workspace's group of this id, or null when it is gone (take state.Gate).</summary>
    public static string? GroupHandle(State s, Workspace w, int id) => X(s, w).Groups.FirstOrDefault(g => g.Id == id)?.Handle;
    static List<object> Bots(Extra x) => x.Bots.Select(b => b.Wire()).ToList();
    static List<object> Emojis(Workspace w, Extra x) => x.Emojis.Select(e => (object)new { e.Name, Url = $"/api/w/{w.Id}/emojis/{e.Name}/image", e.CreatedBy }).ToList();
    static object Join(HttpContext ctx, Extra x) => new { PublicJoin = new
    {
        Enabled = x.JoinEnabled, Slug = x.JoinSlug, Url = $"{Base(ctx)}/join/{x.JoinSlug}", Role = x.JoinRole,
        ChannelIds = x.JoinChannels, Description = x.JoinDescription, Rules = x.JoinRules,
    } };
    static object InviteView(HttpContext ctx, Workspace w, JoinInvite i) => new
    {
        i.Token, i.Email, i.Role, i.ChannelIds, i.CreatedAt, i.ExpiresAt, i.Uses,
        Url = $"{Base(ctx)}/invite/{w.Slug}/{i.Token}", i.Permanent,
    };
    static List<int> Ints(JsonNode? n) => n is JsonArray a ? a.Select(v => v is JsonValue j && j.TryGetValue<int>(out var i) ? i : 0).Where(i => i != 0).Distinct().ToList() : [];

    /// <summary>Runs a change on a member who may manage the workspace, then sends the events it gathered.</summary>
    static async Task<IResult> Do(State state, HttpContext ctx, string ws, Func<Member, bool> may, Func<Workspace, Member, Extra, List<object>, IResult> change)
    {
        if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
        if (!may(me)) return State.Error(403, "Only workspace admins can do that.");
        var events = new List<object>();
        IResult r;
        lock (state.Gate) r = change(w, me, X(state, w), events);
        foreach (var e in events) await state.Sockets.ToWorkspace(w.Id, e);
        return r;
    }

    static void Audit(State state, Account admin, string action, string? workspaceId = null, int? accountId = null, object? details = null)
        => Of(state).Audit.Insert(0, new { Id = state.NextId(), At = State.Now, Admin = admin.Email, Action = action, WorkspaceId = workspaceId, AccountId = accountId, Details = details });

    public static void Map(WebApplication app, State state)
    {
        var d = Of(state);

        // A suspended or closed workspace no longer opens; a disabled account can't sign in.
        app.Use(async (ctx, next) =>
        {
            var p = ctx.Request.Path.Value ?? "";
            string? why = null, email = null;
            if (p == "/api/auth/login" && HttpMethods.IsPost(ctx.Request.Method))
            {
                ctx.Request.EnableBuffering();
                try { email = (string?)(await JsonSerializer.DeserializeAsync<JsonObject>(ctx.Request.Body))?["email"]; } catch (JsonException) { }
                ctx.Request.Body.Position = 0;
            }
            var m = Regex.Match(p, "^/api/w/([^/]+)/");
            lock (state.Gate)
            {
                if (m.Success && state.Workspace(m.Groups[1].Value) is { } w)
                    why = X(state, w).SuspendedAt != null ? "This workspace is suspended." : X(state, w).ClosedAt != null ? "This workspace is closed." : null;
                if (email != null && state.AccountByEmail(email) is { } a && d.Disabled.ContainsKey(a.Id)) why = "This account is disabled.";
            }
            if (why != null) { await State.Error(403, why).ExecuteAsync(ctx); return; }
            await next();
        });

        state.BootstrapExtras.Add((w, me, snap) =>
        {
            var x = X(state, w);
            snap["workspace"] = JsonSerializer.SerializeToNode(Info(state, w), State.Json);
            snap["groups"] = JsonSerializer.SerializeToNode(Groups(x), State.Json);
            snap["bots"] = JsonSerializer.SerializeToNode(Bots(x), State.Json);
            snap["customEmojis"] = JsonSerializer.SerializeToNode(Emojis(w, x), State.Json);
        });

        // ---- settings ----
        app.MapPatch("/api/w/{ws}/workspace", (HttpContext ctx, string ws, JsonObject body) => Do(state, ctx, ws, Admin, (w, me, x, ev) =>
        {
            if (body["name"] is JsonNode n) { var name = ((string?)n ?? "").Trim(); if (name == "") return State.Error(400, "Give the workspace a name."); w.Name = name; }
            if ((string?)body["accent"] is { } accent) w.Accent = accent;
            if ((string?)body["sidebarTheme"] is { } side) x.SidebarTheme = side;
            if (body.ContainsKey("workingHours")) x.WorkingHours = body["workingHours"]?.DeepClone();
            ev.Add(new { Type = "workspace", Workspace = Info(state, w) });
            return Ok(new { Workspace = Info(state, w) });
        }));
        app.MapPost("/api/w/{ws}/workspace/logo", async (HttpContext ctx, string ws) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            if (form.Files["file"] is not { } f) return State.Error(400, "Choose a picture.");
            using var ms = new MemoryStream();
            await f.CopyToAsync(ms);
            return await Do(state, ctx, ws, Admin, (w, me, x, ev) =>
            {
                (x.Logo, x.LogoType) = (ms.ToArray(), f.ContentType);
                w.LogoUrl = $"/api/w/{w.Id}/workspace/logo?v={++x.LogoVersion}";
                ev.Add(new { Type = "workspace", Workspace = Info(state, w) });
                return Ok(new { Workspace = Info(state, w) });
            });
        });
        app.MapDelete("/api/w/{ws}/workspace/logo", (HttpContext ctx, string ws) => Do(state, ctx, ws, Admin, (w, me, x, ev) =>
        {
            (x.Logo, w.LogoUrl) = (null, null);
            ev.Add(new { Type = "workspace", Workspace = Info(state, w) });
            return Ok(new { Workspace = Info(state, w) });
        }));
        app.MapGet("/api/w/{ws}/workspace/logo", (HttpContext ctx, string ws) => Do(state, ctx, ws, _ => true, (w, me, x, ev) =>
            x.Logo is { } b ? Results.Bytes(b, x.LogoType) : Results.NotFound()));

        app.MapGet("/api/workspaces/address", (HttpContext ctx, string slug, string workspace) =>
        {
            if (state.AccountOf(ctx) is null) return State.Error(401, "You are signed out.");
            lock (state.Gate)
                return !SlugRule.IsMatch(slug) ? Ok(new { Ok = false, Problem = "Use 2 to 30 letters, digits or dashes." })
                    : state.Workspaces.Any(w => w.Slug == slug && w.Id != workspace) ? Ok(new { Ok = false, Problem = "That address is taken." })
                    : Ok(new { Ok = true });
        });
        app.MapPost("/api/workspaces/{ws}/address", (HttpContext ctx, string ws, JsonObject body) => Do(state, ctx, ws, Admin, (w, me, x, ev) =>
        {
            var slug = ((string?)body["slug"] ?? "").Trim().ToLowerInvariant();
            if (!SlugRule.IsMatch(slug)) return State.Error(400, "Use 2 to 30 letters, digits or dashes.");
            if (state.Workspaces.Any(o => o.Slug == slug && o != w)) return State.Error(409, "That address is taken.");
            w.Slug = slug;
            return Ok(new { Workspace = new { w.Id, w.Slug } });
        }));
        // The owner closes the workspace by typing its name.
        app.MapDelete("/api/workspaces/{ws}", (HttpContext ctx, string ws, [FromBody] JsonObject body) => Do(state, ctx, ws, m => m.Role == "owner", (w, me, x, ev) =>
        {
            if ((string?)body["confirmName"] != w.Name) return State.Error(400, "Type the workspace's name exactly to close it.");
            x.ClosedAt = State.Now;
            return Ok(new { Ok = true });
        }));

        // ---- people ----
        app.MapPatch("/api/w/{ws}/users/{id:int}", (HttpContext ctx, string ws, int id, JsonObject body) => Do(state, ctx, ws, Admin, (w, me, x, ev) =>
        {
            if (w.User(id) is not { } u) return State.Error(404, "That person isn't in this workspace.");
            if (u.Role == "owner" || u == me) return State.Error(403, "The owner and you yourself can't be changed here.");
            if ((string?)body["role"] is { } role)
            {
                if (role is not ("admin" or "manager" or "member" or "guest")) return State.Error(400, "Unknown role.");
                u.Role = role;
            }
            if (body["name"] is JsonNode n) { var name = ((string?)n ?? "").Trim(); if (name == "") return State.Error(400, "Give them a name."); u.Name = name; }
            if (body["disabled"] is JsonNode off) u.Deactivated = (bool)off! ? true : null;
            if (body["active"] is JsonNode on) u.Deactivated = (bool)on! ? null : true;
            ev.Add(new { Type = "user", User = u.View(false) });
            return Ok(new { User = u.View(false) });
        }));
        app.MapPatch("/api/w/{ws}/users/{id:int}/email", (HttpContext ctx, string ws, int id, JsonObject body) => Do(state, ctx, ws, Admin, (w, me, x, ev) =>
        {
            var email = ((string?)body["email"] ?? "").Trim();
            if (w.User(id) is not { } u) return State.Error(404, "That person isn't in this workspace.");
            if (!email.Contains('@')) return State.Error(400, "That isn't an email address.");
            u.Email = email;
            ev.Add(new { Type = "user", User = u.View(false) });
            return Ok(new { User = u.View(false) });
        }));
        // What deleting someone takes with it.
        (int Dms, int DmMessages, int OtherMessages) Preview(Workspace w, Member u)
        {
            var dms = w.Channels.Where(c => c.Kind == "dm" && c.MemberIds.Contains(u.Id)).Select(c => c.Id).ToHashSet();
            var mine = w.Messages.Values.Where(m => m.UserId == u.Id && m.Deleted != true).ToList();
            return (dms.Count, mine.Count(m => dms.Contains(m.ChannelId)), mine.Count(m => !dms.Contains(m.ChannelId)));
        }
        app.MapGet("/api/w/{ws}/users/{id:int}/delete", (HttpContext ctx, string ws, int id) => Do(state, ctx, ws, Admin, (w, me, x, ev) =>
        {
            if (w.User(id) is not { } u) return State.Error(404, "That person isn't in this workspace.");
            var (dms, dmMessages, otherMessages) = Preview(w, u);
            return Ok(new { Dms = dms, DmMessages = dmMessages, OtherMessages = otherMessages });
        }));
        app.MapPost("/api/w/{ws}/users/{id:int}/delete", (HttpContext ctx, string ws, int id, JsonObject body) => Do(state, ctx, ws, Admin, (w, me, x, ev) =>
        {
            if (w.User(id) is not { } u) return State.Error(404, "That person isn't in this workspace.");
            if (u.Role == "owner" || u == me) return State.Error(403, "The owner and you yourself can't be deleted.");
            if ((string?)body["confirm"] != u.Name) return State.Error(400, "Confirm with their name.");
            if ((bool?)body["also"] == true)
                foreach (var m in w.Messages.Values.Where(m => m.UserId == u.Id)) m.Deleted = true;
            foreach (var c in w.Channels) c.MemberIds.Remove(u.Id);
            x.Groups.ForEach(g => g.MemberIds.Remove(u.Id));
            w.Members.Remove(u);
            ev.Add(new { Type = "resync" });
            return Ok(new { Ok = true });
        }));
        // A placeholder's messages and channels go to the real member, and the placeholder goes.
        app.MapPost("/api/w/{ws}/users/{id:int}/merge", (HttpContext ctx, string ws, int id, JsonObject body) => Do(state, ctx, ws, Admin, (w, me, x, ev) =>
        {
            var into = (int?)body["into"] ?? 0;
            if (w.User(id) is not { } u || w.User(into) is not { } target || u == target) return State.Error(404, "Pick someone else to merge into.");
            if (u.Role == "owner" || u == me) return State.Error(403, "The owner and you yourself can't be merged away.");
            foreach (var m in w.Messages.Values.Where(m => m.UserId == u.Id)) m.UserId = target.Id;
            foreach (var c in w.Channels.Where(c => c.MemberIds.Remove(u.Id) && !c.MemberIds.Contains(target.Id))) c.MemberIds.Add(target.Id);
            w.Members.Remove(u);
            ev.Add(new { Type = "resync" });
            return Ok(new { Ok = true });
        }));

        // ---- invites and the public join page ----
        app.MapGet("/api/w/{ws}/invites", (HttpContext ctx, string ws) => Do(state, ctx, ws, Inviter, (w, me, x, ev) =>
            Ok(new { Invites = WorkspacesArea.Invites(state).Where(i => i.WorkspaceId == w.Id).Select(i => InviteView(ctx, w, i)).ToList() })));
        app.MapPost("/api/w/{ws}/invites", (HttpContext ctx, string ws, JsonObject body) => Do(state, ctx, ws, Inviter, (w, me, x, ev) =>
        {
            var role = (string?)body["role"] ?? "member";
            if (role is not ("admin" or "manager" or "member" or "guest")) return State.Error(400, "Unknown role.");
            if (role == "admin" && !Admin(me)) return State.Error(403, "Only admins can invite admins.");
            var channels = Ints(body["channelIds"]).Where(id => w.Channel(id) is { Kind: not "dm" }).ToList();
            if (role == "guest" && channels.Count == 0) return State.Error(400, "A guest needs at least one channel.");
            var i = new JoinInvite { Token = NewToken(12), WorkspaceId = w.Id, Email = ((string?)body["email"])?.Trim(), Role = role, ChannelIds = channels, Permanent = (bool?)body["permanent"] == true };
            if (i.Permanent) i.ExpiresAt = DateTimeOffset.UtcNow.AddYears(100).ToUnixTimeMilliseconds();
            WorkspacesArea.Invites(state).Add(i);
            return Ok(new { Invite = InviteView(ctx, w, i) });
        }));
        app.MapDelete("/api/w/{ws}/invites/{token}", (HttpContext ctx, string ws, string token) => Do(state, ctx, ws, Inviter, (w, me, x, ev) =>
            WorkspacesArea.Invites(state).RemoveAll(i => i.Token == token && i.WorkspaceId == w.Id) > 0 ? Ok(new { Ok = true }) : State.Error(404, "That invite is gone.")));
        app.MapGet("/api/w/{ws}/workspace/public-join", (HttpContext ctx, string ws) => Do(state, ctx, ws, Admin, (w, me, x, ev) => Ok(Join(ctx, x))));
        app.MapPatch("/api/w/{ws}/workspace/public-join", (HttpContext ctx, string ws, JsonObject body) => Do(state, ctx, ws, Admin, (w, me, x, ev) =>
        {
            if ((bool?)body["enabled"] is { } on) x.JoinEnabled = on;
            var role = (string?)body["role"] ?? x.JoinRole;
            var channels = body.ContainsKey("channelIds") || body.ContainsKey("channels") ? Ints(body["channelIds"] ?? body["channels"]) : x.JoinChannels;
            if (role is not ("member" or "guest")) return State.Error(400, "The join page gives member or guest.");
            if (role == "guest" && channels.Count == 0) return State.Error(400, "Guests need at least one starting channel.");
            (x.JoinRole, x.JoinChannels) = (role, channels);
            if ((string?)body["description"] is { } desc) x.JoinDescription = desc;
            if ((string?)body["rules"] is { } rules) x.JoinRules = rules;
            return Ok(Join(ctx, x));
        }));
        app.MapPost("/api/w/{ws}/workspace/public-join/reset", (HttpContext ctx, string ws) => Do(state, ctx, ws, Admin, (w, me, x, ev) =>
        {
            x.JoinSlug = NewToken(9);
            return Ok(Join(ctx, x));
        }));
        // The public join page /join/{slug}: the workspace's name, description and rules, and a button that
        // adds the signed-in account with the page's role and channels (the sign-in form first, with no session).
        string H(string s) => System.Net.WebUtility.HtmlEncode(s);
        Workspace? Joinable(string slug)
        {
            lock (state.Gate) return state.Workspaces.FirstOrDefault(w => X(state, w) is { JoinEnabled: true } x && x.JoinSlug == slug);
        }
        IResult JoinPage(Workspace w, string body, int status = 200)
        {
            lock (state.Gate)
            {
                var x = X(state, w);
                var rules = x.JoinRules == "" ? "" : $"<h3>Rules</h3><p style=white-space:pre-wrap>{H(x.JoinRules)}</p>";
                return AccountArea.Page($"Join {w.Name}", $"<p style=white-space:pre-wrap>{H(x.JoinDescription)}</p>{rules}{body}", status);
            }
        }
        const string JoinOff = "<p>This join page is turned off or doesn't exist.</p>";
        app.MapGet("/join/{slug}", (HttpContext ctx, string slug) =>
            Joinable(slug) is not { } w ? AccountArea.Page("Nook", JoinOff, 404)
            : state.AccountOf(ctx) is null ? JoinPage(w, AccountArea.SignInForm($"/join/{slug}"))
            : JoinPage(w, $"<form method=post action='/join/{slug}'><button>Join {H(w.Name)}</button></form>"));
        app.MapPost("/join/{slug}", async (HttpContext ctx, string slug) =>
        {
            if (Joinable(slug) is not { } w) return AccountArea.Page("Nook", JoinOff, 404);
            if (state.AccountOf(ctx) is not { } a)
            {
                var form = await ctx.Request.ReadFormAsync();
                if (AccountArea.CheckForm(state, form, out var error) is not { } signed) return JoinPage(w, AccountArea.SignInForm($"/join/{slug}", error), 401);
                AccountArea.SignIn(ctx, state, signed.Id);
                return Results.Redirect($"/join/{slug}");
            }
            Member me;
            List<Channel> joined;
            lock (state.Gate)
            {
                if (w.MemberFor(a.Id) != null) return JoinPage(w, "<p>You're already in this workspace. Open Nook to go on.</p>");
                var x = X(state, w);
                (me, joined) = WorkspacesArea.AddMember(state, w, a, x.JoinRole, x.JoinChannels);
            }
            await WorkspacesArea.Announce(state, w, me, joined);
            return JoinPage(w, $"<p>You joined {H(w.Name)}. Open Nook to go on.</p>");
        });

        // ---- groups ----
        IResult GroupsChanged(Extra x, List<object> ev) { ev.Add(new { Type = "groups", Groups = Groups(x) }); return Ok(new { Groups = Groups(x) }); }
        IResult? Check(Workspace w, Extra x, Group g, JsonObject body)
        {
            if ((string?)body["handle"] is { } h)
            {
                h = h.Trim().TrimStart('@').ToLowerInvariant();
                if (!HandleRule.IsMatch(h)) return State.Error(400, "A handle is 2 to 32 letters, digits, - or _.");
                if (x.Groups.Any(o => o != g && o.Handle == h) || w.Members.Any(m => string.Equals(m.Name, h, StringComparison.OrdinalIgnoreCase))) return State.Error(409, "taken");
                g.Handle = h;
            }
            if ((string?)body["description"] is { } desc) g.Name = desc.Trim();
            if (body.ContainsKey("memberIds")) g.MemberIds = Ints(body["memberIds"]).Where(id => w.User(id) != null).ToList();
            return null;
        }
        app.MapPost("/api/w/{ws}/groups", (HttpContext ctx, string ws, JsonObject body) => Do(state, ctx, ws, Inviter, (w, me, x, ev) =>
        {
            var g = new Group { Id = state.NextId() };
            if (body["handle"] is null) return State.Error(400, "A group needs a handle.");
            if (Check(w, x, g, body) is { } no) return no;
            x.Groups.Add(g);
            return GroupsChanged(x, ev);
        }));
        app.MapPatch("/api/w/{ws}/groups/{id:int}", (HttpContext ctx, string ws, int id, JsonObject body) => Do(state, ctx, ws, Inviter, (w, me, x, ev) =>
        {
            if (x.Groups.FirstOrDefault(g => g.Id == id) is not { } g) return State.Error(404, "That group is gone.");
            var copy = new Group { Id = g.Id, Handle = g.Handle, Name = g.Name, MemberIds = [.. g.MemberIds] };
            if (Check(w, x, copy, body) is { } no) return no;
            (g.Handle, g.Name, g.MemberIds) = (copy.Handle, copy.Name, copy.MemberIds);
            return GroupsChanged(x, ev);
        }));
        app.MapDelete("/api/w/{ws}/groups/{id:int}", (HttpContext ctx, string ws, int id) => Do(state, ctx, ws, Inviter, (w, me, x, ev) =>
            x.Groups.RemoveAll(g => g.Id == id) > 0 ? GroupsChanged(x, ev) : State.Error(404, "That group is gone.")));

        // ---- bots ----
        IResult BotsChanged(Extra x, List<object> ev, object reply) { ev.Add(new { Type = "bots", Bots = Bots(x) }); return Ok(reply); }
        app.MapGet("/api/w/{ws}/bots", (HttpContext ctx, string ws) => Do(state, ctx, ws, Inviter, (w, me, x, ev) => Ok(new { Bots = x.Bots.Select(b => b.Info()).ToList() })));
        app.MapPost("/api/w/{ws}/bots", (HttpContext ctx, string ws, JsonObject body) => Do(state, ctx, ws, Inviter, (w, me, x, ev) =>
        {
            var name = ((string?)body["name"] ?? "").Trim();
            var channel = (int?)(body["addTo"] ?? body["channelId"]);
            var calendar = (int?)(body["addToCalendar"] ?? body["calendarId"]);
            if (name == "") return State.Error(400, "Give the bot a name.");
            if (channel == null && calendar == null) return State.Error(400, "Pick a channel or a calendar for the bot.");
            if (channel is int c && w.Channel(c) is not { Kind: not "dm" }) return State.Error(404, "That channel is gone.");
            if (x.Bots.Any(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase))) return State.Error(409, "A bot with that name already exists.");
            var bot = new BotRec { Id = state.NextId(), Name = name, Icon = (string?)body["icon"] ?? "🤖", ChannelId = channel, CalendarId = calendar, Token = NewToken(16), CreatedBy = me.Id };
            x.Bots.Add(bot);
            return BotsChanged(x, ev, new { Bot = bot.Info(), Url = $"{Base(ctx)}/api/hooks/{bot.Token}" });
        }));
        app.MapPost("/api/w/{ws}/bots/{id:int}/rotate", (HttpContext ctx, string ws, int id) => Do(state, ctx, ws, Inviter, (w, me, x, ev) =>
        {
            if (x.Bots.FirstOrDefault(b => b.Id == id) is not { } bot) return State.Error(404, "That bot is gone.");
            bot.Token = NewToken(16);
            return Ok(new { Url = $"{Base(ctx)}/api/hooks/{bot.Token}" });
        }));
        app.MapPatch("/api/w/{ws}/bots/{id:int}", (HttpContext ctx, string ws, int id, JsonObject body) => Do(state, ctx, ws, Inviter, (w, me, x, ev) =>
        {
            if (x.Bots.FirstOrDefault(b => b.Id == id) is not { } bot) return State.Error(404, "That bot is gone.");
            if ((bool?)body["disabled"] is { } off) bot.Disabled = off ? true : null;
            return BotsChanged(x, ev, new { Bot = bot.Info() });
        }));
        app.MapDelete("/api/w/{ws}/bots/{id:int}", (HttpContext ctx, string ws, int id) => Do(state, ctx, ws, Inviter, (w, me, x, ev) =>
            x.Bots.RemoveAll(b => b.Id == id) > 0 ? BotsChanged(x, ev, new { Ok = true }) : State.Error(404, "That bot is gone.")));
        // A bot's incoming address: {text} is posted in its channel, as the bot.
        app.MapPost("/api/hooks/{token}", async (string token, JsonObject body) =>
        {
            Workspace? w = null;
            Channel? c = null;
            Message? m = null;
            lock (state.Gate)
            {
                var hit = d.Ws.SelectMany(kv => kv.Value.Bots.Select(b => (Ws: kv.Key, Bot: b))).FirstOrDefault(p => p.Bot.Token == token);
                if (hit.Bot is not { } bot || state.Workspace(hit.Ws) is not { } found) return State.Error(404, "No bot has this address.");
                if (bot.Disabled == true) return State.Error(403, "This bot is turned off.");
                var text = ((string?)body["text"] ?? "").Trim();
                if (text == "") return State.Error(400, "Send {\"text\": \"…\"}.");
                if (bot.ChannelId is not int cid || found.Channel(cid) is not { } ch) return State.Error(400, "This bot posts in no channel.");
                (w, c) = (found, ch);
                m = new Message { Id = state.NextId(), ChannelId = ch.Id, UserId = bot.CreatedBy, BotId = bot.Id, Body = text, CreatedAt = State.Now };
                w.Messages[m.Id] = m;
                bot.LastUsedAt = m.CreatedAt;
            }
            await state.Sockets.ToChannel(w.Id, c, new { Type = "message", Message = m });
            return Ok(new { Ok = true, MessageId = m.Id });
        });

        // ---- custom emoji ----
        app.MapPost("/api/w/{ws}/emojis", async (HttpContext ctx, string ws) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            var name = form["name"].ToString().Trim().Trim(':').ToLowerInvariant();
            if (form.Files["file"] is not { } f) return State.Error(400, "Choose a picture.");
            using var ms = new MemoryStream();
            await f.CopyToAsync(ms);
            return await Do(state, ctx, ws, m => m.Role != "guest", (w, me, x, ev) =>
            {
                if (!EmojiRule.IsMatch(name)) return State.Error(400, "An emoji name is 2 to 32 letters, digits, _, + or -.");
                if (x.Emojis.Any(e => e.Name == name)) return State.Error(409, $":{name}: is taken.");
                x.Emojis.Add(new Emoji(name, me.Id, ms.ToArray(), f.ContentType));
                ev.Add(new { Type = "emojis", Emojis = Emojis(w, x) });
                return Ok(new { Emojis = Emojis(w, x) });
            });
        });
        app.MapDelete("/api/w/{ws}/emojis/{name}", (HttpContext ctx, string ws, string name) => Do(state, ctx, ws, m => m.Role != "guest", (w, me, x, ev) =>
        {
            if (x.Emojis.FirstOrDefault(e => e.Name == name) is not { } e) return State.Error(404, "That emoji is gone.");
            if (e.CreatedBy != me.Id && !Admin(me)) return State.Error(403, "Only its author or an admin can remove it.");
            x.Emojis.Remove(e);
            ev.Add(new { Type = "emojis", Emojis = Emojis(w, x) });
            return Ok(new { Emojis = Emojis(w, x) });
        }));
        app.MapGet("/api/w/{ws}/emojis/{name}/image", (HttpContext ctx, string ws, string name) => Do(state, ctx, ws, _ => true, (w, me, x, ev) =>
            x.Emojis.FirstOrDefault(e => e.Name == name) is { } e ? Results.Bytes(e.Image, e.Type) : Results.NotFound()));

        // ---- platform admin ----
        // The platform admin of the request, or the error to send.
        Account? PlatformAdmin(HttpContext ctx, out IResult error)
        {
            error = State.Error(401, "You are signed out.");
            if (state.AccountOf(ctx) is not { } a) return null;
            error = State.Error(403, "Only Nook admins can do that.");
            return a.PlatformAdmin == true ? a : null;
        }
        object Billing(Extra x)
        {
            var trialOver = x.Plan == "trial" && x.TrialEndsAt < State.Now;
            var plan = x.Plan is "auto" || trialOver ? "free" : x.Plan;
            return new { Plan = plan, StoredPlan = x.Plan, x.TrialEndsAt, Custom = x.Custom?.DeepClone(), BillingOn = false };
        }
        object AdminWs(Workspace w)
        {
            var x = X(state, w);
            var owner = w.Members.FirstOrDefault(m => m.Role == "owner");
            var msgs = w.Messages.Values.Where(m => m.Deleted != true).ToList();
            return new
            {
                w.Id, w.Name, w.Slug, x.CreatedAt, x.ClosedAt, x.SuspendedAt,
                Members = w.Members.Count(m => m.Role != "guest" && m.Deactivated != true), Guests = w.Members.Count(m => m.Role == "guest"),
                Owner = owner == null ? null : new { owner.Name, owner.Email },
                Messages = msgs.Count, LastMessageAt = msgs.LastOrDefault()?.CreatedAt, Billing = Billing(x),
            };
        }
        app.MapGet("/api/admin/overview", (HttpContext ctx) =>
        {
            if (PlatformAdmin(ctx, out var error) is not { } a) return error;
            lock (state.Gate)
                return Ok(new
                {
                    Me = a.Email,
                    Totals = new { Workspaces = state.Workspaces.Count, ClosedWorkspaces = state.Workspaces.Count(w => X(state, w).ClosedAt != null), Accounts = state.Accounts.Count, NewAccountsThisWeek = state.Accounts.Count(acc => acc.CreatedAt > State.Now - 7 * 86_400_000L) },
                    Workspaces = state.Workspaces.Select(AdminWs).ToList(),
                    Accounts = state.Accounts.Select(acc => new
                    {
                        acc.Id, acc.Email, acc.Name, acc.CreatedAt, acc.LastSignIn, DisabledAt = d.Disabled.TryGetValue(acc.Id, out var at) ? at : (long?)null,
                        TwoFactor = AccountArea.SecurityOf(state, acc.Id).Secret != null,
                        Workspaces = state.Workspaces.Where(w => w.MemberFor(acc.Id) != null).Select(w => new
                        {
                            w.Id, w.Name, Closed = X(state, w).ClosedAt != null, w.MemberFor(acc.Id)!.Role, w.MemberFor(acc.Id)!.Deactivated,
                        }).ToList(),
                    }).ToList(),
                    Audit = d.Audit,
                });
        });
        app.MapPost("/api/admin/workspaces/{id}/{action}", async (HttpContext ctx, string id, string action) =>
        {
            if (PlatformAdmin(ctx, out var error) is not { } a) return error;
            JsonObject body = [];
            if (ctx.Request.HasJsonContentType()) body = await JsonSerializer.DeserializeAsync<JsonObject>(ctx.Request.Body) ?? [];
            lock (state.Gate)
            {
                if (state.Workspace(id) is not { } w) return State.Error(404, "Workspace not found.");
                var x = X(state, w);
                switch (action)
                {
                    case "suspend": x.SuspendedAt = State.Now; break;
                    case "reactivate": x.SuspendedAt = null; break;
                    case "close": x.ClosedAt = State.Now; break;
                    case "reopen": x.ClosedAt = null; break;
                    case "plan":
                        var plan = (string?)body["plan"];
                        if (plan is not ("auto" or "free" or "trial" or "pro" or "comp")) return State.Error(400, "Unknown plan.");
                        if (plan == "trial" && (long?)body["trialEndsAt"] is not > 0) return State.Error(400, "A trial needs an end date.");
                        (x.Plan, x.TrialEndsAt) = (plan, plan == "trial" ? (long?)body["trialEndsAt"] : null);
                        Audit(state, a, "plan", w.Id, details: new { Plan = plan, w.Name });
                        return Ok(new { Ok = true });
                    case "custom-plan":
                        if (body["custom"] is JsonObject c && ((string?)c["name"] ?? "").Trim() == "") return State.Error(400, "A custom plan needs a name.");
                        x.Custom = body["custom"]?.DeepClone() as JsonObject;
                        Audit(state, a, "custom-plan", w.Id, details: new { w.Name, Custom = x.Custom == null ? null : new { Name = (string?)x.Custom["name"] } });
                        return Ok(new { Ok = true });
                    case "delete":
                        if (((string?)body["confirm"])?.Trim() != w.Name) return State.Error(400, "Type the workspace's name exactly to delete it.");
                        state.Workspaces.Remove(w);
                        d.Ws.Remove(w.Id);
                        Audit(state, a, "delete", w.Id, details: new { w.Name });
                        return Ok(new { Ok = true });
                    default: return State.Error(404, "Unknown action.");
                }
                Audit(state, a, action, w.Id, details: new { w.Name });
                return Ok(new { Ok = true });
            }
        });
        app.MapPost("/api/admin/accounts/{id:int}/{action}", (HttpContext ctx, int id, string action) =>
        {
            if (PlatformAdmin(ctx, out var error) is not { } a) return error;
            lock (state.Gate)
            {
                if (state.Accounts.FirstOrDefault(x => x.Id == id) is not { } acc) return State.Error(404, "Account not found.");
                string? password = null;
                void SignOut() { foreach (var t in state.Sessions.Where(kv => kv.Value == id).Select(kv => kv.Key).ToList()) state.Sessions.Remove(t); }
                switch (action)
                {
                    case "password": State.SetPassword(acc, password = NewToken(6)); SignOut(); break;
                    case "2fa-reset": var s = AccountArea.SecurityOf(state, id); (s.Secret, s.PendingSecret) = (null, null); s.BackupCodes.Clear(); break;
                    case "disable": d.Disabled[id] = State.Now; SignOut(); break;
                    case "enable": d.Disabled.Remove(id); break;
                    default: return State.Error(404, "Unknown action.");
                }
                Audit(state, a, "account-" + action, accountId: id, details: new { acc.Email });
                return Ok(new { Ok = true, Password = password });
            }
        });
    }
}
