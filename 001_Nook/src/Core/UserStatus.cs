/*
 * Value-equal records holding a status or busy reason, each with a nullable Until.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Nook.Core
{
    public record UserStatus(string Emoji, string Text, long? Until);
    public record Busy(long? Until, string Reason);
}
