// A stand-in for the Nook server: you in a workspace — onboarding, seen-app, profile and prefs (/api/w/{ws}/me, /onboarding).
using System.Text.Json.Nodes;

namespace NookServer;

public static class MeArea
{
    public static void Map(WebApplication app, State state)
    {
        app.MapPost("/api/w/{ws}/me/seen-app", (HttpContext ctx, string ws, JsonObject body) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            lock (state.Gate)
            {
                if ((string?)body["source"] is { Length: > 0 } source && !me.Apps.Contains(source)) me.Apps.Add(source);
                return Results.Json(new { Onboarding = me.Onboarding(w) }, State.Json);
            }
        });

        app.MapGet("/api/w/{ws}/onboarding", (HttpContext ctx, string ws) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            lock (state.Gate) return Results.Json(new { Onboarding = me.Onboarding(w) }, State.Json);
        });

        app.MapPost("/api/w/{ws}/onboarding", (HttpContext ctx, string ws, JsonObject body) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            lock (state.Gate)
            {
                if ((bool?)body["hideChecklist"] == true) me.Dismissed = true;
                if ((bool?)body["welcomeDone"] == true) { me.Welcome = true; me.NewMember = false; }
                return Results.Json(new { Onboarding = me.Onboarding(w) }, State.Json);
            }
        });

        // Any of name, title, timeZone, prefs; a prefs key set to null is cleared.
        app.MapPatch("/api/w/{ws}/me", async (HttpContext ctx, string ws, JsonObject body) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            object mine, theirs;
            lock (state.Gate)
            {
                if ((string?)body["name"] is { } name)
                {
                    if (name.Trim() == "") return State.Error(400, "Your name can't be empty.");
                    me.Name = name.Trim();
                }
                if ((string?)body["title"] is { } title) me.Title = title.Trim();
                if ((string?)body["timeZone"] is { } zone) me.TimeZone = zone;
                if (body["prefs"] is JsonObject prefs)
                    foreach (var (key, value) in prefs)
                        if (value is null) me.Prefs.Remove(key); else me.Prefs[key] = value.DeepClone();
                mine = me.View(true);
                theirs = me.View(false);
            }
            await state.Sockets.ToUser(w.Id, me.Id, new { Type = "user", User = mine });
            await state.Sockets.ToWorkspace(w.Id, new { Type = "user", User = theirs }, except: me.Id);
            return Results.Json(new { User = mine }, State.Json);
        });
    }
}
