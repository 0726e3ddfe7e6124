// A stand-in for the Nook server: workspaces of your own — create one, join one by an invite link,
// leave one — plus the invite tokens those links carry and the web app's home page ("open Nook in
// the browser", with the ?settings=connections page where Zoom is connected).
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace NookServer;

/// <summary>An invite link's token, in the client's Invite shape (Url is built per request).</summary>
public class JoinInvite
{
    public string Token { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
    public string? Email { get; set; }
    public string Role { get; set; } = "member";
    public List<int> ChannelIds { get; set; } = [];
    public long CreatedAt { get; set; } = State.Now;
    public long ExpiresAt { get; set; } = State.Now + 14L * 24 * 3600 * 1000;
    public int Uses { get; set; }
    public bool Permanent { get; set; }
}

public static class WorkspacesArea
{
    static readonly ConditionalWeakTable<State, List<JoinInvite>> invites = new();

    /// <summary>Every workspace's invite tokens (use under state.Gate); admin's invite endpoints add to it.</summary>
    public static List<JoinInvite> Invites(State state) => invites.GetValue(state, _ => []);

    static string Slug(State state, string name)
    {
        var root = Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        if (root == "") root = "workspace";
        var slug = root;
        for (int i = 2; state.Workspaces.Any(w => w.Slug == slug); i++) slug = $"{root}-{i}";
        return slug;
    }

    static Member NewMember(State state, Account a, string role) => new()
    {
        Id = state.NextId(), AccountId = a.Id, Email = a.Email, Name = a.Name, Role = role, NewMember = true,
    };

    /// <summary>Adds the account with the role to the workspace, its default channels and those named
    /// (take state.Gate); returns the new member and the channels it joined.</summary>
    public static (Member, List<Channel>) AddMember(State state, Workspace w, Account a, string role, ICollection<int> channelIds)
    {
        var me = NewMember(state, a, role);
        w.Members.Add(me);
        var joined = w.Channels.Where(c => c.IsDefault == true || channelIds.Contains(c.Id)).ToList();
        joined.ForEach(c => c.MemberIds.Add(me.Id));
        return (me, joined);
    }

    /// <summary>Tells the workspace of a member who joined, and each channel they joined its new view.</summary>
    public static async Task Announce(State state, Workspace w, Member me, List<Channel> joined)
    {
        await state.Sockets.ToWorkspace(w.Id, new { Type = "user", User = me.View(false) }, except: me.Id);
        foreach (var c in joined)
        {
            object view;
            lock (state.Gate) view = c.View(w, me.Id);
            await state.Sockets.ToChannel(w.Id, c, new { Type = "channel", Channel = view });
        }
    }

