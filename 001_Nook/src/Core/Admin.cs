using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Nook.Core;

/// <summary>One row served by the admin account's workspaces action — a workspace with its owner and
/// its member, message and file totals.</summary>
public record AdminWorkspace(
    string Id, string Name, string Slug,
    long? CreatedAt, long? ClosedAt, long? SuspendedAt, long? DeletedAt,
    string? CreatedBy, int? Members, int? Guests, int? NotJoined,
    AdminOwner? Owner,
    int? Messages, long? LastMessageAt, int? Files, long? FileBytes,
    string? Error, AdminBilling? Billing);

/// <summary>A workspace's numeric entitlement limits, all optional.</summary>
public record AdminFeatures(int? Members, int? HistoryDays);

/// <summary>A recorded plan subscription's state + its member quantity (optional).</summary>
public record AdminSubscription(string Status, int? Quantity);

/// <summary>A workspace's plan tier + the raw billing record.</summary>
public record AdminBilling(string? Plan, string? StoredPlan, long? TrialEndsAt,
    JsonElement? Custom, AdminFeatures? Features, AdminSubscription? Subscription, bool? BillingOn,
    AdminMoney? Mrr = null)
{
    /// <summary>A custom plan carries its own snapshot.</summary>
    public bool HasCustom => Custom is { ValueKind: JsonValueKind.Object };

    /// <summary>The stored display name (custom plans), if any.</summary>
    public string? CustomName => Custom is { ValueKind: JsonValueKind.Object } x && x.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null;

    /// <summary>The custom plan's expiry (epoch ms), if recorded.</summary>
    public long? CustomExpiresAt => Custom is { ValueKind: JsonValueKind.Object } x && x.TryGetProperty("expiresAt", out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var v) ? v : null;
}
