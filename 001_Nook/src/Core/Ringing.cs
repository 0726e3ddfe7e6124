namespace Nook.Core;

/// <summary>
/// Represents a ringing state on a channel.
/// </summary>
/// <param name="ChannelId">The id of the channel on which the ring started.</param>
/// <param name="UserId">The id of the user who started the ring.</param>
public record Ringing(
    int ChannelId,
    int UserId
);
