// A stand-in for the Nook server's mail (/api/w/{ws}/mail/..., /shared-emails): the real server is the
// IMAP/SMTP client of people's mailboxes, which can't be had here, so this holds the mailboxes themselves
// in memory. Connecting checks the mailbox's app password; folders, flags, moves, search, rules, sending
// (into the recipient's inbox when the stub holds that mailbox, and into Sent), send later, templates,
// signatures, unsubscribe and sharing into chat all act on that state. OAuth presets are listed with
// oauthReady false: the providers' sign-in can't be had.
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace NookServer;

public record Addr(string Name, string Email)
{
    public string Full => Name.Length == 0 ? Email : $"\"{Name}\" <{Email}>";
}

public class MailPart
{
    public string Filename { get; set; } = "";
    public string MimeType { get; set; } = "application/octet-stream";
    public long Size { get; set; }
    public byte[]? Bytes { get; set; }
    /// <summary>An upload's id: its bytes are served by the files area.</summary>
    public string? FileId { get; set; }
    public string? ContentId { get; set; }
}

public class Mail
{
    public int Uid { get; set; }
    public long Date { get; set; }
    public string Subject { get; set; } = "";
    public Addr From { get; set; } = new("", "");
    public List<Addr> To { get; set; } = [];
    public List<Addr> Cc { get; set; } = [];
    public List<Addr> ReplyTo { get; set; } = [];
    public string MessageId { get; set; } = "";
    public string? References { get; set; }
    public string? Html { get; set; }
    public string Text { get; set; } = "";
    public bool Seen { get; set; }
    public bool Flagged { get; set; }
    public List<MailPart> Parts { get; set; } = [];
    /// <summary>The List-Unsubscribe header, and whether List-Unsubscribe-Post offers one-click.</summary>
    public string? ListUnsubscribe { get; set; }
    public bool OneClick { get; set; }

    public string ThreadId => References?.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? MessageId;
    public Mail Copy() => (Mail)MemberwiseClone();
    public IEnumerable<string> Unsubscribe => Regex.Matches(ListUnsubscribe ?? "", "<([^>]+)>").Select(m => m.Groups[1].Value);
}

public class MailFolderData
{
    public string Path { get; set; } = "";
    public string? Special { get; set; }
    public List<Mail> Mails { get; } = [];
    public object View() => new { Path, Name = Path, Special, Unseen = Mails.Count(m => !m.Seen) };
}

/// <summary>A mailbox as its mail host holds it.</summary>
public class Mailbox
{
    public string Email { get; set; } = "";
    public string AppPassword { get; set; } = "";
    public List<MailFolderData> Folders { get; } = [];
    public int LastUid { get; set; }

    public MailFolderData? Folder(string path) => Folders.FirstOrDefault(f => f.Path == path);
    public MailFolderData Special(string special) => Folders.First(f => f.Special == special);

    public Mail Put(MailFolderData f, Mail m)
    {
        // One counter numbers the mails of all folders in the mailbox, unlike IMAP, where each
        // folder keeps its own UIDs. A moved mail takes the next number, so a uid the client still
        // holds for it no longer finds it after a move.
        m.Uid = ++LastUid;
        f.Mails.Add(m);
        return m;
    }

    public static Mailbox Create(string email, string appPassword)
    {
        var b = new Mailbox { Email = email, AppPassword = appPassword };
        // Every mailbox gets these same six folders with fixed paths and special uses, whereas
        // real IMAP hosts name and mark their special folders in their own ways, so the client
        // never sees other folder names here.
        foreach (var (path, special) in new[] { ("INBOX", "inbox"), ("Drafts", "drafts"), ("Sent", "sent"), ("Archive", "archive"), ("Junk", "junk"), ("Trash", "trash") })
            b.Folders.Add(new MailFolderData { Path = path, Special = special });
        return b;
    }
}

public record MailRuleCond(string Field, string Contains);
public record MailRuleDo(string Type, string? Folder);

public class MailRuleData
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public List<MailRuleCond> Conditions { get; set; } = [];
    public MailRuleDo Action { get; set; } = new("read", null);
    public int Applied { get; set; }

    public bool Matches(Mail m) => Conditions.Where(c => c.Contains.Trim().Length > 0).All(c =>
    {
        var hay = c.Field switch
        {
            "from" => m.From.Full,
            "to" => string.Join(", ", m.To.Concat(m.Cc).Select(a => a.Full)),
            _ => m.Subject,
        };
        return hay.Contains(c.Contains.Trim(), StringComparison.OrdinalIgnoreCase);
    });
}

/// <summary>A member's connection to a mailbox: the client's MailAccount.</summary>
public class MailConn
{
    public int Id { get; set; }
    public string WorkspaceId { get; set; } = "";
    public int MemberId { get; set; }
    public Mailbox Box { get; set; } = new();
    public string Provider { get; set; } = "";
    public string? Name { get; set; }
    public string? Signature { get; set; }
    public bool? ServerSavesSent { get; set; }
    public string? LastError { get; set; }
    public List<MailRuleData> Rules { get; } = [];

    public object View() => new { Id, Box.Email, Name, Provider, Auth = "password", LastError, Signature, ServerSavesSent };
    public Addr Me => new(Name ?? "", Box.Email);
}

public record MailReplyRef(int Uid, string Folder);
public record MailSendBody(string? To, string? Cc, string? Bcc, string? Subject, string? Text, bool WithSig, string? InReplyTo,
    string? References, MailReplyRef? ReplyTo, List<string>? Attachments, long? SendAt);

public class MailScheduledData
{
    public int Id { get; set; }
    public MailConn Conn { get; set; } = new();
    public MailSendBody Body { get; set; } = null!;
    public string? Error { get; set; }
    public object View() => new { Id, AccountId = Conn.Id, To = Body.To ?? "", Subject = Body.Subject ?? "", SendAt = Body.SendAt ?? 0, Error };
}

