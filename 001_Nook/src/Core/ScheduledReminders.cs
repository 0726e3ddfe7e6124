using System.Collections.Generic;

namespace Nook.Core
{
    // The scheduled messages and the reminders, each in its envelope.
    public record ScheduledItem(int Id, int ChannelId, int? ParentId, string Body, long SendAt,
        bool? Announcement = null, int? FileCount = null, string? Error = null);
    /// <summary>
    /// Each envelope wraps its list under one named field, Scheduled or Reminders.
    /// </summary>
    public record ScheduledEnvelope(List<ScheduledItem> Scheduled);
    /// <summary>
    /// At is a timestamp on the same long scale as SendAt.
    /// </summary>
    public record ReminderItem(int Id, int MessageId, long At);
    public record RemindersEnvelope(List<ReminderItem> Reminders);

    // What a notification leads back to: a message in its channel or thread, or an event and
    // its start.
    public record NotificationLink(int? MessageId = null, int? ChannelId = null, int? ParentId = null,
        int? EventId = null, long? Start = null, string? Color = null);

    // An activity notice: Kind is "task", "reminder", "import", "missed_call" or "event_invite".
    public record AppNotification(int Id, string Kind, string? Title, string? Body, long At,
        NotificationLink? Link = null);
    public record NotificationList(List<AppNotification> Notifications, int Unread);
}
