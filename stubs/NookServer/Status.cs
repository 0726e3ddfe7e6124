// A stand-in for the Nook server: your status, do-not-disturb, busy and profile photo
// (/api/w/{ws}/me/status|dnd|busy|avatar), each change sent to everyone as a websocket "user" event.
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace NookServer;

public static class StatusArea
{
    record Photo(byte[] Bytes, string Type);

    static readonly ConditionalWeakTable<State, Dictionary<int, Photo>> photos = new();

    /// <summary>The member's whole user to them, without prefs to the others; the reply is theirs.</summary>
    static async Task<IResult> Changed(State state, Workspace w, Member me)
    {
        object mine, theirs;
        lock (state.Gate) { mine = me.View(true); theirs = me.View(false); }
        await state.Sockets.ToUser(w.Id, me.Id, new { Type = "user", User = mine });
        await state.Sockets.ToWorkspace(w.Id, new { Type = "user", User = theirs }, except: me.Id);
        return Results.Json(new { User = mine }, State.Json);
    }

    public static void Map(WebApplication app, State state)
    {
        // Empty emoji and text clear the status; a missing until never expires.
        app.MapPost("/api/w/{ws}/me/status", async (HttpContext ctx, string ws, JsonObject body) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            var emoji = (string?)body["emoji"] ?? "";
            var text = ((string?)body["text"] ?? "").Trim();
            if (text.Length > 100) return State.Error(400, "Keep the status under 100 characters.");
            lock (state.Gate)
                me.Status = emoji == "" && text == "" ? null : new JsonObject { ["emoji"] = emoji, ["text"] = text, ["until"] = (long?)body["until"] };
            return await Changed(state, w, me);
        });

        // A missing until turns do-not-disturb off.
        app.MapPost("/api/w/{ws}/me/dnd", async (HttpContext ctx, string ws, JsonObject body) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            lock (state.Gate) me.DndUntil = (long?)body["until"];
            return await Changed(state, w, me);
        });

        app.MapPost("/api/w/{ws}/me/busy", async (HttpContext ctx, string ws, JsonObject body) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            lock (state.Gate) me.Busy = (long?)body["until"] is { } until ? new JsonObject { ["until"] = until, ["reason"] = "status" } : null;
            return await Changed(state, w, me);
        });

        app.MapPost("/api/w/{ws}/me/avatar", async (HttpContext ctx, string ws) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            if (!ctx.Request.HasFormContentType) return State.Error(400, "Send the photo as a file.");
            var file = (await ctx.Request.ReadFormAsync()).Files["file"];
            if (file == null || !(file.ContentType ?? "").StartsWith("image/")) return State.Error(400, "Choose a picture.");
            using var copy = new MemoryStream();
            await file.CopyToAsync(copy);
            lock (state.Gate)
            {
                photos.GetValue(state, _ => [])[me.Id] = new Photo(copy.ToArray(), file.ContentType!);
                me.AvatarUrl = $"/api/w/{w.Id}/users/{me.Id}/avatar?v={state.NextId()}";
            }
            return await Changed(state, w, me);
        });

        app.MapDelete("/api/w/{ws}/me/avatar", async (HttpContext ctx, string ws) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            lock (state.Gate)
            {
                photos.GetValue(state, _ => []).Remove(me.Id);
                me.AvatarUrl = null;
            }
            return await Changed(state, w, me);
        });

        app.MapGet("/api/w/{ws}/users/{id:int}/avatar", (HttpContext ctx, string ws, int id) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member _)) return error;
            lock (state.Gate)
                return w.User(id) != null && photos.GetValue(state, _ => []).TryGetValue(id, out var p)
                    ? Results.Bytes(p.Bytes, p.Type) : Results.NotFound();
        });
    }
}
