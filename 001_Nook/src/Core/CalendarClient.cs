/*
 * Plain records describe calendar events, their people and the next joinable meeting; NextMeeting
 * turns its Unix-millisecond times into local times and derives countdown text from L.T keys.
 */
namespace Nook.Core;

/// <summary>An event's organizer or an attendee, reduced to a display name and address.</summary>
public record EventPerson(string Name, string Email, string? Status = null)
{
    /// <summary>
    /// A blank or whitespace Name falls back to Email, and a null Email gives an empty string.
    /// </summary>
    public string Display => string.IsNullOrWhiteSpace(Name) ? Email ?? "" : Name;
}

public record CalEvent(int Id, int CalendarId, string Title, long Start, long End,
                       bool AllDay, string? Location, string? Description, string? Status,
                       string? JoinUrl = null, string? JoinService = null,
                       string? Place = null, string? Notes = null,
                       EventPerson? Organizer = null,
                       List<EventPerson>? Attendees = null,
                       bool? ReadOnly = null);

public record EventList(List<CalEvent> Events);

/// <summary>The soonest meeting with a "Join" link, shown in the rail's Coming up card.</summary>
public record NextMeeting(int Id, string Title, long Start, long End, string? Location,
    string? JoinUrl, string? JoinService, string? CalendarName, string? Color)
{
    /// <summary>
    /// Start and End hold Unix milliseconds.
    /// </summary>
    public DateTime StartLocal => DateTimeOffset.FromUnixTimeMilliseconds(Start).LocalDateTime;
    public DateTime EndLocal => DateTimeOffset.FromUnixTimeMilliseconds(End).LocalDateTime;
    /// <summary>
    /// Rounds up, so a start 90 seconds away gives 2, while a start already passed gives zero or
    /// less.
    /// </summary>
    public int MinutesToGo => (int)Math.Ceiling((StartLocal - DateTime.Now).TotalMinutes);
    /// <summary>
    /// Under 60 minutes the count is filled in, 60 or more uses the hour key, and zero or less uses
    /// the now key.
    /// </summary>
    public string Countdown => MinutesToGo > 0
        ? (MinutesToGo < 60 ? L.T("rail.meeting.minutesShort", ("count", MinutesToGo)) : L.T("rail.meeting.hourShort"))
        : L.T("rail.meeting.now");
    /// <summary>
    /// Uses the same thresholds as Countdown with different keys.
    /// </summary>
    public string When => MinutesToGo > 0
        ? (MinutesToGo < 60 ? L.T("rail.meeting.inMinutes", ("count", MinutesToGo)) : L.T("rail.meeting.inHour"))
        : L.T("rail.meeting.nowLower");
}
