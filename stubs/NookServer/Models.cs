// A stand-in for the Nook server: the in-memory records it keeps, and their wire views
// (camelCase JSON, nulls left out) in the shapes the client's Core records read.
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace NookServer;

public class Account
{
    public int Id { get; set; }
    public string Email { get; set; } = "";
    public string Name { get; set; } = "";
    public bool? PlatformAdmin { get; set; }
    /// <summary>PBKDF2 salt and hash; null when the account has no password.</summary>
    public byte[]? Salt { get; set; }
    public byte[]? Hash { get; set; }
    public long CreatedAt { get; set; } = State.Now;
    /// <summary>Set when a session starts (State.NewSession).</summary>
    public long? LastSignIn { get; set; }

    public object View() => new { Id, Email, Name, PlatformAdmin };
}

public class Workspace
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Slug { get; set; } = "";
    public string Accent { get; set; } = "#4f6bed";
    public string? LogoUrl { get; set; }
    public List<Member> Members { get; } = [];
    public List<Channel> Channels { get; } = [];
    /// <summary>Every message of the workspace by id (ids rise with time).</summary>
    public SortedDictionary<int, Message> Messages { get; } = [];

    public object Ref() => new { Id, Name, Slug };
    public object Info() => new { Name, LogoUrl, Accent };
    public Member? MemberFor(int accountId) => Members.FirstOrDefault(m => m.AccountId == accountId);
    public Member? User(int userId) => Members.FirstOrDefault(m => m.Id == userId);
    public Channel? Channel(int id) => Channels.FirstOrDefault(c => c.Id == id);
    public IEnumerable<Channel> ChannelsOf(int userId) => Channels.Where(c => c.MemberIds.Contains(userId));
}

/// <summary>An account's place in one workspace; its Id is the user id the client sees.</summary>
public class Member
{
    public int Id { get; set; }
    public int AccountId { get; set; }
    public string Email { get; set; } = "";
    public string Name { get; set; } = "";
    public string Title { get; set; } = "";
    public string Role { get; set; } = "member";
    public bool? Deactivated { get; set; }
    public string? AvatarUrl { get; set; }
    public string? TimeZone { get; set; }
    public JsonObject? Status { get; set; }
    public long? DndUntil { get; set; }
    public JsonObject? Busy { get; set; }
    public JsonObject? OffWork => MeArea.OffWork(Prefs, TimeZone);
    public JsonObject Prefs { get; set; } = [];
    // onboarding
    public bool Dismissed { get; set; }
    public bool Welcome { get; set; }
    public bool NewMember { get; set; }
    public List<string> Apps { get; } = [];

    /// <summary>The client's User; prefs go only to the member themself.</summary>
    public object View(bool self) => new
    {
        Id, Name, Title, Role, Deactivated, AvatarUrl, Status, Email, DndUntil,
        Prefs = self ? Prefs : null, Busy, TimeZone, OffWork,
        // A placeholder (an imported person with no account) hasn't joined yet.
        NotJoined = AccountId == 0 ? true : (bool?)null,
    };

    public object Onboarding(Workspace w) => new
    {
        Checklist = new[]
        {
            new { Id = "profile", Done = AvatarUrl != null || Title != "" },
            new { Id = "invite", Done = w.Members.Count > 1 },
            new { Id = "message", Done = w.Messages.Values.Any(m => m.UserId == Id) },
            new { Id = "desktop", Done = Apps.Count > 0 },
            new { Id = "mobile", Done = false },
        },
        Dismissed, Setup = true, Welcome, NewMember, Apps,
    };
}

public class Channel
{
    public int Id { get; set; }
    public string Kind { get; set; } = "public";
    public string Name { get; set; } = "";
    public string? Topic { get; set; }
    public List<int> MemberIds { get; set; } = [];
    public bool? IsDefault { get; set; }
    public bool? Archived { get; set; }
    public int? CreatedBy { get; set; }
    public long? CreatedAt { get; set; }
    public string? Icon { get; set; }
    /// <summary>"managers" or "everyone" (null counts as everyone); files are allowed unless AllowFiles is false.</summary>
    public string? PostPolicy { get; set; }
    public string? PinPolicy { get; set; }
    public string? MemberPolicy { get; set; }
    public bool? AllowFiles { get; set; }
    /// <summary>user id → last message id that user has read.</summary>
    public Dictionary<int, int> Reads { get; } = [];

    IEnumerable<Message> Top(Workspace w) => w.Messages.Values.Where(m => m.ChannelId == Id && m.ParentId == null && m.Deleted != true);

    /// <summary>Top-level messages from others after the user's last read one, and how many of them mention the user.</summary>
    public (int Unread, int Mentions) Counts(Workspace w, int userId)
    {
        var read = Reads.GetValueOrDefault(userId);
        var fresh = Top(w).Where(m => m.Id > read && (m.UserId != userId || m.BotId != null)).ToList();
        return (fresh.Count, fresh.Count(m => m.Mentions(userId)));
    }

    /// <summary>The client's Channel as seen by one user: last message, their read state and counts.</summary>
    public object View(Workspace w, int userId)
    {
        var last = Top(w).LastOrDefault();
        var (unread, mentions) = Counts(w, userId);
        return new
        {
            Id, Kind, Name, Topic,
            LastMessageAt = last?.CreatedAt,
            LastMessage = last == null ? null : new { last.Id, last.UserId, last.BotId, Text = last.Body },
            MemberIds, LastReadId = Reads.TryGetValue(userId, out var r) ? r : (int?)null,
            Unread = unread, Mentions = mentions,
            IsDefault, Archived, CreatedBy, CreatedAt, Icon, PostPolicy, PinPolicy, MemberPolicy, AllowFiles,
            Reads = Reads.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value),
        };
    }
}

/// <summary>Stored in the client's Message shape, so it serializes as it is.</summary>
public class Message
{
    public int Id { get; set; }
    public int ChannelId { get; set; }
    public int UserId { get; set; }
    public int? ParentId { get; set; }
    public string Body { get; set; } = "";
    public long CreatedAt { get; set; }
    public long? EditedAt { get; set; }
    public bool? Deleted { get; set; }
    public int? ReplyCount { get; set; }
    public string Kind { get; set; } = "message";
    public int? BotId { get; set; }
    public JsonObject? Card { get; set; }
    public long? PinnedAt { get; set; }
    public int? PinnedBy { get; set; }
    public List<Reaction> Reactions { get; set; } = [];
    public List<FileRef> Files { get; set; } = [];
    public JsonObject? Forward { get; set; }
    public JsonObject? Mark { get; set; }
    public long? LastReplyAt { get; set; }
    public List<int>? ReplyUserIds { get; set; }
    public JsonObject? Call { get; set; }
    /// <summary>The members of the groups the body mentions (<!g:id>) when it was written; not sent.</summary>
    [JsonIgnore] public List<int>? GroupMemberIds { get; set; }

    /// <summary>A direct @-mention, a mention of a group the user is in, a channel-wide ping or an announcement.</summary>
    public bool Mentions(int userId)
        => Body.Contains($"<@{userId}>") || GroupMemberIds?.Contains(userId) == true || Body.Contains("<!channel>") || Body.Contains("<!here>") || Kind == "announcement";
}

public record Reaction(string Emoji, List<int> UserIds);
public record FileRef(string Id, string Name, long Size, string Type);
