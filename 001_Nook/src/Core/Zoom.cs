/*
 * Zoom meeting details, plus a record that wraps one meeting.
 */
namespace Nook.Core;

public record ZoomMeeting(string Id, string Topic, string JoinUrl, string Password);

public record ZoomMeetingEnvelope(ZoomMeeting Meeting);
