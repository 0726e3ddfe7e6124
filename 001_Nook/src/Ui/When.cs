/*
 * Builds local times for relative reminder and scheduling presets, and turns deadlines into
 * "today", "tomorrow" or dated labels. Both preset arrays hold functions, so each time is worked
 * out when it is picked, not when the list is built.
 */
using Nook.Core;

namespace Nook.Ui;

/// <summary>Relative deadlines: "In an hour", "Tomorrow at 9am", "Next Monday 9am".</summary>
public static class When
{
    public static DateTime At(int days, int hour, int minute = 0)
    {
        // Counts from midnight today, so At(1, 9) is tomorrow at 09:00.
        var d = DateTime.Today.AddDays(days).AddHours(hour).AddMinutes(minute);
        return d;
    }

    public static DateTime NextMonday
    {
        get
        {
            var dow = (int)DateTime.Today.DayOfWeek; // Sunday = 0
            // Days until the coming Monday: Sunday (0) gives 1, Saturday (6) gives 2, and Monday
            // (1) gives 0, which becomes 7, meaning next week's Monday.
            var add = (8 - dow) % 7;
            return At(add == 0 ? 7 : add, 9);
        }
    }

    /// <summary>Reminder choices.</summary>
    public static (string Label, Func<DateTime> Make)[] Remind => new (string, Func<DateTime>)[]
    {
        (L.T("tasks.remind.in20m"), () => DateTime.Now.AddMinutes(20)),
        (L.T("tasks.remind.in1h"), () => DateTime.Now.AddHours(1)),
        (L.T("tasks.remind.in3h"), () => DateTime.Now.AddHours(3)),
        (L.T("tasks.remind.tomorrow9"), () => At(1, 9)),
        (L.T("tasks.remind.nextMonday9"), () => NextMonday),
    };

    public static (string Label, Func<DateTime> Make)[] Schedule => new (string, Func<DateTime>)[]
    {
        (L.T("composer.schedule.inHour"), () => DateTime.Now.AddHours(1)),
        (L.T("composer.schedule.tomorrow9"), () => At(1, 9)),
        (L.T("composer.schedule.monday9"), () => NextMonday),
    };

    /// <summary>
    /// Only the date part is compared, so past days and anything after tomorrow use the dated
    /// format.
    /// </summary>
    public static string Label(DateTime d)
    {
        var time = L.Time(d);
        if (d.Date == DateTime.Today) return L.T("tasks.when.today", ("time", time));
        if (d.Date == DateTime.Today.AddDays(1)) return L.T("tasks.when.tomorrow", ("time", time));
        return L.T("tasks.when.date", ("date", L.Date(d, "ddd d MMM")), ("time", time));
    }

    /// <summary>
    /// The value is read as Unix epoch milliseconds and shown in local time.
    /// </summary>
    public static string Label(long ms) => Label(DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime);
}
