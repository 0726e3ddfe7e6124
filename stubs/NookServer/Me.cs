// A stand-in for the Nook server: you in a workspace — onboarding, seen-app, profile and prefs (/api/w/{ws}/me, /onboarding),
// and the off-work spell your working hours (prefs.workingHours) give in your time zone.
using System.Text.Json.Nodes;

namespace NookServer;

public static class MeArea
{
    static readonly string[] Days = ["sun", "mon", "tue", "wed", "thu", "fri", "sat"];

    static int Minutes(string? hhmm) => hhmm?.Split(':') is [var h, var m] && int.TryParse(h, out var hh) && int.TryParse(m, out var mm) ? hh * 60 + mm : 0;

    /// <summary>Off work now by the member's own working hours, in their zone (UTC when unknown): {until: the next start},
    /// or null while working, with hours off or not shown. A range ending at or before its start runs past midnight.</summary>
    public static JsonObject? OffWork(JsonObject prefs, string? timeZone)
    {
        if (prefs["workingHours"] is not JsonObject hours || (bool?)hours["enabled"] != true || (bool?)hours["showOffWork"] == false) return null;
        var zone = TimeZoneInfo.Utc;
        try { if (timeZone != null) zone = TimeZoneInfo.FindSystemTimeZoneById(timeZone); } catch (TimeZoneNotFoundException) { }
        var now = DateTimeOffset.UtcNow;
        var today = TimeZoneInfo.ConvertTime(now, zone).Date;
        long? until = null;
        for (var day = today.AddDays(-1); day <= today.AddDays(8); day = day.AddDays(1))
            foreach (var range in hours["days"]?[Days[(int)day.DayOfWeek]] as JsonArray ?? [])
            {
                int start = Minutes((string?)range?["start"]), end = Minutes((string?)range?["end"]);
                if (start == end) continue;
                DateTimeOffset At(int minutes)
                {
                    var t = day.AddMinutes(minutes);
                    while (zone.IsInvalidTime(t)) t = t.AddMinutes(30);
                    return TimeZoneInfo.ConvertTimeToUtc(t, zone);
                }
                var from = At(start);
                if (from <= now && now < At(end > start ? end : end + 1440)) return null;
                if (from > now && (until == null || from.ToUnixTimeMilliseconds() < until)) until = from.ToUnixTimeMilliseconds();
            }
        return new JsonObject { ["until"] = until };
    }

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
