using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Nook.Core;

namespace Nook.Ui;

// Pure helpers for the health view. Logic only — no UI state.
static class Health
{
    // A soft-deleted workspace is gone. A closed one is archived; it still belongs here
    // until an admin permanently deletes it, but it is not "live".
    public static bool Live(AdminWorkspace w) => w.ClosedAt == null && w.DeletedAt == null;
    public static bool Active(AdminWorkspace w) => Live(w) && w.SuspendedAt == null;

    // "38 days ago" / "4 hours ago"; past sixty days it falls back to the date. Ms times.
    public static string Ago(long? ms)
    {
        if (ms == null) return "–";
        // This is the age in days. A time in the future gives a negative value and lands in the
        // "just now" branch.
        double d = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - ms.Value) / 86_400_000.0;
        if (d < 1 / 24.0) return L.T("format.justNow");
        // 1.5 hours is rounded to 2, and 23.6 hours shows as "24 hours ago" instead of as a day.
        if (d < 1) return L.T("format.hoursAgo", ("count", (int)Math.Round(d * 24)));
        if (d < 60) return L.T("admin.daysAgo", ("count", (int)Math.Round(d)));
        return AdminPlans.Day(ms.Value);
    }

    // Storage is bytes. KB below a megabyte, MB below a gigabyte, GB above.
    public static string Bytes(long? n)
    {
        // Null, zero and negative values all show as "0" with no unit.
        if (n is not > 0) return "0";
        long b = n.Value;
        // Units are decimal, 1 KB being 1000 bytes. For example, 1,500,000 bytes shows as 1.5 MB.
        if (b < 1_000_000) return L.T("format.size.kb", ("size", Math.Round(b / 1_000.0).ToString(System.Globalization.CultureInfo.InvariantCulture)));
        if (b < 1_000_000_000) return L.T("format.size.mb", ("size", (b / 1_000_000.0).ToString("0.0", L.Culture)));
        return L.T("admin.sizeGb", ("size", (b / 1_000_000_000.0).ToString("0.00", L.Culture)));
    }

    // Revenue is per workspace and per currency — no conversion, so the total is a sum
    // per currency, never one number. Empty when no live workspace has recurring revenue.
    public static (string Text, int Workspaces)? Mrr(IEnumerable<AdminWorkspace> ws)
    {
        var byCurrency = new SortedDictionary<string, long>();
        int n = 0;
        foreach (var w in ws.Where(Live))
        {
            var m = w.Billing?.Mrr;
            if (m == null) continue;
            // Currency codes are lower-cased so that "EUR" and "eur" add into one total. The
            // sorted keys keep the order of the joined text the same on every call.
            byCurrency[m.Currency.ToLowerInvariant()] =
                byCurrency.GetValueOrDefault(m.Currency.ToLowerInvariant()) + m.Amount;
            n++;
        }
        // This returns null, not zero, so a caller can tell "no revenue" apart from a real total
        // of nothing.
        if (n == 0) return null;
        return (string.Join(" + ", byCurrency.Select(kv => Money(kv.Value, kv.Key))), n);
    }

    static string Money(long minor, string currency)
    {
        // The culture's format is cloned so that setting the symbol does not change the shared
        // culture.
        var format = (System.Globalization.NumberFormatInfo)L.Culture.NumberFormat.Clone();
        // Any currency not named here falls back to its upper-cased code, such as "CHF", used as
        // the symbol.
        format.CurrencySymbol = currency switch { "gbp" => "£", "eur" => "€", "usd" => "$", "pln" => "zł", _ => currency.ToUpperInvariant() };
        // Amounts arrive in minor units and are divided by 100, so 12345 shows as 123.45. A
        // currency with a different minor unit would be shown wrongly scaled.
        return ((decimal)minor / 100m).ToString("C2", format);
    }

    // The two filters. Health has its own ladder — suspended is a flag, not a status.
    public static bool Matches(AdminWorkspace w, string plan, string status) =>
        (plan == "all" || plan == "custom" ? plan == "custom" ? w.Billing?.HasCustom == true : true : w.Billing?.Plan == plan)
        && (status switch { "active" => Active(w), "suspended" => w.SuspendedAt != null && w.DeletedAt == null, _ => true });

    // The plan pill on a row: the custom name wins because it is the editable label, and
    // a custom plan is the one worth noticing. Amber on a trial, with its end date when known.
    public static (string Text, IBrush Ink, IBrush Bg)? Pill(AdminWorkspace w)
    {
        var b = w.Billing;
        if (b == null) return null;
        if (!string.IsNullOrEmpty(b.CustomName)) return (b.CustomName, AdminUi.Hex(0x7E22CE, 0xD8B4FE), AdminUi.Hex(0xF3E8FF, 0x2E1A47));
        return b.Plan switch
        {
            "trial" => (b.TrialEndsAt is long t ? L.T("admin.health.trialPill", ("date", L.Date(AdminPlans.Local(t), "d MMM"))) : L.T("billing.plan.trial"), AdminUi.AmberText, AdminUi.AmberBg),
            "pro" => (L.T("billing.plan.pro"), Pal.AccentText, Pal.AccentSoft),
            "comp" => (L.T("billing.plan.comp"), AdminUi.GreenText, AdminUi.GreenBg),
            _ => (L.T("billing.plan.free"), Pal.Gray700, Pal.Gray100),
        };
    }

    // The one word for where a workspace stands: deleted, then closed, then suspended.
    public static string Status(AdminWorkspace w) =>
        w.DeletedAt != null ? L.T("admin.deleted")
        : w.ClosedAt != null ? L.T("admin.closed")
        : w.SuspendedAt != null ? L.T("admin.suspended")
        : L.T("admin.health.active");

    // That word, with a coloured dot in front of it for a live workspace.
    public static Control StatusLine(AdminWorkspace w)
    {
        var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
        // The dot is red when a live workspace is suspended. It is left out for closed and deleted
        // ones, which also get grey text.
        if (Live(w)) row.Children.Add(new Border { Width = 7, Height = 7, CornerRadius = new CornerRadius(4), Background = w.SuspendedAt != null ? Pal.Red : Pal.Emerald, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        row.Children.Add(AdminUi.Text(Status(w), 13, FontWeight.Medium, Live(w) ? Pal.Gray900 : Pal.Gray500));
        return row;
    }

    // What needs somebody. A dead account is not in this — it is where it belongs.
    public static List<(string Why, AdminWorkspace W)> Attention(IEnumerable<AdminWorkspace> ws)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var list = new List<(string Why, AdminWorkspace W)>();
        foreach (var w in ws.Where(Live))
        {
            if (w.SuspendedAt is not null) list.Add(("suspended", w));
            var sub = w.Billing?.Subscription?.Status;
            if (sub is "past_due" or "unpaid" or "incomplete") list.Add(("payment", w));
            // A trial that has already ended gives a negative difference, so it is listed along
            // with one that ends within three days.
            if (w.Billing is { Plan: "trial", TrialEndsAt: long t } && t - now < 3 * 86_400_000L) list.Add(("trial", w));
            if (w.NotJoined is > 0) list.Add(("notJoined", w));
        }
        var order = new Dictionary<string, int> { ["payment"] = 0, ["suspended"] = 1, ["trial"] = 2, ["notJoined"] = 3 };
        // Reasons come out payment first, then suspended, trial and notJoined, and only the first
        // six are kept. The sort is stable, so the input order holds within each reason. A
        // workspace can show up once for each reason it meets.
        return list.OrderBy(x => order[x.Why]).Take(6).ToList();
    }

    // One row per workspace, plain columns. The dates are ISO-8601: in a spreadsheet that
    // is the one format that means the same thing everywhere.
    public static string Csv(IEnumerable<AdminWorkspace> ws)
    {
        // A cell is quoted only when it holds a comma, a quote or a line break, and any quote
        // inside is doubled, so "a,b" becomes "\"a,b\"".
        static string Q(string t) => t.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0 ? "\"" + t.Replace("\"", "\"\"") + "\"" : t;
        // This column's heading is taken from the count phrase by rendering it with zero and
        // stripping that digit. Every "0" in the phrase goes, not only the count.
        var header = new[] { L.T("admin.col.workspace"), "slug", L.T("admin.col.owner"), "email", L.T("admin.col.members"), L.T("admin.notJoined", ("count", 0)).Replace("0", "").Trim(), L.T("admin.col.plan"), L.T("admin.health.filterStatus"), L.T("admin.col.lastMessage"), L.T("admin.stat.messages"), L.T("admin.col.files"), "bytes" };
        var sb = new System.Text.StringBuilder();
        sb.Append(string.Join(",", header.Select(Q))).Append('\n');
        foreach (var w in ws)
        {
            var cells = new[]
            {
                w.Name,
                w.Slug ?? "",
                w.Owner?.Name ?? "",
                w.Owner?.Email ?? w.CreatedBy ?? "",
                (w.Members ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture),
                (w.NotJoined ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture),
                w.Billing?.CustomName ?? (w.Billing is { } b ? L.T("billing.plan." + b.Plan) : ""),
                Status(w),
                w.LastMessageAt is long t ? DateTimeOffset.FromUnixTimeMilliseconds(t).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture) : "",
                (w.Messages ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture),
                (w.Files ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture),
                (w.FileBytes ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture),
            };
            sb.Append(string.Join(",", cells.Select(Q))).Append('\n');
        }
        return sb.ToString();
    }
}
