// A stand-in for the Nook server: the live websocket /api/w/{ws}/ws — ping/pong, presence,
// and the open sockets per workspace and user that every area pushes its events through.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace NookServer;

/// <summary>One open websocket of a signed-in member.</summary>
public class Connection(string workspaceId, int userId, WebSocket socket)
{
    public string WorkspaceId { get; } = workspaceId;
    public int UserId { get; } = userId;
    public WebSocket Socket { get; } = socket;
    /// <summary>The client's window focus, from its {"type":"focus","active":…} frames.</summary>
    public bool Active { get; set; } = true;
    readonly SemaphoreSlim sending = new(1, 1);

    public async Task Send(string text)
    {
        await sending.WaitAsync();
        try { await Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default); }
        catch { /* a dropped socket is removed by its own receive loop */ }
        finally { sending.Release(); }
    }
}

public class Sockets
{
    readonly Lock gate = new();
    readonly List<Connection> open = [];

    /// <summary>Every JSON frame a client sends (typing, focus, ...), with its "type"; for other areas to handle.</summary>
    public event Action<Connection, string, JsonElement>? Frame;

    public List<Connection> Of(string workspaceId)
    {
        lock (gate) return open.Where(c => c.WorkspaceId == workspaceId).ToList();
    }

    /// <summary>Users with at least one open socket in the workspace.</summary>
    public List<int> Online(string workspaceId) => Of(workspaceId).Select(c => c.UserId).Distinct().Order().ToList();

    public Task ToUser(string workspaceId, int userId, object payload) => ToUsers(workspaceId, [userId], payload);

    public Task ToUsers(string workspaceId, IEnumerable<int> userIds, object payload)
    {
        var ids = userIds.ToHashSet();
        return Send(Of(workspaceId).Where(c => ids.Contains(c.UserId)), payload);
    }

    /// <summary>To the channel's members (take a copy of MemberIds under state.Gate if it may change).</summary>
    public Task ToChannel(string workspaceId, Channel channel, object payload) => ToUsers(workspaceId, channel.MemberIds.ToList(), payload);

    public Task ToWorkspace(string workspaceId, object payload, int? except = null)
        => Send(Of(workspaceId).Where(c => c.UserId != except), payload);

    static Task Send(IEnumerable<Connection> to, object payload)
    {
        var text = JsonSerializer.Serialize(payload, State.Json);
        return Task.WhenAll(to.Select(c => c.Send(text)));
    }

    internal async Task Serve(Connection conn, CancellationToken stop)
    {
        bool first;
        lock (gate) { first = open.All(c => c.WorkspaceId != conn.WorkspaceId || c.UserId != conn.UserId); open.Add(conn); }
        if (first) await ToWorkspace(conn.WorkspaceId, new { Type = "presence", conn.UserId, Online = true }, except: conn.UserId);
        var buffer = new byte[16384];
        var message = new MemoryStream();
        try
        {
            while (conn.Socket.State == WebSocketState.Open)
            {
                var got = await conn.Socket.ReceiveAsync(buffer, stop);
                if (got.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, got.Count);
                if (!got.EndOfMessage) continue;
                var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                if (text == "ping") { await conn.Send("pong"); continue; }
                try
                {
                    using var doc = JsonDocument.Parse(text);
                    if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty("type", out var type)) continue;
                    if (type.GetString() == "focus" && doc.RootElement.TryGetProperty("active", out var active))
                        conn.Active = active.ValueKind == JsonValueKind.True;
                    Frame?.Invoke(conn, type.GetString() ?? "", doc.RootElement);
                }
                catch (JsonException) { }
            }
            if (conn.Socket.State == WebSocketState.CloseReceived)
                await conn.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        finally
        {
            bool last;
            lock (gate) { open.Remove(conn); last = open.All(c => c.WorkspaceId != conn.WorkspaceId || c.UserId != conn.UserId); }
            if (last) await ToWorkspace(conn.WorkspaceId, new { Type = "presence", conn.UserId, Online = false }, except: conn.UserId);
        }
    }
}

public static class SocketArea
{
    public static void Map(WebApplication app, State state)
    {
        var stopping = app.Lifetime.ApplicationStopping;
        app.Map("/api/w/{ws}/ws", async (HttpContext ctx, string ws) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            if (!ctx.WebSockets.IsWebSocketRequest) return State.Error(400, "Expected a websocket.");
            using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, stopping);
            await state.Sockets.Serve(new Connection(w.Id, me.Id, socket), stop.Token);
            return Results.Empty;
        });
    }
}
