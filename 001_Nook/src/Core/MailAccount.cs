using System.Collections.Generic;

namespace Nook.Core;

/// <summary>
/// One connected mailbox. Auth is "oauth" or "password"; Signature is HTML.
/// </summary>
public record MailAccount(int Id, string Email, string? Name, string Provider, string Auth,
    string? LastError = null, string? Signature = null, bool? ServerSavesSent = null);
public record MailAccountList(List<MailAccount> Accounts);

public record MailRegion(string Id, string Label, string Domain);
public record MailZoho(List<MailRegion> Regions);

/// <summary>
/// A provider the server knows how to connect: Auth lists "password" and/or "oauth"; OauthReady
/// says whether the server has that provider's OAuth app set up.
/// </summary>
public record MailPreset(string Id, string Name, List<string> Auth, bool? OauthReady = null,
    string? Help = null, MailZoho? Zoho = null);
public record MailPresetList(List<MailPreset> Presets);
