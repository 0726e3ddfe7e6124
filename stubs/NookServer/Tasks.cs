// A stand-in for the Nook server: tasks (/api/w/{ws}/tasks) kept in memory — by scope, with an
// assignee, due date, files and a linked message; done/undo, edit, delete, attach and remove files;
// marking a message as an action with an owner in chat adds the owner's task.
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace NookServer;

public class TaskRecord
{
    public int Id { get; set; }
    public string WorkspaceId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Notes { get; set; } = "";
    public int AssigneeId { get; set; }
    public int CreatedBy { get; set; }
    public long? DueAt { get; set; }
    public long? DoneAt { get; set; }
    public int? MessageId { get; set; }
    public int? ChannelId { get; set; }
    public long CreatedAt { get; set; }
    public List<FileRef> Files { get; set; } = [];
    public bool AllDay { get; set; } = true;

    /// <summary>The client's TaskItem.</summary>
    public object View() => new { Id, Title, Notes, AssigneeId, CreatedBy, DueAt, DoneAt, MessageId, ChannelId, CreatedAt, Files, AllDay };
}

public static class TasksArea
{
    static readonly ConditionalWeakTable<State, List<TaskRecord>> stores = new();

    static List<TaskRecord> Of(State state) => stores.GetValue(state, _ => []);

    static bool IsAdmin(Member m) => m.Role is "owner" or "admin";

    static bool Sees(Member me, TaskRecord t) => t.AssigneeId == me.Id || t.CreatedBy == me.Id || IsAdmin(me);

    /// <summary>The task, if the caller may see it, or null with the error to send.</summary>
    static TaskRecord? Find(State state, Workspace w, Member me, int id, out IResult error)
    {
        var t = Of(state).FirstOrDefault(t => t.Id == id && t.WorkspaceId == w.Id);
        error = State.Error(404, "Task not found.");
        return t != null && Sees(me, t) ? t : null;
    }

    /// <summary>The owner's task for an action marked on a message; returns its id (take state.Gate).</summary>
    public static int ForMessage(State state, Workspace w, Member by, int ownerId, string title, long? dueAt, Message m)
    {
        var t = new TaskRecord
        {
            Id = state.NextId(), WorkspaceId = w.Id, Title = title, AssigneeId = ownerId, CreatedBy = by.Id, DueAt = dueAt,
            MessageId = m.Id, ChannelId = m.ChannelId, CreatedAt = State.Now,
        };
        Of(state).Add(t);
        return t.Id;
    }

    static string? Assignee(Workspace w, JsonNode? node, Member me, out int id)
    {
        id = node is null ? me.Id : (int)node;
        return w.User(id) is { Deactivated: not true } ? null : "That person can't be given tasks.";
    }

    public static void Map(WebApplication app, State state)
    {
        app.MapGet("/api/w/{ws}/tasks", (HttpContext ctx, string ws, string? scope) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            if (scope == "all" && !IsAdmin(me)) return State.Error(403, "Only admins can see everyone's tasks.");
            lock (state.Gate)
            {
                var list = Of(state).Where(t => t.WorkspaceId == w.Id && (scope switch
                {
                    "all" => true,
                    "created" => t.CreatedBy == me.Id && t.AssigneeId != me.Id,
                    _ => t.AssigneeId == me.Id,
                })).OrderByDescending(t => t.Id).Select(t => t.View()).ToList();
                return Results.Json(new { Tasks = list }, State.Json);
            }
        });