public record MailTemplateData(int Id, string WorkspaceId, int MemberId, string Name, string Body);
public record SharedMail(string Id, string WorkspaceId, int ChannelId, Mail Mail);

public class MailWorld
{
    public List<Mailbox> Boxes { get; } = [];
    public List<MailConn> Conns { get; } = [];
    public List<MailTemplateData> Templates { get; } = [];
    public List<MailScheduledData> Scheduled { get; } = [];
    public Dictionary<string, SharedMail> Shared { get; } = [];
    public Mailbox? Box(string email) => Boxes.FirstOrDefault(b => string.Equals(b.Email, email, StringComparison.OrdinalIgnoreCase));
}

public static class MailArea
{
    const int PageSize = 50;
    static readonly ConditionalWeakTable<State, MailWorld> worlds = new();

    public static MailWorld Of(State state) => worlds.GetValue(state, _ => new MailWorld());

    static readonly object[] Presets =
    [
        new { Id = "google", Name = "Gmail", Auth = new[] { "oauth", "password" }, OauthReady = false, Help = "Use an app password: Google Account → Security → App passwords." },
        new { Id = "microsoft", Name = "Outlook", Auth = new[] { "oauth", "password" }, OauthReady = false, Help = "Use an app password from your Microsoft account's security settings." },
        new { Id = "icloud", Name = "iCloud Mail", Auth = new[] { "password" }, Help = "Make an app-specific password at account.apple.com." },
        new { Id = "zoho", Name = "Zoho Mail", Auth = new[] { "oauth", "password" }, OauthReady = false, Help = "Make an app password in Zoho Accounts → Security.",
            Zoho = new { Regions = new[] { new { Id = "us", Label = "United States", Domain = "zoho.com" }, new { Id = "eu", Label = "Europe", Domain = "zoho.eu" },
                new { Id = "in", Label = "India", Domain = "zoho.in" }, new { Id = "au", Label = "Australia", Domain = "zoho.com.au" } } } },
        new { Id = "fastmail", Name = "Fastmail", Auth = new[] { "password" }, Help = "Make an app password in Settings → Privacy & Security." },
        new { Id = "yahoo", Name = "Yahoo Mail", Auth = new[] { "password" }, Help = "Make an app password in Account security." },
        new { Id = "migadu", Name = "Migadu", Auth = new[] { "password" } },
    ];
    static readonly Dictionary<string, string> SocialNames = new() { ["linkedin"] = "LinkedIn", ["x"] = "X", ["instagram"] = "Instagram", ["github"] = "GitHub" };
    static readonly string[] PresetIds = ["google", "microsoft", "icloud", "zoho", "fastmail", "yahoo", "migadu"];

    /// <summary>The caller's connection with this id in the workspace, or null with the error to send.</summary>
    static (Workspace W, Member Me, MailConn C)? Conn(State state, HttpContext ctx, string ws, int id, out IResult error)
    {
        if (state.Caller(ctx, ws, out error) is not (Workspace w, Member me)) return null;
        error = State.Error(404, "Mailbox not found.");
        var c = Of(state).Conns.FirstOrDefault(c => c.Id == id && c.WorkspaceId == ws && c.MemberId == me.Id);
        return c == null ? null : (w, me, c);
    }

    static IResult Json(object o) => Results.Json(o, State.Json);

    static object Item(Mail m) => new
    {
        m.Uid, Date = (long?)m.Date, m.Subject, m.From, m.To, m.Seen, m.Flagged, HasAttachments = (bool?)m.Parts.Any(p => p.ContentId == null), m.ThreadId,
    };

    static object Full(Mail m, string folder) => new
    {
        m.Uid, Folder = folder, m.Subject, m.From, m.To, m.Cc, m.ReplyTo, Date = (long?)m.Date, m.MessageId, m.References, m.Html, m.Text,
        Attachments = m.Parts.Select((p, i) => new { Index = i, p.Filename, p.MimeType, Size = (long?)p.Size, p.ContentId, Inline = p.ContentId != null ? true : (bool?)null }).ToList(),
        Unsubscribe = m.ListUnsubscribe == null ? null : new
        {
            OneClick = m.OneClick && m.Unsubscribe.Any(u => u.StartsWith("https:")),
            Web = m.Unsubscribe.Any(u => u.StartsWith("http")),
            Email = m.Unsubscribe.Any(u => u.StartsWith("mailto:")),
        },
    };

    /// <summary>"A <a@x>, "B, C" <b@x>; c@x" → addresses, or null with the one that isn't an address.</summary>
    public static List<Addr>? Parse(string? list, out string? bad)
    {
        bad = null;
        var found = new List<Addr>();
        foreach (Match item in Regex.Matches(list ?? "", "(?:\"[^\"]*\"|[^,;])+"))
        {
            var s = item.Value.Trim();
            if (s.Length == 0) continue;
            var m = Regex.Match(s, "^\"?(.*?)\"?\\s*<([^<>]+)>$");
            var (name, email) = m.Success ? (m.Groups[1].Value.Trim(), m.Groups[2].Value.Trim()) : ("", s);
            if (!Regex.IsMatch(email, "^[^@\\s]+@[^@\\s]+\\.[^@\\s]+$")) { bad = s; return null; }
            found.Add(new Addr(name, email));
        }
        return found;
    }

    static string TextOf(string html) => WebUtility.HtmlDecode(Regex.Replace(
        Regex.Replace(html, "<br\\s*/?>|</p>|</div>|</tr>", "\n", RegexOptions.IgnoreCase), "<[^>]+>", "")).Trim();

