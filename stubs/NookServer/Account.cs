// A stand-in for the Nook server: account security and the other ways in — two-step sign-in with a
// TOTP secret checked here and backup codes that work once, password change, other devices' sessions,
// linked sign-ins, passkeys (listed, added, removed), the browser hand-off page and its QR approval,
// and the Google/Apple start pages (offered only when seed.json's "providers" names them; their
// page is the same plain email-and-password form, the real providers aren't rebuilt).
using System.Buffers.Binary;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using QRCoder;

namespace NookServer;

/// <summary>One account's sign-in security.</summary>
public class Security
{
    public string? Secret { get; set; }
    public string? PendingSecret { get; set; }
    public long? Since { get; set; }
    public List<string> BackupCodes { get; set; } = [];
    public List<Passkey> Passkeys { get; } = [];
    public List<LinkedIdentity> Identities { get; } = [];
}

public record Passkey(string Id, string Name, long CreatedAt, long? LastUsedAt);
public record LinkedIdentity(string Provider, string Email, long CreatedAt);

public static class AccountArea
{
    class Poll { public bool Scanned, Cancelled; public int? AccountId; }

    class Data
    {
        public readonly Dictionary<int, Security> Accounts = [];
        public readonly Dictionary<string, int> Tickets = [];
        public readonly Dictionary<string, Poll> Polls = [];
        public readonly Dictionary<string, (int AccountId, string Challenge)> Challenges = [];
        public HashSet<string> Offered = [];
    }

    static readonly ConditionalWeakTable<State, Data> all = new();
    static Data Of(State state) => all.GetValue(state, _ => new Data());

    /// <summary>The account's security record (call under state.Gate).</summary>
    public static Security SecurityOf(State state, int accountId)
    {
        var d = Of(state);
        if (!d.Accounts.TryGetValue(accountId, out var s)) d.Accounts[accountId] = s = new Security();
        return s;
    }

    /// <summary>The sign-in services the seed offers, for /api/auth/providers.</summary>
    public static object Providers(State state)
    {
        lock (state.Gate) return new { Google = Of(state).Offered.Contains("google"), Apple = Of(state).Offered.Contains("apple") };
    }

    // ---- TOTP (RFC 6238: SHA-1, 30 s, 6 digits) and codes ----

    const string B32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    static string Base32(byte[] data)
    {
        var sb = new StringBuilder();
        for (int bit = 0; bit < data.Length * 8; bit += 5)
        {
            int v = 0;
            for (int i = 0; i < 5; i++)
                v = (v << 1) | (bit + i < data.Length * 8 ? (data[(bit + i) / 8] >> (7 - (bit + i) % 8)) & 1 : 0);
            sb.Append(B32[v]);
        }
        return sb.ToString();
    }

