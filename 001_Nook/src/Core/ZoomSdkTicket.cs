namespace Nook.Core;

/// <summary>
/// What the server hands us to walk straight into a meeting, already signed in: a meeting SDK
/// signature plus, when the user has a Zoom of their own, the zak that earns them the host
/// role (missing for anyone whose sign in it can't vouch for).
/// </summary>
public record ZoomSdkTicket(
    string  Signature,
    string  MeetingNumber,
    int     Role,
    string? Zak,
    string? ObfToken,
    string? UserName,
    string? UserEmail)
{
    /// A host with a zak starts the meeting instead of joining it.
    public bool StartsAsHost => Role == 1 && !string.IsNullOrEmpty(Zak);

    /// <summary>
    /// A blank or whitespace-only name falls back to the localised guest name.
    /// </summary>
    public string DisplayName =>
        !string.IsNullOrWhiteSpace(UserName) ? UserName! : L.T("app.zoom.guestName");
}
