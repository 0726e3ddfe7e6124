namespace Nook.Core;

/// <summary>
/// One calendar — a team one, or when Kind is "person" one person's own.
/// </summary>
public record CalendarInfo(
    int Id,
    string Kind,
    string Name,
    string Color,
    bool? CanEdit,
    bool? Visible,
    bool? CanManage = null,
    bool? Mine = null,
    int? PersonId = null,
    string? Sharing = null,
    string? SyncError = null,
    string? ReadOnlyReason = null,
    string? Account = null,
    bool? Primary = null)
{
    /// <summary>
    /// The match is exact and case-sensitive, so only the lowercase "person" marks a per-person
    /// calendar; any other Kind, including "Person", counts as a team calendar.
    /// </summary>
    public bool IsPerson => Kind == "person";
}

/// <summary>A list of calendars.</summary>
public record CalendarList(List<CalendarInfo> Calendars);