    static byte[] FromBase32(string s)
    {
        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var c in s.ToUpperInvariant())
        {
            buffer = (buffer << 5) | B32.IndexOf(c);
            if ((bits += 5) >= 8) { bytes.Add((byte)(buffer >> (bits - 8))); bits -= 8; }
        }
        return [.. bytes];
    }

    /// <summary>The six-digit code of a base32 secret at a moment.</summary>
    public static string Totp(string secret, DateTimeOffset at)
    {
        Span<byte> counter = stackalloc byte[8];
        BinaryPrimitives.WriteInt64BigEndian(counter, at.ToUnixTimeSeconds() / 30);
        var h = HMACSHA1.HashData(FromBase32(secret), counter);
        int o = h[^1] & 0xf;
        int bin = ((h[o] & 0x7f) << 24) | (h[o + 1] << 16) | (h[o + 2] << 8) | h[o + 3];
        return (bin % 1_000_000).ToString("D6");
    }

    static bool TotpMatches(string? secret, string code)
        => secret != null && code.Length == 6
           && new[] { -30, 0, 30 }.Any(d => Totp(secret, DateTimeOffset.UtcNow.AddSeconds(d)) == code);

    /// <summary>A current code of the secret, or one of the backup codes, which is used up (call under Gate).</summary>
    static bool CheckCode(Security s, string? raw)
    {
        var code = (raw ?? "").Trim().Replace(" ", "");
        if (TotpMatches(s.Secret, code)) return true;
        var backup = s.BackupCodes.FirstOrDefault(b => string.Equals(b, code, StringComparison.OrdinalIgnoreCase));
        return backup != null && s.BackupCodes.Remove(backup);
    }

    static List<string> NewBackupCodes()
        => Enumerable.Range(0, 10).Select(_ => Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant().Insert(4, "-")).ToList();

    /// <summary>The QR matrix of a text, one string of '0'/'1' per row, without a quiet zone.</summary>
    public static object Qr(string text)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var m = data.ModuleMatrix;
        const int quiet = 4;
        var size = m.Count - 2 * quiet;
        var rows = Enumerable.Range(quiet, size)
            .Select(r => string.Concat(Enumerable.Range(quiet, size).Select(c => m[r][c] ? '1' : '0'))).ToList();
        return new { Size = size, Rows = rows };
    }

    static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    static byte[] FromB64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    // ---- sessions and the browser pages ----

    /// <summary>Starts a session for the account on this response (the cookie Auth's login sets).</summary>
    public static void SignIn(HttpContext ctx, State state, int accountId)
        => ctx.Response.Cookies.Append(State.Cookie, state.NewSession(accountId), new CookieOptions
        {
            HttpOnly = true, Secure = ctx.Request.IsHttps, SameSite = SameSiteMode.Lax, Path = "/",
            Expires = DateTimeOffset.UtcNow.AddDays(30),
        });

    static string H(string? s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>A plain HTML page of the stand-in.</summary>
    public static IResult Page(string title, string body, int status = 200) => Results.Content(
        $"<!doctype html><html><head><meta charset=utf-8><meta name=viewport content='width=device-width'><title>{H(title)}</title>" +
        "<style>body{font-family:sans-serif;max-width:420px;margin:40px auto;padding:0 16px}input,button{display:block;margin:8px 0;padding:8px;width:100%}</style>" +
        $"</head><body><h2>{H(title)}</h2>{body}</body></html>", "text/html; charset=utf-8", Encoding.UTF8, status);

    /// <summary>The email-and-password form (with the two-step code field) that posts to `action`.</summary>
    public static string SignInForm(string action, string? error = null, bool cancel = false, params (string Name, string Value)[] hidden)
        => (error == null ? "" : $"<p style=color:#b00>{H(error)}</p>") +
           $"<form method=post action='{H(action)}'>" + string.Concat(hidden.Select(h => $"<input type=hidden name='{H(h.Name)}' value='{H(h.Value)}'>")) +
           "<input name=email type=email placeholder=Email autofocus><input name=password type=password placeholder=Password>" +
           "<input name=code placeholder='Two-step code (if it is on)' autocomplete=one-time-code><button>Sign in</button>" +
           (cancel ? "<button name=cancel value=1>Cancel</button>" : "") + "</form>";

    /// <summary>The account a posted sign-in form names, checking the password and, when on, the two-step code.</summary>
    public static Account? CheckForm(State state, IFormCollection form, out string error)
    {
        error = "Wrong email or password.";
        lock (state.Gate)
        {
            var a = state.AccountByEmail(form["email"].ToString());
            if (a == null || !State.CheckPassword(a, form["password"].ToString())) return null;
            var s = SecurityOf(state, a.Id);
            error = "That two-step code isn't right.";
            return s.Secret == null || CheckCode(s, form["code"]) ? a : null;
        }
    }

    static string? PollOf(HttpContext ctx) => ctx.Request.Query["poll"].ToString() is { Length: > 0 } p ? p : null;

    public static void Map(WebApplication app, State state)
    {
        var data = Of(state);
        // Which of google/apple the seed offers.
        var seed = Path.Combine(AppContext.BaseDirectory, "seed.json");
        if (File.Exists(seed) && JsonNode.Parse(File.ReadAllText(seed))?["providers"] is JsonArray offered)
            data.Offered = offered.Select(p => (string?)p ?? "").ToHashSet();

        // Password sign-in of an account with two-step on answers with a ticket for the code instead.
        app.Use(async (ctx, next) =>
        {
            if (!HttpMethods.IsPost(ctx.Request.Method) || ctx.Request.Path != "/api/auth/login") { await next(); return; }
            ctx.Request.EnableBuffering();
            JsonObject? body = null;
            try { body = await JsonSerializer.DeserializeAsync<JsonObject>(ctx.Request.Body); } catch (JsonException) { }
            ctx.Request.Body.Position = 0;
            string? ticket = null;
            lock (state.Gate)
                if (state.AccountByEmail((string?)body?["email"] ?? "") is { } a && State.CheckPassword(a, (string?)body?["password"] ?? "")
                    && SecurityOf(state, a.Id).Secret != null)
                    data.Tickets[ticket = B64Url(RandomNumberGenerator.GetBytes(18))] = a.Id;
            if (ticket == null) { await next(); return; }
            await Results.Json(new { TwoFactor = true, Ticket = ticket }, State.Json).ExecuteAsync(ctx);
        });

        app.MapPost("/api/auth/2fa/verify", (HttpContext ctx, JsonObject body) =>
        {
            lock (state.Gate)
            {
                if (!data.Tickets.TryGetValue((string?)body["ticket"] ?? "", out var id)) return State.Error(401, "This sign-in has expired. Start again.");
                if (!CheckCode(SecurityOf(state, id), (string?)body["code"])) return State.Error(401, "That code isn't right.");
                data.Tickets.Remove((string?)body["ticket"] ?? "");
                SignIn(ctx, state, id);
                return Results.Json(new { Ok = true }, State.Json);
            }
        });

        // The desktop polls this with "poll-<poll>" until the browser or phone approved it.
        app.MapPost("/api/auth/app-code", (HttpContext ctx, JsonObject body) =>
        {
            var code = ((string?)body["code"] ?? "").Replace("poll-", "");
            lock (state.Gate)
            {
                if (!data.Polls.TryGetValue(code, out var poll)) data.Polls[code] = poll = new Poll();
                if (poll.Cancelled) { data.Polls.Remove(code); return State.Error(410, "The sign-in was cancelled."); }
                if (poll.AccountId is not int id) return Results.Json(new { Pending = true, poll.Scanned }, State.Json);
                data.Polls.Remove(code);
                SignIn(ctx, state, id);
                return Results.Json(new { Ok = true }, State.Json);
            }
        });

        app.MapGet("/api/auth/qr", (string data) => Results.Json(Qr(data), State.Json));

        // The hand-off page: a browser (or phone, qr=1) already signed in approves the poll on
        // opening; otherwise its form signs in and approves.
        app.MapGet("/api/auth/app-handoff", (HttpContext ctx) =>
        {
            if (PollOf(ctx) is not { } p) return Page("Nook", "<p>This link is missing its code.</p>", 400);
            var qr = ctx.Request.Query["qr"] == "1";
            var a = state.AccountOf(ctx);
            lock (state.Gate)
            {
                if (!data.Polls.TryGetValue(p, out var poll)) data.Polls[p] = poll = new Poll();
                if (qr) poll.Scanned = true;
                if (a != null) poll.AccountId = a.Id;
            }
            var code = (p.Length >= 6 ? p[..3] + "-" + p[3..6] : p).ToUpperInvariant();
            return a != null
                ? Page("Signed in", $"<p>Signed in to Nook as {H(a.Email)} (code {code}). You can go back to the app.</p>")
                : Page("Sign in to Nook", $"<p>Code on your computer: <b>{code}</b></p>" + SignInForm("/api/auth/app-handoff", null, qr, ("poll", p)));
        });

        app.MapPost("/api/auth/app-handoff", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            var p = form["poll"].ToString();
            if (form["cancel"] == "1")
            {
                lock (state.Gate) if (data.Polls.TryGetValue(p, out var poll)) poll.Cancelled = true;
                return Page("Cancelled", "<p>The sign-in was cancelled.</p>");
            }
            if (CheckForm(state, form, out var error) is not { } a)
                return Page("Sign in to Nook", SignInForm("/api/auth/app-handoff", error, false, ("poll", p)), 401);
            lock (state.Gate)
            {
                if (!data.Polls.TryGetValue(p, out var poll)) data.Polls[p] = poll = new Poll();
                poll.AccountId = a.Id;
            }
            SignIn(ctx, state, a.Id);
            return Page("Signed in", $"<p>Signed in to Nook as {H(a.Email)}. You can go back to the app.</p>");
        });

        // Google/Apple: the same plain form; success links the identity and goes on to `next`.
        app.MapGet("/api/auth/{provider}/start", (string provider, string? next) =>
            !data.Offered.Contains(provider) ? Page("Nook", "<p>This sign-in service isn't offered.</p>", 404)
            : Page($"Continue with {provider} (stand-in)", SignInForm($"/api/auth/{provider}/start", null, false, ("next", next ?? "/"))));

        app.MapPost("/api/auth/{provider}/start", async (HttpContext ctx, string provider) =>
        {
            if (!data.Offered.Contains(provider)) return Page("Nook", "<p>This sign-in service isn't offered.</p>", 404);
            var form = await ctx.Request.ReadFormAsync();
            var next = form["next"].ToString();
            if (CheckForm(state, form, out var error) is not { } a)
                return Page($"Continue with {provider} (stand-in)", SignInForm($"/api/auth/{provider}/start", error, false, ("next", next)), 401);
            lock (state.Gate)
            {
                var ids = SecurityOf(state, a.Id).Identities;
                if (!ids.Any(i => i.Provider == provider)) ids.Add(new LinkedIdentity(provider, a.Email, State.Now));
            }
            SignIn(ctx, state, a.Id);
            return Results.Redirect(next.StartsWith('/') && !next.StartsWith("//") ? next : "/");
        });

        // ---- /api/account: the signed-in account's settings ----

        app.MapPost("/api/account/password", (HttpContext ctx, JsonObject body) =>
        {
            if (state.AccountOf(ctx) is not { } a) return State.Error(401, "You are signed out.");
            var next = (string?)body["next"] ?? "";
            lock (state.Gate)
            {
                if (a.Hash != null && !State.CheckPassword(a, (string?)body["current"] ?? "")) return State.Error(400, "Your current password isn't right.");
                if (next.Length < 8) return State.Error(400, "Use at least 8 characters.");
                State.SetPassword(a, next);
            }
            return Results.Json(new { Ok = true }, State.Json);
        });

        app.MapDelete("/api/account/sessions/others", (HttpContext ctx) =>
        {
            if (state.AccountOf(ctx) is not { } a) return State.Error(401, "You are signed out.");
            var mine = ctx.Request.Cookies[State.Cookie];
            lock (state.Gate)
            {
                var others = state.Sessions.Where(s => s.Value == a.Id && s.Key != mine).Select(s => s.Key).ToList();
                others.ForEach(t => state.Sessions.Remove(t));
                return Results.Json(new { SignedOut = others.Count }, State.Json);
            }
        });

        app.MapGet("/api/account/identities", (HttpContext ctx) =>
        {
            if (state.AccountOf(ctx) is not { } a) return State.Error(401, "You are signed out.");
            lock (state.Gate)
                return Results.Json(new
                {
                    Identities = SecurityOf(state, a.Id).Identities.ToList(),
                    HasPassword = a.Hash != null,
                    Providers = new { Google = data.Offered.Contains("google"), Apple = data.Offered.Contains("apple") },
                }, State.Json);
        });

        app.MapDelete("/api/account/identities/{provider}", (HttpContext ctx, string provider) =>
        {
            if (state.AccountOf(ctx) is not { } a) return State.Error(401, "You are signed out.");
            lock (state.Gate)
            {
                var ids = SecurityOf(state, a.Id).Identities;
                if (a.Hash == null && ids.Count(i => i.Provider != provider) == 0 && SecurityOf(state, a.Id).Passkeys.Count == 0)
                    return State.Error(400, "Set a password first, or you couldn't sign in any more.");
                ids.RemoveAll(i => i.Provider == provider);
            }
            return Results.Json(new { Ok = true }, State.Json);
        });

        app.MapGet("/api/account/passkeys", (HttpContext ctx) =>
        {
            if (state.AccountOf(ctx) is not { } a) return State.Error(401, "You are signed out.");
            lock (state.Gate) return Results.Json(new { Passkeys = SecurityOf(state, a.Id).Passkeys.ToList() }, State.Json);
        });

        app.MapDelete("/api/account/passkeys/{id}", (HttpContext ctx, string id) =>
        {
            if (state.AccountOf(ctx) is not { } a) return State.Error(401, "You are signed out.");
            lock (state.Gate)
                return SecurityOf(state, a.Id).Passkeys.RemoveAll(p => p.Id == id) > 0
                    ? Results.Json(new { Ok = true }, State.Json) : State.Error(404, "No such passkey.");
        });

        app.MapPost("/api/account/passkeys/options", (HttpContext ctx) =>
        {
            if (state.AccountOf(ctx) is not { } a) return State.Error(401, "You are signed out.");
            var challenge = B64Url(RandomNumberGenerator.GetBytes(32));
            var id = B64Url(RandomNumberGenerator.GetBytes(12));
            lock (state.Gate)
            {
                data.Challenges[id] = (a.Id, challenge);
                return Results.Json(new
                {
                    ChallengeId = id,
                    Options = new
                    {
                        Challenge = challenge,
                        Rp = new { Id = ctx.Request.Host.Host, Name = "Nook" },
                        User = new { Id = B64Url(BitConverter.GetBytes(a.Id)), Name = a.Email, DisplayName = a.Name },
                        PubKeyCredParams = new[] { new { Alg = -7 }, new { Alg = -257 } },
                        ExcludeCredentials = SecurityOf(state, a.Id).Passkeys.Select(p => new { p.Id }).ToList(),
                    },
                }, State.Json);
            }
        });

        // The new credential is kept once its client data answers this account's challenge.
        app.MapPost("/api/account/passkeys", (HttpContext ctx, JsonObject body) =>
        {
            if (state.AccountOf(ctx) is not { } a) return State.Error(401, "You are signed out.");
            lock (state.Gate)
            {
                if (!data.Challenges.Remove((string?)body["challengeId"] ?? "", out var ch) || ch.AccountId != a.Id)
                    return State.Error(400, "This passkey request has expired.");
                try
                {
                    // Before keeping the credential, this stub checks only the client data's type
                    // and challenge, and it stores just the credential's id and a name. A WebAuthn
                    // relying party also checks the origin, verifies the attestation and stores
                    // the credential's public key.
                    var client = JsonNode.Parse(FromB64Url((string?)body["response"]?["response"]?["clientDataJSON"] ?? ""));
                    if ((string?)client?["type"] != "webauthn.create" || (string?)client?["challenge"] != ch.Challenge)
                        return State.Error(400, "The passkey doesn't answer this request.");
                }
                catch (Exception e) when (e is FormatException or JsonException) { return State.Error(400, "The passkey doesn't answer this request."); }
                var name = (string?)body["name"] is { Length: > 0 } n ? n : "Passkey";
                SecurityOf(state, a.Id).Passkeys.Add(new Passkey((string?)body["response"]?["id"] ?? B64Url(RandomNumberGenerator.GetBytes(16)), name, State.Now, null));
            }
            return Results.Json(new { Ok = true }, State.Json);
        });

        app.MapGet("/api/account/2fa", (HttpContext ctx) =>
        {
            if (state.AccountOf(ctx) is not { } a) return State.Error(401, "You are signed out.");
            lock (state.Gate)
            {
                var s = SecurityOf(state, a.Id);
                return Results.Json(new { Enabled = s.Secret != null, s.Since, BackupLeft = s.BackupCodes.Count }, State.Json);
            }
        });

        app.MapPost("/api/account/2fa/setup", (HttpContext ctx) =>
        {
            if (state.AccountOf(ctx) is not { } a) return State.Error(401, "You are signed out.");
            var secret = Base32(RandomNumberGenerator.GetBytes(20));
            var uri = $"otpauth://totp/Nook:{Uri.EscapeDataString(a.Email)}?secret={secret}&issuer=Nook";
            lock (state.Gate)
            {
                var s = SecurityOf(state, a.Id);
                if (s.Secret != null) return State.Error(400, "Two-step sign-in is already on.");
                s.PendingSecret = secret;
            }
            return Results.Json(new { Secret = secret, Uri = uri, Qr = Qr(uri) }, State.Json);
        });

        app.MapPost("/api/account/2fa/enable", (HttpContext ctx, JsonObject body) =>
        {
            if (state.AccountOf(ctx) is not { } a) return State.Error(401, "You are signed out.");
            lock (state.Gate)
            {
                var s = SecurityOf(state, a.Id);
                if (s.PendingSecret == null) return State.Error(400, "Start the setup first.");
                if (!TotpMatches(s.PendingSecret, ((string?)body["code"] ?? "").Trim())) return State.Error(400, "That code isn't right.");
                (s.Secret, s.PendingSecret, s.Since, s.BackupCodes) = (s.PendingSecret, null, State.Now, NewBackupCodes());
                return Results.Json(new { s.BackupCodes }, State.Json);
            }
        });

        app.MapPost("/api/account/2fa/disable", (HttpContext ctx, JsonObject body) =>
        {
            if (state.AccountOf(ctx) is not { } a) return State.Error(401, "You are signed out.");
            lock (state.Gate)
            {
                var s = SecurityOf(state, a.Id);
                if (s.Secret == null) return State.Error(400, "Two-step sign-in is off.");
                if (!CheckCode(s, (string?)body["code"])) return State.Error(400, "That code isn't right.");
                (s.Secret, s.Since, s.BackupCodes) = (null, null, []);
            }
            return Results.Json(new { Ok = true }, State.Json);
        });

        app.MapPost("/api/account/2fa/backup-codes", (HttpContext ctx, JsonObject body) =>
        {
            if (state.AccountOf(ctx) is not { } a) return State.Error(401, "You are signed out.");
            lock (state.Gate)
            {
                var s = SecurityOf(state, a.Id);
                if (s.Secret == null) return State.Error(400, "Two-step sign-in is off.");
                if (!CheckCode(s, (string?)body["code"])) return State.Error(400, "That code isn't right.");
                s.BackupCodes = NewBackupCodes();
                return Results.Json(new { s.BackupCodes }, State.Json);
            }
        });
    }
}
