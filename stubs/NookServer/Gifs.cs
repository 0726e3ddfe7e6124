// A stand-in for the GIF service (its API under /klipy, its CDN under /klipy-static/) over the few small
// GIFs in stubs/NookServer/gifs: trending (most shared first), search by name, and the share ping. The
// client reaches it with NOOK_GIFS set to this server; bootstrap's "gifs" hands out the key it checks.
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace NookServer;

public static class GifsArea
{
    public const string Key = "nook-stub-gifs";

    static readonly ConditionalWeakTable<State, Dictionary<string, int>> shares = new();

    static string Folder => Path.Combine(AppContext.BaseDirectory, "gifs");

    static List<string> Slugs() => Directory.Exists(Folder)
        ? Directory.GetFiles(Folder, "*.gif").Select(f => Path.GetFileNameWithoutExtension(f)).Order().ToList() : [];

    static IResult Page(HttpContext ctx, IEnumerable<string> slugs, int perPage)
    {
        var files = $"{ctx.Request.Scheme}://{ctx.Request.Host}/klipy-static/";
        var list = slugs.Take(Math.Clamp(perPage, 1, 50)).Select(s => new
        {
            slug = s, title = s.Replace('-', ' '),
            file = new { md = new { gif = new { url = files + s + ".gif" } }, sm = new { gif = new { url = files + s + ".gif" } } },
        }).ToList();
        // current_page and has_next are fixed and no page parameter is read, so every call gets
        // only the first page, unlike Klipy, which pages through results; per_page echoes the
        // request even past the clamp to 50.
        return Results.Json(new { result = true, data = new { data = list, current_page = 1, per_page = perPage, has_next = false } });
    }

    public static void Map(WebApplication app, State state)
    {
        var shared = shares.GetValue(state, _ => []);
        state.BootstrapExtras.Add((w, me, snapshot) => snapshot["gifs"] = JsonSerializer.SerializeToNode(new { Key, CustomerId = $"{w.Id}-{me.Id}" }, State.Json));

        app.MapGet("/klipy/api/v1/{key}/gifs/trending", (HttpContext ctx, string key, int? per_page) =>
        {
            if (key != Key) return Results.Json(new { result = false, message = "Unknown key." }, statusCode: 401);
            lock (state.Gate) return Page(ctx, Slugs().OrderByDescending(s => shared.GetValueOrDefault(s)), per_page ?? 24);
        });

        app.MapGet("/klipy/api/v1/{key}/gifs/search", (HttpContext ctx, string key, string? q, int? per_page) =>
        {
            if (key != Key) return Results.Json(new { result = false, message = "Unknown key." }, statusCode: 401);
            var words = (q ?? "").ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return Page(ctx, Slugs().Where(s => words.All(w => s.Contains(w))), per_page ?? 24);
        });

        app.MapPost("/klipy/api/v1/{key}/gifs/share/{slug}", (string key, string slug) =>
        {
            if (key != Key || !Slugs().Contains(slug)) return Results.Json(new { result = false }, statusCode: 404);
            lock (state.Gate) shared[slug] = shared.GetValueOrDefault(slug) + 1;
            return Results.Json(new { result = true });
        });

        app.MapGet("/klipy-static/{file}", (string file) =>
            Slugs().Contains(Path.GetFileNameWithoutExtension(file)) && file.EndsWith(".gif")
                ? Results.File(Path.Combine(Folder, file), "image/gif") : Results.NotFound());
    }
}
