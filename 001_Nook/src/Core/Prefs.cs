namespace Nook.Core;

/// <summary>
/// Per-user preferences. Every field is nullable so a client can represent
/// "use my own local default".
/// </summary>
public record Prefs(
    bool? NotifyAll, bool? NotifyDm, bool? NotifyMention, bool? NotifyChannel,
    bool? NotifyThreads, bool? Sound, bool? BannerDetails,
    string? AlertStyle,
    string? MessageStyle = null,
    string? CalendarSharing = null,
    string? Language = null,
    string? Clock = null,
    string? Alignment = null,
    bool? MuteInCalls = null,
    string? Theme = null,
    bool? EmailsLight = null,
    string? ComposeIn = null,
    string? ReplyPrefix = null,
    string? AutoCopy = null,
    int? UndoSend = null,
    string? ExternalImages = null,
    int? EventDuration = null,
    int? WeekStart = null,
    string? TaskBadge = null,
    string? TimeZoneMode = null,
    WorkingHours? WorkingHours = null
);
