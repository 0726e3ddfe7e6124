/*
 * Immutable record holding the outcome of emptying mail.
 */
namespace Nook.Core;

/// <summary>
/// Deleted is nullable, so a missing count stays distinct from zero.
/// </summary>
public record MailEmptied(int? Deleted);