    public static void Map(WebApplication app, State state)
    {
        app.MapPost("/api/workspaces", (HttpContext ctx, JsonObject body) =>
        {
            if (state.AccountOf(ctx) is not { } a) return State.Error(401, "You are signed out.");
            var name = ((string?)body["name"] ?? "").Trim();
            if (name == "") return State.Error(400, "Give the workspace a name.");
            lock (state.Gate)
            {
                var w = new Workspace { Id = "w" + state.NextId(), Name = name, Slug = Slug(state, name) };
                var me = NewMember(state, a, "owner");
                me.NewMember = false;
                w.Members.Add(me);
                w.Channels.Add(new Channel
                {
                    Id = state.NextId(), Name = "general", Kind = "public", IsDefault = true,
                    CreatedAt = State.Now, CreatedBy = me.Id, MemberIds = [me.Id],
                });
                state.Workspaces.Add(w);
                return Results.Json(new { Workspace = w.Ref() }, State.Json);
            }
        });

        // The link's slug and token must name a live invite of that workspace.
        app.MapPost("/api/workspaces/{slug}/join/{token}", async (HttpContext ctx, string slug, string token) =>
        {
            if (state.AccountOf(ctx) is not { } a) return State.Error(401, "You are signed out.");
            Workspace w;
            Member me;
            List<Channel> joined;
            lock (state.Gate)
            {
                var invite = Invites(state).FirstOrDefault(i => i.Token == token);
                var found = state.Workspaces.FirstOrDefault(x => x.Slug == slug);
                if (found == null || invite == null || invite.WorkspaceId != found.Id || invite.ExpiresAt < State.Now)
                    return State.Error(404, "This invite link isn't valid any more.");
                if (invite.Email is { Length: > 0 } only && !string.Equals(only, a.Email, StringComparison.OrdinalIgnoreCase))
                    return State.Error(403, "This invite is for another email address.");
                w = found;
                if (w.MemberFor(a.Id) is { } already) return Results.Json(new { Workspace = w.Ref() }, State.Json);
                (me, joined) = AddMember(state, w, a, invite.Role, invite.ChannelIds);
                invite.Uses++;
                if (!invite.Permanent && invite.Email != null) Invites(state).Remove(invite);
            }
            await Announce(state, w, me, joined);
            return Results.Json(new { Workspace = w.Ref() }, State.Json);
        });

        // An owner can leave only while another owner stays.
        app.MapPost("/api/workspaces/{ws}/leave", async (HttpContext ctx, string ws) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            List<Channel> left;
            lock (state.Gate)
            {
                if (me.Role == "owner" && !w.Members.Any(m => m != me && m.Role == "owner" && m.Deactivated != true))
                    return State.Error(400, "Make someone else an owner before you leave.");
                left = w.ChannelsOf(me.Id).ToList();
                left.ForEach(c => c.MemberIds.Remove(me.Id));
                w.Members.Remove(me);
            }
            foreach (var c in left.Where(c => c.Kind != "dm"))
            {
                object view;
                lock (state.Gate) view = c.View(w, -1);
                await state.Sockets.ToChannel(w.Id, c, new { Type = "channel", Channel = view });
            }
            return Results.Json(new { Ok = true }, State.Json);
        });

        // The web app's home: who you are and your workspaces; ?settings=connections connects Zoom.
        app.MapGet("/", (HttpContext ctx) =>
        {
            if (state.AccountOf(ctx) is not { } a)
                return AccountArea.Page("Sign in to Nook", AccountArea.SignInForm("/", null, false, ("back", ctx.Request.QueryString.Value ?? "")));
            if (ctx.Request.Query["settings"] == "connections")
            {
                var on = CallsArea.ZoomConnected(state, a.Id);
                return AccountArea.Page("Connections", $"<p>Zoom: {(on ? "connected" : "not connected")}</p>" +
                    $"<form method=post action='/connections/zoom'><button>{(on ? "Disconnect Zoom" : "Connect Zoom")}</button></form>");
            }
            string list;
            lock (state.Gate)
                list = string.Concat(state.Workspaces.Where(w => w.MemberFor(a.Id) != null)
                    .Select(w => $"<li>{System.Net.WebUtility.HtmlEncode(w.Name)} ({w.Slug})</li>"));
            return AccountArea.Page("Nook", $"<p>Signed in as {System.Net.WebUtility.HtmlEncode(a.Email)}.</p><ul>{list}</ul>");
        });

        app.MapPost("/", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            if (AccountArea.CheckForm(state, form, out var error) is not { } a)
                return AccountArea.Page("Sign in to Nook", AccountArea.SignInForm("/", error, false, ("back", form["back"].ToString())), 401);
            AccountArea.SignIn(ctx, state, a.Id);
            var back = form["back"].ToString();
            return Results.Redirect("/" + (back.StartsWith('?') ? back : ""));
        });

        app.MapPost("/connections/zoom", (HttpContext ctx) =>
        {
            if (state.AccountOf(ctx) is not { } a) return Results.Redirect("/?settings=connections");
            CallsArea.SetZoomConnected(state, a.Id, !CallsArea.ZoomConnected(state, a.Id));
            return Results.Redirect("/?settings=connections");
        });
    }
}
