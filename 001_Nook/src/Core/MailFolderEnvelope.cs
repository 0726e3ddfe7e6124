/*
 * Wraps a single MailFolder as the only value of a record.
 */
namespace Nook.Core;

public record MailFolderEnvelope(MailFolder Folder);
