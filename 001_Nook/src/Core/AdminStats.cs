using System.Net.Http.Json;
using System.Text.Json;

namespace Nook.Core;

/// <summary>
/// The admin view's data: totals, workspaces, accounts and audit entries of
/// the deployment.
/// </summary>
public record AdminOverview(string Me, AdminTotals Totals, List<AdminWorkspace> Workspaces, List<AdminAccount> Accounts, List<AdminAudit> Audit);
/// <summary>
/// ActiveThisWeek is nullable, so the overview can lack that figure while the other totals are
/// present.
/// </summary>
public record AdminTotals(int Workspaces, int ClosedWorkspaces, int Accounts, int NewAccountsThisWeek, int? ActiveThisWeek);
public record AdminOwner(string Name, string? Email);
