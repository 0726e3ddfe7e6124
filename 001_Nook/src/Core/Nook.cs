/*
 * Immutable records carrying account-security data (two-step setup, backup codes, linked
 * identities, passkeys) and the parts of a shared email.
 */
using System.Collections.Generic;

namespace Nook.Core;

public record TwoStepSetup(string Secret, string Uri, QrCode Qr);
public record BackupCodeList(List<string> BackupCodes);
public record Identity(string Provider, string Email, long? CreatedAt);
public record Providers(bool? Apple, bool? Google);
public record IdentityList(List<Identity> Identities, bool HasPassword, Providers Providers);
public record PasskeyInfo(string Id, string Name, long CreatedAt, long? LastUsedAt);
public record PasskeyList(List<PasskeyInfo> Passkeys);
public record SharedEmailPart(int N, string Name, string? Type = null, long? Size = null, bool? Inline = null, string? Cid = null, string? Skipped = null, string? Url = null)
{
    /// <summary>
    /// Only "tooBig" and "filesOff" are kept as the key suffix; any other value, null included,
    /// becomes "missing", so a null Skipped still yields the key "sharedEmail.skipped.missing"
    /// passed to L.T.
    /// </summary>
    public string SkippedText => L.T("sharedEmail.skipped." + (Skipped is "tooBig" or "filesOff" ? Skipped : "missing"));
}
