/*
 * Holds an unsubscribe outcome, where Ok may be null as well as true or false.
 */
namespace Nook.Core;

public record MailUnsubscribeResult(bool? Ok, string How, string Open);
