// A stand-in for the Nook server: uploads (/api/w/{ws}/files) kept in memory, their bytes, and the
// files page — folders by conversation and a paged, filtered list of the files posted in messages.
using System.Runtime.CompilerServices;

namespace NookServer;

/// <summary>An uploaded file; its random id is also what lets a browser open it without a session.</summary>
public record StoredFile(string WorkspaceId, FileRef Ref, byte[] Bytes, int UserId, long CreatedAt);

public static class FilesArea
{
    const int PageSize = 50;
    static readonly ConditionalWeakTable<State, Dictionary<string, StoredFile>> stores = new();

    static Dictionary<string, StoredFile> Of(State state) => stores.GetValue(state, _ => []);

    /// <summary>The upload with this id in the workspace, or null; for messages and tasks that carry fileIds (take state.Gate).</summary>
    public static FileRef? Find(State state, string workspaceId, string id)
        => Of(state).TryGetValue(id, out var f) && f.WorkspaceId == workspaceId ? f.Ref : null;

    /// <summary>The uploads of these ids in the workspace, or null with the first unknown id.</summary>
    public static List<FileRef>? FindAll(State state, string workspaceId, IEnumerable<string> ids, out string? unknown)
    {
        var found = new List<FileRef>();
        unknown = null;
        foreach (var id in ids)
        {
            if (Find(state, workspaceId, id) is not { } f) { unknown = id; return null; }
            found.Add(f);
        }
        return found;
    }

    /// <summary>The files page's kinds: images, media (video, audio), docs, other.</summary>
    static string KindOf(FileRef f)
    {
        if (f.Type.StartsWith("image/")) return "images";
        if (f.Type.StartsWith("video/") || f.Type.StartsWith("audio/")) return "media";
        var ext = Path.GetExtension(f.Name).ToLowerInvariant();
        return f.Type.StartsWith("text/") || f.Type == "application/pdf" || f.Type.Contains("officedocument") || f.Type.Contains("msword")
            || f.Type.Contains("ms-excel") || f.Type.Contains("ms-powerpoint") || f.Type.Contains("opendocument")
            || ext is ".pdf" or ".doc" or ".docx" or ".xls" or ".xlsx" or ".ppt" or ".pptx" or ".txt" or ".md" or ".csv" or ".odt" or ".ods"
            ? "docs" : "other";
    }

    /// <summary>Every file posted in the user's channels, newest message first, with its place as a cursor.</summary>
    static IEnumerable<(string Cursor, object Item, FileRef F, Message M)> Posted(Workspace w, int userId, int? channelId)
    {
        var channels = w.ChannelsOf(userId).Select(c => c.Id).ToHashSet();
        foreach (var m in w.Messages.Values.Reverse())
        {
            if (m.Deleted == true || m.Files.Count == 0 || !channels.Contains(m.ChannelId) || (channelId != null && m.ChannelId != channelId)) continue;
            for (var i = 0; i < m.Files.Count; i++)
            {
                var f = m.Files[i];
                yield return ($"{m.Id}.{i}", new
                {
                    f.Id, f.Name, f.Size, m.CreatedAt, m.UserId, m.ChannelId, MessageId = m.Id, m.ParentId, Info = f,
                }, f, m);
            }
        }
    }

    public static void Map(WebApplication app, State state)
    {
        // multipart field "file", or the raw body with X-File-Name (escaped) and Content-Type.
        app.MapPost("/api/w/{ws}/files", async (HttpContext ctx, string ws) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            string name, type;
            byte[] bytes;
            if (ctx.Request.HasFormContentType)
            {
                var form = await ctx.Request.ReadFormAsync();
                if (form.Files.GetFile("file") is not { } part) return State.Error(400, "No file was sent.");
                name = part.FileName;
                type = part.ContentType;
                using var buffer = new MemoryStream();
                await part.CopyToAsync(buffer);
                bytes = buffer.ToArray();
            }
            else
            {
                name = Uri.UnescapeDataString(ctx.Request.Headers["X-File-Name"].ToString());
                type = ctx.Request.ContentType ?? "application/octet-stream";
                using var buffer = new MemoryStream();
                await ctx.Request.Body.CopyToAsync(buffer);
                bytes = buffer.ToArray();
            }
            name = Path.GetFileName(name.Trim());
            if (name.Length == 0) return State.Error(400, "The file needs a name.");
            var file = new FileRef(Guid.NewGuid().ToString("N"), name, bytes.LongLength, string.IsNullOrEmpty(type) ? "application/octet-stream" : type);
            lock (state.Gate) Of(state)[file.Id] = new StoredFile(w.Id, file, bytes, me.Id, State.Now);
            return Results.Json(new { File = file }, State.Json);
        });

        // Capability-style: the id is unguessable, so the system browser can open it without the session cookie.
        app.MapGet("/api/w/{ws}/files/{id}", (HttpContext ctx, string ws, string id) =>
        {
            StoredFile? f;
            lock (state.Gate) f = Of(state).GetValueOrDefault(id);
            if (f == null || f.WorkspaceId != ws) return State.Error(404, "File not found.");
            return ctx.Request.Query.ContainsKey("download")
                ? Results.File(f.Bytes, f.Ref.Type, f.Ref.Name)
                : Results.File(f.Bytes, f.Ref.Type);
        });

        app.MapGet("/api/w/{ws}/files/folders", (HttpContext ctx, string ws) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            lock (state.Gate)
            {
                var folders = Posted(w, me.Id, null).GroupBy(x => x.M.ChannelId).Select(g => new
                {
                    ChannelId = g.Key, Count = g.Count(), Size = g.Sum(x => x.F.Size), LastAt = g.Max(x => x.M.CreatedAt),
                }).ToList();
                return Results.Json(new { Folders = folders }, State.Json);
            }
        });

        // channelId, kind (images|docs|media|other), q (in the name) and before (a previous page's next) are all optional.
        app.MapGet("/api/w/{ws}/files", (HttpContext ctx, string ws, int? channelId, string? kind, string? q, string? before) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            lock (state.Gate)
            {
                if (channelId is { } c && w.Channel(c)?.MemberIds.Contains(me.Id) != true) return State.Error(404, "Conversation not found.");
                var all = Posted(w, me.Id, channelId)
                    .Where(x => string.IsNullOrEmpty(kind) || KindOf(x.F) == kind)
                    .Where(x => string.IsNullOrWhiteSpace(q) || x.F.Name.Contains(q.Trim(), StringComparison.CurrentCultureIgnoreCase));
                if (!string.IsNullOrEmpty(before)) all = all.SkipWhile(x => x.Cursor != before).Skip(1);
                var page = all.Take(PageSize + 1).ToList();
                var next = page.Count > PageSize ? page[PageSize - 1].Cursor : null;
                return Results.Json(new { Files = page.Take(PageSize).Select(x => x.Item).ToList(), Next = next }, State.Json);
            }
        });
    }
}