    /// <summary>The first enabled rule that matches does its action; true when the mail was acted on.</summary>
    static bool RunRules(MailConn c, Mail m, MailFolderData inbox)
    {
        if (c.Rules.FirstOrDefault(r => r.Enabled && r.Matches(m)) is not { } rule) return false;
        var target = rule.Action.Type switch
        {
            "move" => c.Box.Folder(rule.Action.Folder ?? ""),
            "junk" => c.Box.Special("junk"),
            "trash" => c.Box.Special("trash"),
            _ => null,
        };
        if (rule.Action.Type == "read") m.Seen = true;
        else if (rule.Action.Type == "star") m.Flagged = true;
        else if (target == null || target == inbox) return false;
        else { inbox.Mails.Remove(m); c.Box.Put(target, m); }
        rule.Applied++;
        return true;
    }

    /// <summary>Into the mailbox's inbox, where the rules of every connection to it then act.</summary>
    static void Deliver(MailWorld world, Mailbox box, Mail m)
    {
        var inbox = box.Special("inbox");
        var copy = box.Put(inbox, m.Copy());
        copy.Seen = false;
        copy.Flagged = false;
        foreach (var c in world.Conns.Where(c => c.Box == box))
            if (RunRules(c, copy, inbox)) break;
    }

    /// <summary>Sends now: every recipient mailbox the stub holds gets it in its inbox; the sender's Sent keeps a copy.</summary>
    static string? Send(State state, MailConn c, MailSendBody b)
    {
        var world = Of(state);
        var to = Parse(b.To, out var bad); var cc = Parse(b.Cc, out var bad2); var bcc = Parse(b.Bcc, out var bad3);
        if (to == null || cc == null || bcc == null) return $"“{bad ?? bad2 ?? bad3}” isn't an email address.";
        if (to.Count + cc.Count + bcc.Count == 0) return "Add at least one recipient.";
        var parts = new List<MailPart>();
        if (b.Attachments is { Count: > 0 } ids)
        {
            if (FilesArea.FindAll(state, c.WorkspaceId, ids, out var unknown) is not { } files) return $"The attachment {unknown} is gone.";
            parts.AddRange(files.Select(f => new MailPart { Filename = f.Name, MimeType = f.Type, Size = f.Size, FileId = f.Id }));
        }
        var text = b.Text ?? "";
        var html = "<div>" + WebUtility.HtmlEncode(text).Replace("\n", "<br>") + "</div>";
        if (b.WithSig && !string.IsNullOrWhiteSpace(c.Signature))
        {
            text += "\n\n-- \n" + TextOf(c.Signature);
            html += "<br><div>-- <br>" + c.Signature + "</div>";
        }
        var references = string.Join(' ', new[] { b.References, b.InReplyTo }.Where(s => !string.IsNullOrWhiteSpace(s)));
        var m = new Mail
        {
            Date = State.Now, Subject = b.Subject ?? "", From = c.Me, To = to, Cc = cc, Text = text, Html = html, Parts = parts, Seen = true,
            MessageId = $"<{Guid.NewGuid():N}@{c.Box.Email.Split('@')[1]}>", References = references.Length == 0 ? null : references,
        };
        // Only recipients whose mailbox this stub holds receive anything. Any other address is
        // dropped with no bounce and no error, where SMTP would hand the mail on to that address's
        // own host.
        foreach (var box in to.Concat(cc).Concat(bcc).Select(a => world.Box(a.Email)).OfType<Mailbox>().Distinct())
            Deliver(world, box, m);
        c.Box.Put(c.Box.Special("sent"), m);
        return null;
    }

    /// <summary>Sends every scheduled mail whose time has come; a failure stays on the list with its error.</summary>
    static void SendDue(State state)
    {
        var world = Of(state);
        foreach (var s in world.Scheduled.Where(s => s.Body.SendAt <= State.Now && s.Error == null).ToList())
        {
            s.Error = Send(state, s.Conn, s.Body);
            if (s.Error == null) world.Scheduled.Remove(s);
        }
    }

    static List<object> ScheduledOf(MailWorld world, string ws, int memberId)
        => world.Scheduled.Where(s => s.Conn.WorkspaceId == ws && s.Conn.MemberId == memberId).OrderBy(s => s.Body.SendAt).Select(s => s.View()).ToList();

    static List<object> TemplatesOf(MailWorld world, string ws, int memberId)
        => world.Templates.Where(t => t.WorkspaceId == ws && t.MemberId == memberId).Select(t => (object)new { t.Id, t.Name, t.Body }).ToList();

    static object RulesOf(MailConn c, int? moved = null)
        => new { Rules = c.Rules.Select(r => new { r.Id, r.Name, r.Enabled, r.Conditions, r.Action, Applied = (int?)r.Applied }).ToList(), Moved = moved };

    public static void Map(WebApplication app, State state)
    {
        SeedMail(state);
        const string A = "/api/w/{ws}/mail/accounts/{id:int}";

        app.MapGet("/api/w/{ws}/mail/presets", (HttpContext ctx, string ws)
            => state.Caller(ctx, ws, out var error) is null ? error : Json(new { Presets }));

        app.MapPost("/api/w/{ws}/mail/oauth/{provider}/start", (HttpContext ctx, string ws, string provider)
            => state.Caller(ctx, ws, out var error) is null ? error
                : State.Error(400, "Signing in with this provider isn't set up on this server. Use an app password instead."));

        app.MapGet("/api/w/{ws}/mail/accounts", (HttpContext ctx, string ws) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            lock (state.Gate) return Json(new { Accounts = Of(state).Conns.Where(c => c.WorkspaceId == ws && c.MemberId == me.Id).Select(c => c.View()).ToList() });
        });

