// A stand-in for the Nook server: everything it holds, in memory, behind one lock.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace NookServer;

public class State
{
    public const string Cookie = "nook_session";

    /// <summary>The wire convention of the client's Json.Options: camelCase, nulls left out.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Take it around every read or change of the data below.</summary>
    public readonly Lock Gate = new();
    public List<Account> Accounts { get; } = [];
    public List<Workspace> Workspaces { get; } = [];
    /// <summary>session token → account id.</summary>
    public Dictionary<string, int> Sessions { get; } = [];
    public Sockets Sockets { get; } = new();
    /// <summary>Other areas add their bootstrap fields here (savedIds, scheduled, calls, ...); each runs under Gate.</summary>
    public List<Action<Workspace, Member, JsonObject>> BootstrapExtras { get; } = [];

    int lastId;

    /// <summary>The next id for users, channels, messages and anything else numbered.</summary>
    public int NextId() => Interlocked.Increment(ref lastId);

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public Workspace? Workspace(string id) => Workspaces.FirstOrDefault(w => w.Id == id);

    public Account? AccountByEmail(string email)
        => Accounts.FirstOrDefault(a => string.Equals(a.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));

    public static void SetPassword(Account a, string password)
    {
        a.Salt = RandomNumberGenerator.GetBytes(16);
        a.Hash = HashOf(password, a.Salt);
    }

    public static bool CheckPassword(Account a, string password)
        => a.Salt != null && a.Hash != null && CryptographicOperations.FixedTimeEquals(HashOf(password, a.Salt), a.Hash);

    static byte[] HashOf(string password, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

    /// <summary>Starts a session for the account, noting its last sign-in, and returns its token.</summary>
    public string NewSession(int accountId)
    {
        var token = Base64Url(RandomNumberGenerator.GetBytes(32));
        lock (Gate)
        {
            Sessions[token] = accountId;
            if (Accounts.FirstOrDefault(a => a.Id == accountId) is { } a) a.LastSignIn = Now;
        }
        return token;
    }

    static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>The signed-in account of this request's nook_session cookie, or null.</summary>
    public Account? AccountOf(HttpContext ctx)
    {
        if (ctx.Request.Cookies[Cookie] is not { } token) return null;
        lock (Gate)
            return Sessions.TryGetValue(token, out var id) ? Accounts.FirstOrDefault(a => a.Id == id) : null;
    }

    /// <summary>The workspace and the caller's member in it, or null with the error to send (401 signed out, 404 not a member).</summary>
    public (Workspace W, Member Me)? Caller(HttpContext ctx, string workspaceId, out IResult error)
    {
        error = Error(401, "You are signed out.");
        if (AccountOf(ctx) is not { } a) return null;
        error = Error(404, "Workspace not found.");
        lock (Gate)
            return Workspace(workspaceId) is { } w && w.MemberFor(a.Id) is { } me ? (w, me) : null;
    }

    public static IResult Error(int status, string message) => Results.Json(new { error = message }, Json, statusCode: status);
}
