namespace Nook.Core;

/// <summary>A received message — manifest metadata + the resolved bodies.</summary>
public record MailMessage(
    int Uid,
    string Folder,
    string Subject,
    MailAddress From,
    List<MailAddress> To,
    List<MailAddress> Cc,
    List<MailAddress> ReplyTo,
    long? Date,
    string? MessageId,
    string? References,
    string? Html,
    string? Text,
    List<MailAttachment> Attachments,
    // RFC 8058 one-click unsubscribe — null when the message carries neither
    // header.
    MailUnsubscribeInfo? Unsubscribe = null);

/// <summary>
/// What a message's sender offers for unsubscribing: one-click, a web page
/// or an e-mail address.
/// </summary>
public record MailUnsubscribeInfo(
    bool? OneClick,
    bool? Web,
    bool? Email);

/// <summary>
/// Wraps exactly one message; the record adds nothing else, so equality and hashing compare only
/// the wrapped message, which itself compares its lists by reference rather than by contents.
/// </summary>
public record MailMessageEnvelope(MailMessage Message);

/// <summary>
/// Range of UIDs an imap.work_range envelope covers.
/// </summary>
public record WorkRange(string Start, string End);
