/*
 * Turns a weekly schedule of per-day time ranges into concrete UTC working intervals and reports
 * whether a moment is inside one. Intervals expands each day's ranges over a window around today
 * in a chosen time zone, then sorts and merges them. State uses those intervals to find the
 * current or next boundary, and Preview turns that result into localized text. ZoomJoin.Parse
 * checks a link's host and path, then extracts the meeting number and the pwd query value.
 */
using System.Net.Http;
using System.Net.Http.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Nook.Core
{
    public record WorkingHours(bool Enabled, Dictionary<string, List<WorkRange>> Days,
        bool PauseNotifications = true, bool ShowOffWork = true)
    {
        /// <summary>
        /// Indexed by (int)DayOfWeek, so Sunday comes first; Intervals depends on this order.
        /// </summary>
        public static readonly string[] DayKeys = { "sun", "mon", "tue", "wed", "thu", "fri", "sat" };
        public static readonly string[] Weekdays = { "mon", "tue", "wed", "thu", "fri" };

        /// <summary>
        /// Disabled by default, with 09:00–17:30 on weekdays and empty lists on weekend days; each
        /// access builds a new instance.
        /// </summary>
        public static WorkingHours Standard => new(false,
            DayKeys.ToDictionary(d => d, d => Weekdays.Contains(d)
                ? new List<WorkRange> { new("09:00", "17:30") }
                : new List<WorkRange>()));

        /// <summary>
        /// A null Days falls back to the standard ranges for that day, while a present Days that
        /// lacks the key yields an empty list.
        /// </summary>
        public List<WorkRange> Ranges(string day) =>
            Days?.GetValueOrDefault(day) ?? (Days is not null ? new() : Standard.Days[day]);

        public WorkingHours WithDay(string day, List<WorkRange> list)
        {
            // Copies every day's list and fills in any missing days, so the new record shares no
            // lists with this one.
            var d = DayKeys.ToDictionary(k => k, k => Ranges(k).ToList());
            d[day] = list;
            return this with { Days = d };
        }

        /// <summary>
        /// Compares serialized JSON because record equality would compare the Days dictionary by
        /// reference.
        /// </summary>
        public static bool Same(WorkingHours a, WorkingHours b) =>
            System.Text.Json.JsonSerializer.Serialize(a, Json.Options)
                == System.Text.Json.JsonSerializer.Serialize(b, Json.Options);

        /// <summary>
        /// Anything other than two integer parts around a colon gives 0: "9:05" becomes 545, and
        /// "bad" becomes 0.
        /// </summary>
        public static int Minutes(string s)
        {
            var p = s.Split(':');
            return p.Length == 2 && int.TryParse(p[0], out var h) && int.TryParse(p[1], out var m)
                ? h * 60 + m : 0;
        }

        /// <summary>
        /// Hours wrap at a day, so 1500 becomes "01:00".
        /// </summary>
        public static string Text(int minutes) => $"{minutes / 60 % 24:00}:{minutes % 60:00}";

        public static TimeZoneInfo Zone(string id)
        {
            if (!string.IsNullOrEmpty(id))
            {
                // An unknown or malformed id is swallowed, so the local zone is used instead.
                try { return TimeZoneInfo.FindSystemTimeZoneById(id); } catch { }
            }
            return TimeZoneInfo.Local;
        }

        // Wall-clock time in zone → UTC; stepping forward past a spring-forward gap.
        private static DateTimeOffset Wall(TimeZoneInfo tz, DateTime day, int minutes)
        {
            var t = DateTime.SpecifyKind(day.Date.AddMinutes(minutes), DateTimeKind.Unspecified);
            // Steps at most four times by 30 minutes: 02:15 in a zone that skips 02:00–03:00
            // becomes 02:45, then 03:15.
            for (var i = 0; i < 4 && tz.IsInvalidTime(t); i++) t = t.AddMinutes(30);
            return new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(t, tz), TimeSpan.Zero);
        }

        public List<(DateTimeOffset from, DateTimeOffset to)> Intervals(TimeZoneInfo tz, DateTimeOffset now)
        {
            var result = new List<(DateTimeOffset from, DateTimeOffset to)>();
            if (!Enabled) return result;
            var today = TimeZoneInfo.ConvertTime(now, tz).Date;
            // Starts at yesterday so an overnight range that began then still covers now, and
            // reaches eight days ahead so the same weekday next week is included.
            for (var offset = -1; offset <= 8; offset++)
            {
                var day = today.AddDays(offset);
                foreach (var range in Ranges(DayKeys[(int)day.DayOfWeek]))
                {
                    var s = Minutes(range.Start);
                    var e = Minutes(range.End);
                    if (s == e) continue;
                    var from = Wall(tz, day, s);
                    // An end before the start means the range crosses midnight: 22:00–06:00 ends
                    // at 06:00 on the following day.
                    var to = Wall(tz, day, e > s ? e : e + 1440);
                    if (to > from) result.Add((from, to));
                }
            }
            result.Sort((a, b) => a.from.CompareTo(b.from));
            var merged = new List<(DateTimeOffset from, DateTimeOffset to)>();
            foreach (var iv in result)
            {
                // Touching or overlapping spans are joined and keep the later end, so 09:00–12:00
                // and 12:00–17:00 become one interval.
                if (merged.Count > 0 && iv.from <= merged[^1].to)
                    merged[^1] = (merged[^1].from, iv.to > merged[^1].to ? iv.to : merged[^1].to);
                else merged.Add(iv);
            }
            return merged;
        }

        // Whether inside a working period and when the current one ends or the next one begins.
        public (bool Off, DateTimeOffset? At)? State(TimeZoneInfo tz, DateTimeOffset now)
        {
            // A null result means the feature is off, which differs from (true, null): enabled,
            // but with no work in the window.
            if (!Enabled) return null;
            var intervals = Intervals(tz, now);
            foreach (var iv in intervals)
                if (now >= iv.from && now < iv.to) return (false, iv.to);
            foreach (var iv in intervals)
                if (iv.from > now) return (true, iv.from);
            return (true, null);
        }

        public static string BackText(DateTimeOffset t)
        {
            // Uses the machine's local time, not the schedule's zone, and adds a weekday prefix
            // only when the time is not today.
            var local = t.LocalDateTime;
            return local.Date == DateTime.Today ? L.Time(local) : local.ToString("ddd", L.Culture) + " " + L.Time(local);
        }

        public string Preview(TimeZoneInfo tz)
        {
            if (State(tz, DateTimeOffset.UtcNow) is not { } st) return "";
            return !st.Off && st.At is { } end
                ? L.T("settings.workingHours.nowWorking", ("time", L.Time(end.LocalDateTime)))
                : st.At is { } at
                    ? L.T("settings.workingHours.nowOff", ("time", BackText(at)))
                    : L.T("status.offWork");
        }
    }

    public record OffWork(long? Until);

    public record ZoomJoin(string MeetingNumber, string Password, string Url, string Topic = "Zoom meeting")
    {
        /// <summary>
        /// Group 2 captures a 9 to 12 digit meeting number that follows one of the join path
        /// prefixes.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex MeetingPath = new(@"/(j|w|s|wc/join|wc)/(\d{9,12})");

        public static ZoomJoin Parse(string link, string topic = "Zoom meeting")
        {
            if (string.IsNullOrWhiteSpace(link)
                || !Uri.TryCreate(link.Trim(), UriKind.Absolute, out var uri)) return null;
            var host = uri.Host.ToLowerInvariant();
            // Only zoom.us and its subdomains are accepted.
            if (host != "zoom.us" && !host.EndsWith(".zoom.us")) return null;
            var m = MeetingPath.Match(uri.AbsolutePath);
            if (!m.Success) return null;
            var password = "";
            foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = pair.Split('=', 2);
                // Only the first pwd parameter is used; its value is URL-decoded, and a missing
                // "=" gives an empty password.
                if (kv[0] == "pwd") { password = System.Net.WebUtility.UrlDecode(kv.Length > 1 ? kv[1] : ""); break; }
            }
            return new ZoomJoin(m.Groups[2].Value, password, link,
                string.IsNullOrWhiteSpace(topic) || topic == "Zoom meeting" ? L.T("zoom.meeting") : topic);
        }
    }

    public record ZoomStatus(bool Available, bool Connected, string Name, string Email);

}