        // {title, assigneeId? (missing = me), dueAt?, allDay?, notes?, messageId?, fileIds?}
        app.MapPost("/api/w/{ws}/tasks", (HttpContext ctx, string ws, JsonObject body) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            var title = ((string?)body["title"] ?? "").Trim();
            if (title.Length == 0) return State.Error(400, "A task needs a title.");
            lock (state.Gate)
            {
                if (Assignee(w, body["assigneeId"], me, out var assignee) is { } bad) return State.Error(400, bad);
                var t = new TaskRecord
                {
                    Id = state.NextId(), WorkspaceId = w.Id, Title = title, Notes = (string?)body["notes"] ?? "",
                    AssigneeId = assignee, CreatedBy = me.Id, DueAt = (long?)body["dueAt"], AllDay = (bool?)body["allDay"] ?? true,
                    CreatedAt = State.Now,
                };
                if ((int?)body["messageId"] is { } mid)
                {
                    if (w.Messages.GetValueOrDefault(mid) is not { Deleted: not true } m || w.Channel(m.ChannelId)?.MemberIds.Contains(me.Id) != true)
                        return State.Error(404, "Message not found.");
                    t.MessageId = m.Id;
                    t.ChannelId = m.ChannelId;
                }
                if (body["fileIds"] is JsonArray ids)
                {
                    if (FilesArea.FindAll(state, w.Id, ids.Select(i => (string)i!), out _) is not { } files) return State.Error(400, "A file to attach was not found.");
                    t.Files = files;
                }
                Of(state).Add(t);
                return Results.Json(new { Task = t.View() }, State.Json);
            }
        });

        // {done} ticks or unticks; otherwise an edit {title, assigneeId, dueAt (null clears), notes, allDay}.
        app.MapPatch("/api/w/{ws}/tasks/{id:int}", (HttpContext ctx, string ws, int id, JsonObject body) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            lock (state.Gate)
            {
                if (Find(state, w, me, id, out error) is not { } t) return error;
                if (body.ContainsKey("done"))
                {
                    t.DoneAt = (bool?)body["done"] == true ? t.DoneAt ?? State.Now : null;
                    return Results.Json(new { Task = t.View() }, State.Json);
                }
                var title = ((string?)body["title"] ?? t.Title).Trim();
                if (title.Length == 0) return State.Error(400, "A task needs a title.");
                var assignee = t.AssigneeId;
                if (body.ContainsKey("assigneeId") && Assignee(w, body["assigneeId"], me, out assignee) is { } bad) return State.Error(400, bad);
                t.Title = title;
                t.AssigneeId = assignee;
                if (body.ContainsKey("dueAt")) t.DueAt = (long?)body["dueAt"];
                if ((string?)body["notes"] is { } notes) t.Notes = notes;
                if ((bool?)body["allDay"] is { } allDay) t.AllDay = allDay;
                return Results.Json(new { Task = t.View() }, State.Json);
            }
        });

        app.MapDelete("/api/w/{ws}/tasks/{id:int}", (HttpContext ctx, string ws, int id) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            lock (state.Gate)
            {
                if (Find(state, w, me, id, out error) is not { } t) return error;
                if (t.CreatedBy != me.Id && !IsAdmin(me)) return State.Error(403, "Only the task's creator can delete it.");
                Of(state).Remove(t);
                return Results.Json(new { Ok = true }, State.Json);
            }
        });

        app.MapPost("/api/w/{ws}/tasks/{id:int}/files", (HttpContext ctx, string ws, int id, JsonObject body) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            lock (state.Gate)
            {
                if (Find(state, w, me, id, out error) is not { } t) return error;
                var ids = (body["fileIds"] as JsonArray ?? []).Select(i => (string)i!);
                if (FilesArea.FindAll(state, w.Id, ids, out _) is not { } files) return State.Error(400, "A file to attach was not found.");
                t.Files.AddRange(files.Where(f => t.Files.All(x => x.Id != f.Id)));
                return Results.Json(new { Task = t.View() }, State.Json);
            }
        });

        app.MapDelete("/api/w/{ws}/tasks/{id:int}/files/{fileId}", (HttpContext ctx, string ws, int id, string fileId) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            lock (state.Gate)
            {
                if (Find(state, w, me, id, out error) is not { } t) return error;
                if (t.Files.RemoveAll(f => f.Id == fileId) == 0) return State.Error(404, "That file isn't on the task.");
                return Results.Json(new { Task = t.View() }, State.Json);
            }
        });
    }
}
