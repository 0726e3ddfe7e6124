/*
 * Records for chat messages, the optional marks on them and call details; a Message carries a
 * MessageMark and a CallRecord as optional trailing fields, and computed properties turn nullable
 * or string fields into flags and display text.
 */
namespace Nook.Core;

/// <summary>
/// 消息上的轻量标记：气泡上一枚小图标 + 简短文字，聊天行里就能看见谁要你定夺。
/// </summary>
public record MessageMark(
    string Kind,
    string State,
    int? OwnerId,
    long? DueAt,
    int? By,
    long? At,
    int? TaskId)
{
    /// <summary>仍待处理？决定记录不算。</summary>
    public bool IsOpen => State == "open" && Kind != "decision";
}

/// <summary>消息（parent 有值 = 线程回复）。</summary>
public record Message(
    int Id, int ChannelId, int UserId, int? ParentId, string Body,
    long CreatedAt, long? EditedAt, bool? Deleted, int? ReplyCount,
    string Kind, int? BotId, Card? Card, long? PinnedAt,
    List<Reaction> Reactions, List<FileInfo> Files,
    Forward? Forward, MessageMark? Mark = null,
    int? PinnedBy = null, long? LastReplyAt = null,
    List<int>? ReplyUserIds = null, CallRecord? Call = null)
{
    /// <summary>
    /// Deleted is nullable, so null counts as not deleted.
    /// </summary>
    public bool IsDeleted => Deleted == true;
    public bool IsCallRecord => Kind == "call";
}

/// <summary>通话记录消息（kind = call）上的通话信息。</summary>
public record CallRecord(
    string Status,
    int CallerId,
    long? StartedAt = null,
    long? EndedAt = null,
    int? Duration = null)
{
    public bool Missed => Status == "missed";

    /// <summary>时长文本：m:ss，满一小时为 h:mm:ss。</summary>
    public string DurationText
    {
        get
        {
            // A missing or negative duration is treated as zero seconds.
            var total = Math.Max(0, Duration ?? 0);
            var hours = total / 3600;
            var minutes = total % 3600 / 60;
            var seconds = total % 60;
            // Example: 3725 seconds gives 1 hour, 2 minutes and 5 seconds, shown as "1:02:05"; 65
            // seconds gives "1:05". Minutes are padded to two digits only when hours are shown.
            return hours > 0 ? $"{hours}:{minutes:00}:{seconds:00}" : $"{minutes}:{seconds:00}";
        }
    }
}
