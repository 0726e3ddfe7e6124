/*
 * Immutable records for invites, lists of invites, and a public join setup, plus envelopes that
 * each wrap one invite, public join, user or upcoming meeting.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Nook.Core;

public record Invite(
    string Token,
    string Email,
    string Role,
    List<int> ChannelIds,
    long CreatedAt,
    long ExpiresAt,
    int Uses,
    string Url,
    bool Permanent
);
public record InviteList(List<Invite> Invites);
public record InviteEnvelope(Invite Invite);

public record PublicJoin(
    bool Enabled,
    string Slug,
    string Url,
    string Role,
    List<int> ChannelIds,
    string Description,
    string Rules
);
public record PublicJoinEnvelope(PublicJoin PublicJoin);

public record UserEnvelope(User User);

/// <summary>
/// The wrapped NextMeeting is exposed under the property name Event.
/// </summary>
public record NextMeetingEnvelope(NextMeeting Event);
