/*
 * Extension methods on Api that call the admin endpoints: read the dashboard, set a workspace's
 * plan or custom plan, run a named workspace or account action, and delete a workspace. Each one
 * goes through Api.Get or Api.Post, so any non-success status reaches the caller as an
 * ApiException.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Nook.Core;

public static class AdminApi
{
    /** Server-gated super-admin dashboard; a 403 surfaces as an ApiException. */
    public static Task<AdminOverview> Overview(this Api api) => api.Get<AdminOverview>("/admin/overview");

    public static Task SetPlan(this Api api, string id, string plan, long? trialEndsAt)
    {
        var body = new JsonObject { ["plan"] = plan };
        // The trial end is sent only when the plan is "trial" and a value is given, so plan "pro"
        // with a date sends just {"plan":"pro"}.
        if (plan == "trial" && trialEndsAt is { } e) body["trialEndsAt"] = e;
        return api.Post<JsonElement>("/admin/workspaces/" + id + "/plan", body);
    }

    /// <summary>
    /// A null custom sends {"custom": null} rather than leaving the key out.
    /// </summary>
    public static Task SetCustomPlan(this Api api, string id, AdminCustomPlan? custom)
        => api.Post<JsonElement>("/admin/workspaces/" + id + "/custom-plan", new JsonObject { ["custom"] = custom?.ToJson() });

    /// <summary>
    /// The action becomes the last path segment, and the body is an empty JSON object.
    /// </summary>
    public static Task<AdminResult> WorkspaceAction(this Api api, string id, string action) => api.Post<AdminResult>("/admin/workspaces/" + id + "/" + action, new { });

    public static Task<AdminResult> AccountAction(this Api api, int id, string action) => api.Post<AdminResult>($"/admin/accounts/{id}/{action}", new { });

    /** Returns whether the response reports the Stripe subscription as cancelled. */
    public static async Task<bool> DeleteWorkspace(this Api api, string id, string confirm)
    {
        var r = await api.Post<JsonElement>("/admin/workspaces/" + id + "/delete", new { confirm });
        // This is true only when "stripe" is an object whose "cancelled" is literally true. A
        // missing, null or false value gives false.
        return r.TryGetProperty("stripe", out var s) && s.ValueKind == JsonValueKind.Object && s.TryGetProperty("cancelled", out var c) && c.ValueKind == JsonValueKind.True;
    }
}
