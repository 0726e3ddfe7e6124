using System.Collections.Generic;

namespace Nook.Core;

// One queued send: the account it belongs to, who it goes to, its subject, when it goes out,
// and the error it last reported
public record MailScheduled(int Id, int AccountId, string To, string Subject, long SendAt, string Error);

// The accounts messages that are waiting to be sent
public record MailScheduledList(List<MailScheduled> Scheduled);
