using System.Collections.Generic;

namespace Nook.Core;

public record MailFolderList(List<MailFolder> Folders);

/// <summary>
/// Date is nullable; HasAttachments null means unknown, distinct from false.
/// </summary>
public record MailItem(
    int Uid,
    long? Date,
    string? Subject,
    MailAddress? From,
    List<MailAddress> To,
    bool Seen,
    bool Flagged,
    bool? HasAttachments,
    string? ThreadId = null);

/// <summary>
/// Total and HasMore are nullable, so a missing value means unknown, not zero or false.
/// </summary>
public record MailListPage(List<MailItem> Messages, int? Total, bool? HasMore);

public record MailAttachment(
    int Index,
    string? Filename,
    string? MimeType,
    long? Size,
    string? ContentId = null,
    bool? Inline = null);

/// <summary>
/// Path is the folder's key on the server; Special names a well-known folder ("inbox", "sent",
/// "drafts", "trash", "junk", "archive", "flagged", "all") and is null for the person's own.
/// </summary>
public record MailFolder(string Path, string Name, string? FullName = null, string? Special = null, int? Unseen = null);