        app.MapPost("/api/w/{ws}/mail/accounts", (HttpContext ctx, string ws, JsonObject body) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            var provider = (string?)body["provider"] ?? "";
            var email = ((string?)body["email"] ?? "").Trim();
            if (!PresetIds.Contains(provider)) return State.Error(400, "Unknown mail provider.");
            if (email.Length == 0 || string.IsNullOrEmpty((string?)body["password"])) return State.Error(400, "Enter the email address and its app password.");
            lock (state.Gate)
            {
                var world = Of(state);
                // The provider only labels the connection. The mailbox is found by address among
                // those the stub holds, whatever provider was chosen, and the app password is
                // compared as plain text instead of being sent in an IMAP login to that provider's
                // host.
                if (world.Box(email) is not { } box) return State.Error(400, $"Couldn't sign in to {email}: the mail server doesn't know this address.");
                if (box.AppPassword != (string?)body["password"]) return State.Error(400, $"Couldn't sign in to {email}: the password was not accepted.");
                if (world.Conns.Any(c => c.WorkspaceId == ws && c.MemberId == me.Id && c.Box == box)) return State.Error(400, $"{email} is already connected.");
                var conn = new MailConn { Id = state.NextId(), WorkspaceId = ws, MemberId = me.Id, Box = box, Provider = provider, Name = (string?)body["name"] ?? me.Name };
                world.Conns.Add(conn);
                return Json(new { Account = conn.View() });
            }
        });

        app.MapPatch(A, (HttpContext ctx, string ws, int id, JsonObject body) =>
        {
            if (Conn(state, ctx, ws, id, out var error) is not (_, _, MailConn c)) return error;
            lock (state.Gate)
            {
                if (body.ContainsKey("password"))
                {
                    if ((string?)body["password"] != c.Box.AppPassword)
                        return State.Error(400, c.LastError = $"Couldn't sign in to {c.Box.Email}: the password was not accepted.");
                    c.LastError = null;
                }
                if (body.ContainsKey("name")) c.Name = (string?)body["name"] is { Length: > 0 } n ? n : null;
                if (body.ContainsKey("serverSavesSent")) c.ServerSavesSent = (bool?)body["serverSavesSent"];
                if (body.ContainsKey("signature")) c.Signature = (string?)body["signature"];
                return Json(new { Account = c.View() });
            }
        });

        app.MapDelete(A, (HttpContext ctx, string ws, int id) =>
        {
            if (Conn(state, ctx, ws, id, out var error) is not (_, _, MailConn c)) return error;
            lock (state.Gate)
            {
                Of(state).Conns.Remove(c);
                Of(state).Scheduled.RemoveAll(s => s.Conn == c);
            }
            return Json(new { Ok = true });
        });

        app.MapGet("/api/w/{ws}/mail/unread", (HttpContext ctx, string ws) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            lock (state.Gate)
            {
                SendDue(state);
                return Json(new { Accounts = Of(state).Conns.Where(c => c.WorkspaceId == ws && c.MemberId == me.Id)
                    .Select(c => new { c.Id, Unseen = c.Box.Special("inbox").Mails.Count(m => !m.Seen) }).ToList() });
            }
        });

        app.MapGet(A + "/folders", (HttpContext ctx, string ws, int id) =>
        {
            if (Conn(state, ctx, ws, id, out var error) is not (_, _, MailConn c)) return error;
            lock (state.Gate) { SendDue(state); return Json(new { Folders = c.Box.Folders.Select(f => f.View()).ToList() }); }
        });

        app.MapPost(A + "/folders", (HttpContext ctx, string ws, int id, JsonObject body) =>
        {
            if (Conn(state, ctx, ws, id, out var error) is not (_, _, MailConn c)) return error;
            var name = ((string?)body["name"] ?? "").Trim();
            if (name.Length == 0) return State.Error(400, "The folder needs a name.");
            lock (state.Gate)
            {
                if (c.Box.Folder(name) != null) return State.Error(400, $"There is already a folder called {name}.");
                var f = new MailFolderData { Path = name };
                c.Box.Folders.Add(f);
                return Json(new { Folder = f.View() });
            }
        });

        app.MapPatch(A + "/folders", (HttpContext ctx, string ws, int id, JsonObject body) =>
        {
            if (Conn(state, ctx, ws, id, out var error) is not (_, _, MailConn c)) return error;
            var name = ((string?)body["name"] ?? "").Trim();
            if (name.Length == 0) return State.Error(400, "The folder needs a name.");
            lock (state.Gate)
            {
                if (c.Box.Folder((string?)body["path"] ?? "") is not { } f) return State.Error(404, "Folder not found.");
                if (f.Special != null) return State.Error(400, "This folder can't be renamed.");
                if (f.Path != name && c.Box.Folder(name) != null) return State.Error(400, $"There is already a folder called {name}.");
                foreach (var r in Of(state).Conns.Where(x => x.Box == c.Box).SelectMany(x => x.Rules).Where(r => r.Action.Folder == f.Path))
                    r.Action = r.Action with { Folder = name };
                f.Path = name;
                return Json(new { Folder = f.View() });
            }
        });

        app.MapDelete(A + "/folders", (HttpContext ctx, string ws, int id, string path) =>
        {
            if (Conn(state, ctx, ws, id, out var error) is not (_, _, MailConn c)) return error;
            lock (state.Gate)
            {
                if (c.Box.Folder(path) is not { } f) return State.Error(404, "Folder not found.");
                if (f.Special != null) return State.Error(400, "This folder can't be deleted.");
                c.Box.Folders.Remove(f);
                return Json(new { Ok = true });
            }
        });

        app.MapGet(A + "/messages", (HttpContext ctx, string ws, int id, string folder, int? page, string? q) =>
        {
            if (Conn(state, ctx, ws, id, out var error) is not (_, _, MailConn c)) return error;
            lock (state.Gate)
            {
                SendDue(state);
                if (c.Box.Folder(folder) is not { } f) return State.Error(404, "Folder not found.");
                var hits = f.Mails.Where(m => string.IsNullOrWhiteSpace(q) || new[] { m.Subject, m.From.Full, m.Text }.Concat(m.To.Select(a => a.Full))
                    .Any(s => s.Contains(q.Trim(), StringComparison.OrdinalIgnoreCase))).OrderByDescending(m => m.Date).ThenByDescending(m => m.Uid).ToList();
                var at = Math.Max(0, page ?? 0) * PageSize;
                return Json(new { Messages = hits.Skip(at).Take(PageSize).Select(Item).ToList(), Total = (int?)hits.Count, HasMore = (bool?)(hits.Count > at + PageSize) });
            }
        });

        app.MapGet(A + "/message", (HttpContext ctx, string ws, int id, string folder, int uid) =>
        {
            if (Conn(state, ctx, ws, id, out var error) is not (_, _, MailConn c)) return error;
            lock (state.Gate)
                return c.Box.Folder(folder)?.Mails.FirstOrDefault(m => m.Uid == uid) is { } m
                    ? Json(new { Message = Full(m, folder) }) : State.Error(404, "This email is no longer here.");
        });

        app.MapGet(A + "/attachment", (HttpContext ctx, string ws, int id, string folder, int uid, int index) =>
        {
            if (Conn(state, ctx, ws, id, out var error) is not (_, _, MailConn c)) return error;
            lock (state.Gate)
            {
                if (c.Box.Folder(folder)?.Mails.FirstOrDefault(m => m.Uid == uid)?.Parts.ElementAtOrDefault(index) is not { } p)
                    return State.Error(404, "Attachment not found.");
                return p.Bytes != null ? Results.File(p.Bytes, p.MimeType, p.Filename) : Results.Redirect($"/api/w/{ws}/files/{p.FileId}");
            }
        });

        app.MapPost(A + "/flags", (HttpContext ctx, string ws, int id, JsonObject body) =>
        {
            if (Conn(state, ctx, ws, id, out var error) is not (_, _, MailConn c)) return error;
            lock (state.Gate)
            {
                if (c.Box.Folder((string?)body["folder"] ?? "") is not { } f) return State.Error(404, "Folder not found.");
                var uids = body["uids"]?.AsArray().Select(n => (int)n!).ToHashSet() ?? [];
                foreach (var m in f.Mails.Where(m => uids.Contains(m.Uid)))
                {
                    if ((bool?)body["seen"] is bool seen) m.Seen = seen;
                    if ((bool?)body["flagged"] is bool flagged) m.Flagged = flagged;
                }
                return Json(new { Ok = true });
            }
        });

        app.MapPost(A + "/move", (HttpContext ctx, string ws, int id, JsonObject body) =>
        {
            if (Conn(state, ctx, ws, id, out var error) is not (_, _, MailConn c)) return error;
            lock (state.Gate)
            {
                if (c.Box.Folder((string?)body["folder"] ?? "") is not { } from) return State.Error(404, "Folder not found.");
                var to = (string?)body["to"] ?? "";
                if ((to is "archive" or "junk" or "trash" ? c.Box.Special(to) : c.Box.Folder(to)) is not { } target) return State.Error(404, "Folder not found.");
                var uids = body["uids"]?.AsArray().Select(n => (int)n!).ToHashSet() ?? [];
                foreach (var m in from.Mails.Where(m => uids.Contains(m.Uid)).ToList())
                {
                    if (target == from && target.Special != "trash") continue;
                    from.Mails.Remove(m);
                    // Deleting from Deleted is for good.
                    if (target != from) c.Box.Put(target, m);
                }
                return Json(new { Ok = true });
            }
        });

        app.MapPost(A + "/empty", (HttpContext ctx, string ws, int id, JsonObject body) =>
        {
            if (Conn(state, ctx, ws, id, out var error) is not (_, _, MailConn c)) return error;
            lock (state.Gate)
            {
                if (c.Box.Folder((string?)body["folder"] ?? "") is not { } f) return State.Error(404, "Folder not found.");
                if (f.Special is not ("trash" or "junk")) return State.Error(400, "Only Deleted and Junk can be emptied.");
                var n = f.Mails.Count;
                f.Mails.Clear();
                return Json(new { Deleted = n });
            }
        });

        app.MapPost(A + "/send", (HttpContext ctx, string ws, int id, MailSendBody body) =>
        {
            if (Conn(state, ctx, ws, id, out var error) is not (_, _, MailConn c)) return error;
            lock (state.Gate)
            {
                if (body.SendAt is long at && at > State.Now)
                {
                    if (Parse(body.To, out var bad) is not { } to || Parse(body.Cc, out bad) is not { } cc || Parse(body.Bcc, out bad) is not { } bcc)
                        return State.Error(400, $"“{bad}” isn't an email address.");
                    if (to.Count + cc.Count + bcc.Count == 0) return State.Error(400, "Add at least one recipient.");
                    var s = new MailScheduledData { Id = state.NextId(), Conn = c, Body = body };
                    Of(state).Scheduled.Add(s);
                    return Json(new { Scheduled = s.View() });
                }
                return Send(state, c, body) is { } problem ? State.Error(400, problem) : Json(new { Ok = true });
            }
        });

        app.MapGet("/api/w/{ws}/mail/scheduled", (HttpContext ctx, string ws) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            lock (state.Gate) { SendDue(state); return Json(new { Scheduled = ScheduledOf(Of(state), ws, me.Id) }); }
        });

        app.MapDelete("/api/w/{ws}/mail/scheduled/{sid:int}", (HttpContext ctx, string ws, int sid) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            lock (state.Gate)
            {
                var world = Of(state);
                if (world.Scheduled.FirstOrDefault(s => s.Id == sid && s.Conn.WorkspaceId == ws && s.Conn.MemberId == me.Id) is not { } s)
                    return State.Error(404, "That email has already gone out.");
                world.Scheduled.Remove(s);
                return Json(new { Scheduled = ScheduledOf(world, ws, me.Id) });
            }
        });

        app.MapGet("/api/w/{ws}/mail/templates", (HttpContext ctx, string ws) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            lock (state.Gate) return Json(new { Templates = TemplatesOf(Of(state), ws, me.Id) });
        });

        IResult SaveTemplate(HttpContext ctx, string ws, int? tid, JsonObject body)
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            var name = ((string?)body["name"] ?? "").Trim();
            if (name.Length == 0) return State.Error(400, "Give the reply a name.");
            lock (state.Gate)
            {
                var world = Of(state);
                var t = new MailTemplateData(tid ?? state.NextId(), ws, me.Id, name, (string?)body["body"] ?? "");
                var at = world.Templates.FindIndex(x => x.Id == tid && x.WorkspaceId == ws && x.MemberId == me.Id);
                if (tid != null && at < 0) return State.Error(404, "Saved reply not found.");
                if (at < 0) world.Templates.Add(t); else world.Templates[at] = t;
                return Json(new { Templates = TemplatesOf(world, ws, me.Id) });
            }
        }
        app.MapPost("/api/w/{ws}/mail/templates", (HttpContext ctx, string ws, JsonObject body) => SaveTemplate(ctx, ws, null, body));
        app.MapPatch("/api/w/{ws}/mail/templates/{tid:int}", (HttpContext ctx, string ws, int tid, JsonObject body) => SaveTemplate(ctx, ws, tid, body));
        app.MapDelete("/api/w/{ws}/mail/templates/{tid:int}", (HttpContext ctx, string ws, int tid) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            lock (state.Gate)
            {
                Of(state).Templates.RemoveAll(t => t.Id == tid && t.WorkspaceId == ws && t.MemberId == me.Id);
                return Json(new { Templates = TemplatesOf(Of(state), ws, me.Id) });
            }
        });

        app.MapGet(A + "/rules", (HttpContext ctx, string ws, int id) =>
        {
            if (Conn(state, ctx, ws, id, out var error) is not (_, _, MailConn c)) return error;
            lock (state.Gate) return Json(RulesOf(c));
        });

        IResult SaveRule(HttpContext ctx, string ws, int id, int? rid, JsonObject body)
        {
            if (Conn(state, ctx, ws, id, out var error) is not (_, _, MailConn c)) return error;
            lock (state.Gate)
            {
                var rule = rid == null ? new MailRuleData { Id = state.NextId() } : c.Rules.FirstOrDefault(r => r.Id == rid);
                if (rule == null) return State.Error(404, "Rule not found.");
                if (body.ContainsKey("enabled") && body.Count == 1) { rule.Enabled = (bool?)body["enabled"] ?? true; return Json(RulesOf(c)); }
                var conditions = body["conditions"]?.AsArray().Select(n => new MailRuleCond((string?)n?["field"] ?? "", (string?)n?["contains"] ?? ""))
                    .Where(x => x.Contains.Trim().Length > 0).ToList() ?? [];
                var action = new MailRuleDo((string?)body["action"]?["type"] ?? "", (string?)body["action"]?["folder"]);
                if (conditions.Count == 0 || conditions.Any(x => x.Field is not ("from" or "to" or "subject")))
                    return State.Error(400, "A rule needs at least one condition on from, to or subject.");
                if (action.Type is not ("move" or "read" or "star" or "junk" or "trash")) return State.Error(400, "Unknown rule action.");
                if (action.Type == "move" && c.Box.Folder(action.Folder ?? "") == null) return State.Error(400, "Choose a folder to move to.");
                (rule.Name, rule.Conditions, rule.Action) = (((string?)body["name"] ?? "").Trim(), conditions, action);
                if (rid == null) c.Rules.Add(rule);
                return Json(RulesOf(c));
            }
        }
        app.MapPost(A + "/rules", (HttpContext ctx, string ws, int id, JsonObject body) => SaveRule(ctx, ws, id, null, body));
        app.MapPatch(A + "/rules/{rid:int}", (HttpContext ctx, string ws, int id, int rid, JsonObject body) => SaveRule(ctx, ws, id, rid, body));
        app.MapDelete(A + "/rules/{rid:int}", (HttpContext ctx, string ws, int id, int rid) =>
        {
            if (Conn(state, ctx, ws, id, out var error) is not (_, _, MailConn c)) return error;
            lock (state.Gate) { c.Rules.RemoveAll(r => r.Id == rid); return Json(RulesOf(c)); }
        });

        app.MapPost(A + "/rules/run", (HttpContext ctx, string ws, int id) =>
        {
            if (Conn(state, ctx, ws, id, out var error) is not (_, _, MailConn c)) return error;
            lock (state.Gate)
            {
                var inbox = c.Box.Special("inbox");
                var moved = inbox.Mails.ToList().Count(m => RunRules(c, m, inbox));
                return Json(RulesOf(c, moved));
            }
        });

        app.MapPost(A + "/unsubscribe", (HttpContext ctx, string ws, int id, JsonObject body) =>
        {
            if (Conn(state, ctx, ws, id, out var error) is not (_, _, MailConn c)) return error;
            lock (state.Gate)
            {
                if (c.Box.Folder((string?)body["folder"] ?? "")?.Mails.FirstOrDefault(m => m.Uid == (int?)body["uid"]) is not { } m)
                    return State.Error(404, "This email is no longer here.");
                var links = m.Unsubscribe.ToList();
                var web = links.FirstOrDefault(u => u.StartsWith("https:") || u.StartsWith("http:"));
                // One-click is a POST the server makes to the sender (RFC 8058); a mailto: is a mail it sends.
                if (m.OneClick && web != null && web.StartsWith("https:")) return Json(new { Ok = true, How = "oneClick" });
                if (links.FirstOrDefault(u => u.StartsWith("mailto:")) is { } mailto)
                {
                    var address = Uri.UnescapeDataString(mailto[7..].Split('?')[0]);
                    var subject = Regex.Match(mailto, "[?&]subject=([^&]*)") is { Success: true } s ? Uri.UnescapeDataString(s.Groups[1].Value) : "unsubscribe";
                    // This unsubscribe mail goes through Send, so it reaches the list only when
                    // the stub holds that address. For any other address it is dropped, and the
                    // call still answers Ok with How "email".
                    var problem = Send(state, c, new MailSendBody(address, null, null, subject, "unsubscribe", false, null, null, null, null, null));
                    return problem == null ? Json(new { Ok = true, How = "email" }) : State.Error(400, problem);
                }
                if (web != null) return Json(new { Ok = false, How = "web", Open = web });
                return State.Error(400, "This email has no unsubscribe link.");
            }
        });

        app.MapPost("/api/w/{ws}/mail/signatures/preview", (HttpContext ctx, string ws, JsonObject body) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            var f = body["fields"] as JsonObject ?? [];
            string F(string k) => WebUtility.HtmlEncode(f[k] is JsonValue v && v.TryGetValue<string>(out var t) ? t.Trim() : "");
            bool On(string k) => f[k] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
            var accent = Regex.IsMatch(F("accent"), "^#[0-9a-fA-F]{6}$") ? F("accent") : w.Accent;
            var name = $"<b style=\"font-size:15px;color:{accent}\">{F("name")}</b>" + (F("pronouns").Length > 0 ? $" <span style=\"color:#6b7280\">({F("pronouns")})</span>" : "");
            var role = string.Join(", ", new[] { F("jobTitle"), F("company") }.Where(x => x.Length > 0));
            var lines = new[] { F("phone"), F("mobile"), F("email").Length > 0 ? $"<a href=\"mailto:{F("email")}\">{F("email")}</a>" : "", F("website"), F("shop"), F("address") }.Where(x => x.Length > 0);
            var socials = string.Join(" · ", (f["socials"] as JsonObject ?? []).Where(kv => (string?)kv.Value is { Length: > 0 })
                .Select(kv => $"<a href=\"{WebUtility.HtmlEncode((string?)kv.Value)}\" style=\"color:{((string?)f["iconStyle"] == "mono" ? "#6b7280" : accent)}\">{SocialNames.GetValueOrDefault(kv.Key, kv.Key)}</a>"));
            var text = string.Join("<br>", new[] { name, role }.Concat(lines).Append(socials).Where(x => x.Length > 0));
            var photo = On("usePhoto") && me.AvatarUrl != null ? $"<td style=\"padding-right:12px\"><img src=\"{me.AvatarUrl}\" width=\"64\" height=\"64\" style=\"border-radius:50%\"></td>" : "";
            var logo = On("useLogo") && w.LogoUrl != null ? $"<br><img src=\"{w.LogoUrl}\" height=\"28\">" : "";
            const string Font = "font-family:Arial,sans-serif;font-size:13px;line-height:1.5;color:#111827";
            return Json(new
            {
                Templates = new[]
                {
                    new { Id = "classic", Name = "Classic", Html = $"<div style=\"{Font}\">{text}{logo}</div>" },
                    new { Id = "bar", Name = "Accent bar", Html = $"<table style=\"{Font}\"><tr>{photo}<td style=\"border-left:3px solid {accent};padding-left:10px\">{text}{logo}</td></tr></table>" },
                    new { Id = "compact", Name = "Compact", Html = $"<div style=\"{Font}\">{name}" + (role.Length > 0 ? " · " + role : "") + "</div>" },
                },
                Options = new { Pronouns = new[] { "", "she/her", "he/him", "they/them" }, Socials = SocialNames.Select(kv => new { Id = kv.Key, Name = kv.Value }).ToList() },
                Defaults = new { me.Name, JobTitle = me.Title, Company = w.Name, w.Accent, HasPhoto = me.AvatarUrl != null, HasLogo = w.LogoUrl != null },
            });
        });

        app.MapPost(A + "/share", async (HttpContext ctx, string ws, int id, JsonObject body) =>
        {
            if (Conn(state, ctx, ws, id, out var error) is not (Workspace w, Member me, MailConn c)) return error;
            Message msg;
            Channel ch;
            lock (state.Gate)
            {
                if (w.Channel((int?)body["channelId"] ?? 0) is not { } channel || !channel.MemberIds.Contains(me.Id)) return State.Error(404, "Conversation not found.");
                var folder = (string?)body["folder"] ?? "";
                if (c.Box.Folder(folder)?.Mails.FirstOrDefault(m => m.Uid == (int?)body["uid"]) is not { } m) return State.Error(404, "This email is no longer here.");
                var shared = new SharedMail(Guid.NewGuid().ToString("N"), ws, channel.Id, m.Copy());
                Of(state).Shared[shared.Id] = shared;
                const int Max = 4000;
                msg = new Message
                {
                    Id = state.NextId(), ChannelId = channel.Id, UserId = me.Id, Body = ((string?)body["note"] ?? "").Trim(), CreatedAt = State.Now,
                    Forward = System.Text.Json.JsonSerializer.SerializeToNode(new
                    {
                        Kind = "email", m.Subject, Text = m.Text.Length > Max ? m.Text[..Max] : m.Text, Body = "", AuthorName = m.From.Name, m.From,
                        At = m.Date, Truncated = m.Text.Length > Max ? true : (bool?)null, EmailId = shared.Id,
                        Attachments = Parts(shared).Where(p => p.Inline != true).ToList(),
                    }, State.Json)!.AsObject(),
                };
                w.Messages[msg.Id] = msg;
                ch = channel;
            }
            await state.Sockets.ToChannel(ws, ch, new { Type = "message", Message = msg });
            return Json(new { Message = msg });
        });

        app.MapGet("/api/w/{ws}/shared-emails/{sid}", (HttpContext ctx, string ws, string sid) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            lock (state.Gate)
            {
                if (Shared(state, w, me, sid) is not { } s) return State.Error(404, "This email is no longer shared.");
                var m = s.Mail;
                var html = m.Html;
                foreach (var p in Parts(s).Where(p => p.Cid != null)) html = html?.Replace("cid:" + p.Cid, p.Url);
                return Json(new { Email = new { s.Id, m.Subject, m.From, m.To, m.Cc, Date = (long?)m.Date, Html = html, m.Text, Parts = Parts(s) } });
            }
        });

        app.MapGet("/api/w/{ws}/shared-emails/{sid}/parts/{n:int}", (HttpContext ctx, string ws, string sid, int n) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            lock (state.Gate)
            {
                if (Shared(state, w, me, sid)?.Mail.Parts.ElementAtOrDefault(n) is not { } p) return State.Error(404, "This email is no longer shared.");
                return p.Bytes != null ? Results.File(p.Bytes, p.MimeType, p.Filename) : Results.Redirect($"/api/w/{ws}/files/{p.FileId}");
            }
        });
    }

    record SharedPart(int N, string Name, string? Type, long? Size, bool? Inline, string? Cid, string? Url);

    static List<SharedPart> Parts(SharedMail s) => s.Mail.Parts.Select((p, n) => new SharedPart(n, p.Filename, p.MimeType, p.Size,
        p.ContentId != null ? true : null, p.ContentId, $"/api/w/{s.WorkspaceId}/shared-emails/{s.Id}/parts/{n}")).ToList();

    /// <summary>A shared email, for members of the conversation it was shared into.</summary>
    static SharedMail? Shared(State state, Workspace w, Member me, string id)
        => Of(state).Shared.GetValueOrDefault(id) is { } s && s.WorkspaceId == w.Id && w.Channel(s.ChannelId)?.MemberIds.Contains(me.Id) == true ? s : null;

    /// <summary>The seed account's mailbox with a few emails, connected in its first workspace, and a second mailbox to connect.</summary>
    static void SeedMail(State state)
    {
        var world = Of(state);
        if (state.Accounts.FirstOrDefault() is not { } a) return;
        var box = Mailbox.Create(a.Email, "mail-app-1");
        var team = Mailbox.Create("team@" + a.Email.Split('@')[1], "mail-app-2");
        world.Boxes.AddRange([box, team]);
        var hour = 3_600_000L;
        var ben = new Addr("Ben Ortiz", "ben@studio.test");
        var me = new Addr(a.Name, a.Email);
        var notes = "North wall: damp.\nRoof: fine.\n"u8.ToArray();
        var first = new Mail
        {
            Date = State.Now - 30 * hour, Subject = "Site photos", From = ben, To = [me], MessageId = "<photos-1@studio.test>", Seen = true,
            Text = "Hi Ada,\n\nThe notes from the site visit are attached.\n\nBen",
            Parts = [new MailPart { Filename = "site-notes.txt", MimeType = "text/plain", Bytes = notes, Size = notes.Length }],
        };
        var reply = new Mail
        {
            Date = State.Now - 28 * hour, Subject = "Re: Site photos", From = me, To = [ben], MessageId = "<photos-2@nook.test>", References = "<photos-1@studio.test>", Seen = true,
            Text = "Thanks Ben, could you send the roof pictures too?",
        };
        var again = new Mail
        {
            Date = State.Now - 2 * hour, Subject = "Re: Site photos", From = ben, To = [me], MessageId = "<photos-3@studio.test>",
            References = "<photos-1@studio.test> <photos-2@nook.test>", Text = "Sure, I'll bring them on Monday.",
        };
        var news = new Mail
        {
            Date = State.Now - 5 * hour, Subject = "Harbor Weekly: spring issue", From = new("Harbor Weekly", "news@harbor-weekly.test"), To = [me],
            MessageId = "<issue-12@harbor-weekly.test>", Text = "This week: ten harbour walks.",
            Html = "<h2>Harbor Weekly</h2><p>This week: ten harbour walks.</p><img src=\"https://harbor-weekly.test/cover.jpg\">",
            ListUnsubscribe = "<mailto:leave@harbor-weekly.test?subject=unsubscribe>, <https://harbor-weekly.test/u/ada>", OneClick = true,
        };
        var spam = new Mail
        {
            Date = State.Now - 40 * hour, Subject = "You have won", From = new("Prize Desk", "win@prizes.test"), To = [me], MessageId = "<win@prizes.test>",
            Text = "Claim now.",
        };
        box.Put(box.Special("inbox"), first);
        box.Put(box.Special("sent"), reply);
        box.Put(box.Special("inbox"), again);
        box.Put(box.Special("inbox"), news);
        box.Put(box.Special("junk"), spam);
        team.Put(team.Special("inbox"), new Mail
        {
            Date = State.Now - 3 * hour, Subject = "Welcome to the team mailbox", From = me, To = [new("", team.Email)], MessageId = "<welcome@nook.test>",
            Text = "Shared enquiries land here.",
        });
        if (state.Workspaces.FirstOrDefault(w => w.MemberFor(a.Id) != null) is { } ws)
            world.Conns.Add(new MailConn { Id = state.NextId(), WorkspaceId = ws.Id, MemberId = ws.MemberFor(a.Id)!.Id, Box = box, Provider = "fastmail", Name = a.Name });
    }
}
