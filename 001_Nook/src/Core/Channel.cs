namespace Nook.Core;

/// <summary>
/// Most counters and settings are nullable, so a missing value stays distinct from zero or false.
/// IsDM is true only when Kind is exactly "dm"; a differently cased value makes it false.
/// </summary>
public record Channel(
    int Id,
    string Kind,
    string Name,
    string? Topic,
    long? LastMessageAt,
    LastMessage? LastMessage,
    List<int> MemberIds,
    int? LastReadId,
    int? Unread,
    int? Mentions,
    bool? IsDefault = null,
    bool? Archived = null,
    int? CreatedBy = null,
    long? CreatedAt = null,
    string? Icon = null,
    string? PostPolicy = null,
    string? PinPolicy = null,
    string? MemberPolicy = null,
    bool? AllowFiles = null,
    Dictionary<string, int>? Reads = null
)
{
    /// <summary>
    /// True for direct messages.
    /// </summary>
    public bool IsDM => Kind == "dm";
}

/// <summary>
/// A channel as the browse list shows it, whether or not the person is in it.
/// </summary>
public record BrowseChannel(int Id, string? Name, string Kind, string? Topic = null, int? MemberCount = null, bool? IsMember = null);
public record BrowseResult(List<BrowseChannel> Channels);
