using System.Collections.Generic;
using System.Text.Json;

namespace Nook.Core;

/// Money from the server is minor units (cents) + ISO currency code.
public record AdminMoney(long Amount, string Currency);

/// One row in account.workspaces.
public record AdminMembership(
    string Id,
    string Name,
    bool Closed,
    string Role,
    bool? Deactivated);

/// One row of the accounts table.
public record AdminAccount(
    int Id,
    string Email,
    string Name,
    long? CreatedAt,
    long? DisabledAt,
    long? LastSignIn,
    bool? TwoFactor,
    List<AdminMembership> Workspaces);

/// One line of the audit log. Details ride as the raw JSON object.
public record AdminAudit(
    int Id,
    long At,
    string Admin,
    string Action,
    string? WorkspaceId,
    int? AccountId,
    JsonElement? Details)
{
    /// <summary>
    /// Yields null unless Details is a JSON object holding key k as a string; numbers, nulls and
    /// missing keys all count as absent.
    /// </summary>
    private string? Detail(string k) =>
        Details is { ValueKind: JsonValueKind.Object } d &&
        d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    public string ActionText
    {
        get
        {
            string s = L.T("admin.audit.do." + Action);
            if (Detail("plan") is { } plan) s += " → " + AdminPlans.Label(plan);
            // The custom plan name is appended only when it is a non-empty string inside a
            // "custom" object.
            if (Details is { ValueKind: JsonValueKind.Object } d &&
                d.TryGetProperty("custom", out var c) &&
                c.ValueKind == JsonValueKind.Object &&
                c.TryGetProperty("name", out var nm) &&
                nm.ValueKind == JsonValueKind.String &&
                nm.GetString() is { Length: > 0 } name)
                s += " (" + name + ")";
            return s;
        }
    }

    /// Prefer the live name; a workspace deleted since falls back to the
    /// recorded name, then to its id.
    public string Target(IEnumerable<AdminWorkspace> workspaces)
    {
        if (WorkspaceId is { } wid)
        {
            foreach (var w in workspaces)
                if (w.Id == wid) return w.Name;
            // A workspace id not found among the live workspaces falls back to the name stored in
            // the details, then to the raw id; workspace targets never fall through to the account
            // branch.
            return Detail("name") ?? wid;
        }
        // No workspace: show the recorded email, else "#" plus the account id (account 42 gives
        // "#42"), else an empty string.
        return Detail("email")
            ?? (AccountId is { } a ? $"#{a}" : "");
    }
}

public record AdminResult(bool? Ok, string? Password);
