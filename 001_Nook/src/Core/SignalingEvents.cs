/*
 * Immutable records describing a channel's call state, its participants and their media.
 */
using System.Text.Json;

namespace Nook.Core;

public record CallMedia(bool? Audio, bool? Video, bool? Screen);

public record CallParticipant(string ConnId, int UserId, long JoinedAt, CallMedia Media);

public record CallState(int ChannelId, List<CallParticipant> Participants, long? StartedAt);
