namespace Nook.Core;

/// <summary>
/// A task assigned to someone. <see cref="IsAllDay"/> is true unless <see cref="AllDay"/> says otherwise.
/// </summary>
public record TaskItem(
    int Id,
    string Title,
    string Notes,
    int AssigneeId,
    int CreatedBy,
    long? DueAt,
    long? DoneAt,
    int? MessageId,
    int? ChannelId,
    long CreatedAt,
    List<FileInfo>? Files = null,
    bool? AllDay = null)
{
    /// <summary>
    /// A missing AllDay value counts as all-day, so tasks from payloads without the field are
    /// treated as all-day rather than timed.
    /// </summary>
    public bool IsAllDay => AllDay ?? true;
}

/// <summary>A list of tasks.</summary>
public record TaskList(List<TaskItem> Tasks);

/// <summary>Wrapper around a single task.</summary>
public record TaskEnvelope(TaskItem Task);
