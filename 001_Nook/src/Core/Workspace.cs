/*
 * Wraps a workspace user in a record whose status, do-not-disturb, busy and off-work views are
 * recomputed against the current UTC time in milliseconds on every read. Off-work also produces
 * localized display and auto-reply texts. LastMessage is a plain data record.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Nook.Core;

namespace Nook.Core;

public record User(
    int Id, string Name, string Title, string Role,
    bool? Deactivated, bool? NotJoined, string AvatarUrl,
    UserStatus Status, string Email,
    long? DndUntil, Prefs Prefs,
    Busy Busy = null, string TimeZone = null, OffWork OffWork = null)
{
    public bool IsGuest => Role == "guest";

    static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// A status counts only if it has an emoji or text and its Until is unset or still in the
    /// future; otherwise this yields null.
    /// </summary>
    public UserStatus ActiveStatus => Status is { } s
        && (!String.IsNullOrEmpty(s.Emoji) || !String.IsNullOrEmpty(s.Text))
        && (s.Until is not { } u || u > Now) ? s : null;
    public bool IsDnd => DndUntil is { } u && u > Now;

    /// <summary>
    /// Unlike status, busy needs an Until, so a busy entry without one is never active.
    /// </summary>
    public Busy ActiveBusy => Busy is { } b
        && b.Until is { } u && u > Now ? b : null;
    /// <summary>
    /// Any active custom status hides off-work, and a missing Until means off-work has no end.
    /// </summary>
    public OffWork ActiveOffWork => OffWork is { } w && ActiveStatus is null
        && (w.Until is not { } u || u > Now) ? w : null;
    /// <summary>Zakończenie pauzy — "aż do jutra · 08:30".</summary>
    public string OffWorkText => ActiveOffWork is { Until: { } u }
        ? L.T("status.offWorkBack", ("time", WorkingHours.BackText(DateTimeOffset.FromUnixTimeMilliseconds(u))))
        : ActiveOffWork is not null ? L.T("status.offWork") : null;

    /// <summary>Wiadomość autoodpowiedzi — podaje godzinę powrotu, a gdy strefa
    /// czasowa jest znana, także bieżący czas lokalny tej osoby.</summary>
    public string OffWorkNote
    {
        get
        {
            if (ActiveOffWork is not { } w) return null;
            if (w.Until is not { } until) return L.T("composer.offWorkPlain", ("name", Name));
            var back = WorkingHours.BackText(DateTimeOffset.FromUnixTimeMilliseconds(until));
            if (!String.IsNullOrEmpty(TimeZone))
                try
                {
                    // An unknown time zone id throws here, so the note falls back to omitting
                    // local time.
                    var local = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow,
                        TimeZoneInfo.FindSystemTimeZoneById(TimeZone)).DateTime;
                    return L.T("composer.offWork", ("name", Name), ("time", L.Time(local)), ("start", back));
                }
                catch { /* TimeZoneInfo nie zna tej strefy */ }
            return L.T("composer.offWorkNoTime", ("name", Name), ("start", back));
        }
    }
}

public record LastMessage(int Id, int UserId, int? BotId, string Text);
