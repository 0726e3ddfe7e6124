// A stand-in for the Nook server: the workspace snapshot (/api/w/{ws}/bootstrap) and summary.
using System.Text.Json;

namespace NookServer;

public static class WorkspaceArea
{
    public static void Map(WebApplication app, State state)
    {
        app.MapGet("/api/w/{ws}/bootstrap", (HttpContext ctx, string ws) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            // The caller is about to open its socket, so it counts as online already.
            var online = state.Sockets.Online(ws).Union([me.Id]).Order().ToList();
            lock (state.Gate)
            {
                var snapshot = JsonSerializer.SerializeToNode(new
                {
                    Me = me.View(true),
                    Workspace = w.Info(),
                    Users = w.Members.Select(m => m.View(m == me)).ToList(),
                    Channels = w.ChannelsOf(me.Id).Select(c => c.View(w, me.Id)).ToList(),
                    OnlineIds = online,
                    Bots = Array.Empty<object>(),
                    NotificationsUnread = 0,
                    Groups = Array.Empty<object>(),
                    Onboarding = me.Onboarding(w),
                }, State.Json)!.AsObject();
                foreach (var add in state.BootstrapExtras) add(w, me, snapshot);
                return Results.Json(snapshot, State.Json);
            }
        });

        app.MapGet("/api/w/{ws}/summary", (HttpContext ctx, string ws) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            lock (state.Gate)
            {
                var counts = w.ChannelsOf(me.Id).Select(c => c.Counts(w, me.Id)).ToList();
                return Results.Json(new
                {
                    w.Id, w.Name, w.LogoUrl, w.Accent,
                    Unread = counts.Sum(c => c.Unread),
                    Mentions = counts.Sum(c => c.Mentions),
                }, State.Json);
            }
        });
    }
}
