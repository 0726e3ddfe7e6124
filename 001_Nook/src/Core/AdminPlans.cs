/*
 * Plan choices and labels for the admin editor, plus conversions between Unix-millisecond
 * timestamps and local dates for trial end days.
 */
namespace Nook.Core;

public static class AdminPlans
{
    public static readonly string[] Choices = ["auto", "free", "trial", "pro", "comp"];

    /// <summary>
    /// "auto" has its own admin label, and every other plan uses the key "billing.plan." plus the
    /// plan name.
    /// </summary>
    public static string Label(string p) => p switch
    {
        "auto" => L.T("admin.plan.auto"),
        _ => L.T("billing.plan." + p),
    };

    public static DateTime Local(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;
    public static string Day(long ms) => L.Date(Local(ms), "d MMM yyyy");

    /** End of the picked day (local, 23:59:59), the moment a trial stops. */
    public static long EndOfDay(DateTime d) => new DateTimeOffset(d.Date.AddDays(1).AddSeconds(-1)).ToUnixTimeMilliseconds();
}
