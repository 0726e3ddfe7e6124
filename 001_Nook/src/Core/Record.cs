using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Nook.Core;

/// <summary>A page of messages. HasMore is whether further (older) messages exist.</summary>
public record MessagePage(List<Message> Messages, bool? HasMore);

/// <summary>send_message result. The serialized message is nested under "message" on
/// the wire, so it maps to {"message": {...}} rather than being flat.</summary>
public record MessageEnvelope(Message Message);

/// <summary>update_channel result. The channel is nested under "channel" on the wire,
/// so it maps to {"channel": {...}} rather than being returned flat.</summary>
public record ChannelEnvelope(Channel Channel);

/// <summary><c>{"error": "..."}</c> — the error envelope read off a failed result.</summary>
public record ErrorBody(string Error);

/// <summary>The JSON options for Nook's JSON wire shape. The web convention — what
/// the API expects on both encode (requests) and decode (responses).</summary>
public static class Json
{
	/// <summary>
	/// Web defaults give camelCase names on write and case-insensitive matching on read, so HasMore
	/// travels as "hasMore" and BackupLeft as "backupLeft". Nullable members left null are dropped
	/// from requests: TwoStepStatus with Since null writes no "since" key at all rather than
	/// "since": null. One instance is shared for every call; once it has been used to serialize or
	/// deserialize it becomes read-only, and setting a property on it afterwards throws
	/// InvalidOperationException.
	/// </summary>
	public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
	{
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
	};
}

/// <summary>A setup-checklist item — <c>id</c> names the checklist entry, <c>done</c>
/// its state.</summary>
public record ChecklistItem(string Id, bool Done);

/// <summary>You on the host — the setup checklist, whether you dismissed it, whether
/// setup ran (<see cref="Setup"/>), whether you've seen the welcome tour (<see
/// cref="Welcome"/>), whether this is a newly-added member to welcome (<see
/// cref="NewMember"/>), and the app slugs for the dock.</summary>
public record OnboardingState(List<ChecklistItem> Checklist, bool Dismissed, bool? Setup, bool Welcome, bool NewMember, List<string> Apps);

/// <summary>onboarding.* result — the whole shape, nested under "onboarding" on the wire.</summary>
public record OnboardingEnvelope(OnboardingState Onboarding);

/// <summary>Your two-step status: <c>Enabled</c>, when it was switched on (<c>null</c>
/// when never), plus how many backup codes are left.</summary>
public record TwoStepStatus(bool Enabled, long? Since, int BackupLeft);

/// <summary>identity.qr — QR rows with their size.</summary>
public record QrCode(int Size, List<string> Rows);
