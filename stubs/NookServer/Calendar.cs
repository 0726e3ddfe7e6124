// A stand-in for the Nook server: calendars and events (/api/w/{ws}/calendars, /events) kept in memory —
// team calendars, colleagues' calendars, ICS links read from this machine, the next meeting, and the
// websocket's calendar_events / calendars_changed. Google, Outlook and Zoho calendars are outside
// services this stand-in can't reach: their sign-in opens a local page that says so, their options are empty.
using System.Globalization;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace NookServer;

/// <summary>
/// Keeps calendars and events in memory, one CalendarStore per State held in a weak table, and
/// serves them over workspace routes that take state.Gate around reads and changes of the store and
/// then send calendars_changed or calendar_events over the sockets. Listed decides which calendars
/// a member sees: team ones, colleagues they added and their own links. The by-id routes look
/// calendars up in that list, so a calendar outside it gives 404. A colleague's calendar holds no
/// events of its own; EventsOf gathers that person's link events and the team events they created.
/// Link calendars are fetched only from loopback http or https and parsed by Ics into events, which
/// Store gives new ids as they replace the calendar's earlier events.
/// </summary>
public class CalendarRecord
{
    public int Id { get; set; }
    public string WorkspaceId { get; set; } = "";
    /// <summary>"workspace" (a team calendar), "person" (a member's schedule) or "ics" (a subscribed link).</summary>
    public string Kind { get; set; } = "workspace";
    public string Name { get; set; } = "";
    public string Color { get; set; } = "#5b4bdb";
    /// <summary>The creator (workspace), the member (person) or the subscriber (ics).</summary>
    public int OwnerId { get; set; }
    public string? Url { get; set; }
    public string? SyncError { get; set; }
}

public class EventRecord
{
    public int Id { get; set; }
    public int CalendarId { get; set; }
    public string Title { get; set; } = "";
    public long Start { get; set; }
    public long End { get; set; }
    public bool AllDay { get; set; }
    public string? Location { get; set; }
    public string? Description { get; set; }
    public string? Status { get; set; }
    public int? CreatedBy { get; set; }
    public JsonObject? Organizer { get; set; }
    public List<JsonObject>? Attendees { get; set; }

    static readonly Regex Join = new(@"https://[^\s""<>]*(zoom\.us/j/|meet\.google\.com/|teams\.microsoft\.com/|teams\.live\.com/)[^\s""<>]*", RegexOptions.IgnoreCase);

    /// <summary>A meeting link in the location or description, and which service it is.</summary>
    public (string? Url, string? Service) JoinLink()
    {
        var m = Join.Match(Location ?? "") is { Success: true } hit ? hit : Join.Match(Description ?? "");
        if (!m.Success) return (null, null);
        var host = m.Groups[1].Value.ToLowerInvariant();
        return (m.Value, host.StartsWith("zoom") ? "Zoom" : host.StartsWith("meet") ? "Google Meet" : "Microsoft Teams");
    }

    /// <summary>The client's CalEvent, shown on the given calendar.</summary>
    public object View(int calendarId, bool readOnly)
    {
        var (url, service) = JoinLink();
        return new
        {
            Id, CalendarId = calendarId, Title, Start, End, AllDay, Location, Description, Status,
            JoinUrl = url, JoinService = service, Organizer, Attendees, ReadOnly = readOnly ? true : (bool?)null,
        };
    }
}

public class CalendarStore(State state)
{
    public int NextId() => state.NextId();
    public List<CalendarRecord> Calendars { get; } = [];
    public List<EventRecord> Events { get; } = [];
    /// <summary>(user, calendar) → shown; missing = shown.</summary>
    public Dictionary<(int User, int Calendar), bool> Visible { get; } = [];
    /// <summary>(user, colleague) pairs: whose schedules each user has added.</summary>
    public HashSet<(int User, int Person)> Added { get; } = [];
}

public static class CalendarArea
{
    static readonly ConditionalWeakTable<State, CalendarStore> stores = new();
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(15) };
    static readonly string[] Palette = ["#5b4bdb", "#2563eb", "#0891b2", "#16a34a", "#65a30d", "#d97706", "#dc2626", "#db2777", "#7c3aed", "#475569"];

    public static CalendarStore Of(State state) => stores.GetValue(state, st => new(st));

    static bool Manager(Member m) => m.Role is "owner" or "admin" or "manager";

    /// <summary>A member's schedule as a calendar; made the first time someone asks for it.</summary>
    static CalendarRecord Person(CalendarStore s, Workspace w, Member p)
    {
        var c = s.Calendars.FirstOrDefault(c => c.WorkspaceId == w.Id && c.Kind == "person" && c.OwnerId == p.Id);
        if (c != null) return c;
        c = new CalendarRecord { Id = s.NextId(), WorkspaceId = w.Id, Kind = "person", OwnerId = p.Id, Color = Palette[p.Id % Palette.Length] };
        s.Calendars.Add(c);
        return c;
    }

    /// <summary>The calendars in the user's list: team ones, colleagues they added, their subscriptions.</summary>
    static List<CalendarRecord> Listed(CalendarStore s, Workspace w, Member me)
        => s.Calendars.Where(c => c.WorkspaceId == w.Id && (c.Kind == "workspace"
            || c.Kind == "person" && s.Added.Contains((me.Id, c.OwnerId))
            || c.Kind != "person" && c.OwnerId == me.Id)).OrderBy(c => c.Kind == "workspace" ? 0 : c.Kind == "person" ? 2 : 1).ThenBy(c => c.Id).ToList();

    static bool CanEdit(CalendarRecord c, Member me) => c.Kind == "workspace" && me.Role != "guest";

    static bool CanManage(CalendarRecord c, Member me)
        => c.Kind == "workspace" ? c.OwnerId == me.Id || Manager(me) : true;

    static object View(CalendarStore s, Workspace w, CalendarRecord c, Member me) => new
    {
        c.Id, c.Kind, Name = c.Kind == "person" ? w.User(c.OwnerId)?.Name ?? "" : c.Name, c.Color,
        CanEdit = CanEdit(c, me), Visible = s.Visible.GetValueOrDefault((me.Id, c.Id), true), CanManage = CanManage(c, me),
        Mine = c.Kind == "workspace" ? (bool?)null : c.Kind != "person",
        PersonId = c.Kind == "person" ? c.OwnerId : (int?)null,
        Sharing = c.Kind == "person" ? "full" : null,
        c.SyncError,
        ReadOnlyReason = c.Kind == "person" ? "colleague" : c.Kind == "ics" ? "subscription" : null,
    };

    /// <summary>The events a calendar shows: its own, or for a member's schedule what that member organised or subscribed to.</summary>
    static IEnumerable<EventRecord> EventsOf(CalendarStore s, CalendarRecord c)
    {
        if (c.Kind != "person") return s.Events.Where(e => e.CalendarId == c.Id);
        var own = s.Calendars.Where(x => x.WorkspaceId == c.WorkspaceId && x.Kind == "ics" && x.OwnerId == c.OwnerId).Select(x => x.Id).ToHashSet();
        var team = s.Calendars.Where(x => x.WorkspaceId == c.WorkspaceId && x.Kind == "workspace").Select(x => x.Id).ToHashSet();
        return s.Events.Where(e => own.Contains(e.CalendarId) || team.Contains(e.CalendarId) && e.CreatedBy == c.OwnerId);
    }

    static Task Changed(State state, Workspace w, string type, int? only = null)
        => only is { } user ? state.Sockets.ToUser(w.Id, user, new { Type = type }) : state.Sockets.ToWorkspace(w.Id, new { Type = type });

    public static void Map(WebApplication app, State state)
    {
        var s = Of(state);

        app.MapGet("/api/w/{ws}/calendars", (HttpContext ctx, string ws) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            lock (state.Gate) return Results.Json(new { Calendars = Listed(s, w, me).Select(c => View(s, w, c, me)).ToList() }, State.Json);
        });

        // A team calendar {name, color}, or a link {kind:"ics", name, url}; connected kinds can't be had here.
        app.MapPost("/api/w/{ws}/calendars", async (HttpContext ctx, string ws, JsonObject body) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            var kind = (string?)body["kind"] ?? "workspace";
            var name = ((string?)body["name"] ?? "").Trim();
            CalendarRecord c;
            if (kind == "ics")
            {
                var url = ((string?)body["url"] ?? "").Trim();
                if (url.Length == 0) return State.Error(400, "Paste the calendar's link.");
                var (events, title, problem) = await Fetch(url, me);
                if (problem != null) return State.Error(400, problem);
                lock (state.Gate)
                {
                    c = new CalendarRecord
                    {
                        Id = s.NextId(), WorkspaceId = w.Id, Kind = "ics", OwnerId = me.Id, Url = url,
                        Name = name.Length > 0 ? name : title ?? new Uri(Normal(url)).Host, Color = Palette[2],
                    };
                    s.Calendars.Add(c);
                    Store(s, w, c, events!);
                }
                await Changed(state, w, "calendars_changed", me.Id);
            }
            else if (kind == "workspace")
            {
                if (name.Length == 0) return State.Error(400, "A calendar needs a name.");
                if (me.Role == "guest") return State.Error(403, "Guests can't add team calendars.");
                lock (state.Gate)
                {
                    c = new CalendarRecord { Id = s.NextId(), WorkspaceId = w.Id, Kind = "workspace", Name = name, OwnerId = me.Id, Color = (string?)body["color"] ?? Palette[0] };
                    s.Calendars.Add(c);
                }
                await Changed(state, w, "calendars_changed");
            }
            else return State.Error(400, $"{Brand(kind)} calendars are an outside service this server can't reach.");
            lock (state.Gate) return Results.Json(new { Calendar = View(s, w, c, me) }, State.Json);
        });

        app.MapPatch("/api/w/{ws}/calendars/{id:int}", async (HttpContext ctx, string ws, int id, JsonObject body) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            var name = ((string?)body["name"] ?? "").Trim();
            if (name.Length == 0) return State.Error(400, "A calendar needs a name.");
            CalendarRecord? c;
            lock (state.Gate)
            {
                c = Listed(s, w, me).FirstOrDefault(c => c.Id == id);
                if (c == null) return State.Error(404, "Calendar not found.");
                if (c.Kind == "person" || !CanManage(c, me)) return State.Error(403, "You can't rename this calendar.");
                c.Name = name;
            }
            await Changed(state, w, "calendars_changed", c.Kind == "workspace" ? null : me.Id);
            return Results.Json(new { Ok = true }, State.Json);
        });

        // A team calendar is deleted with its events; anything else only leaves this user's list.
        app.MapDelete("/api/w/{ws}/calendars/{id:int}", async (HttpContext ctx, string ws, int id) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            CalendarRecord? c;
            lock (state.Gate)
            {
                c = Listed(s, w, me).FirstOrDefault(c => c.Id == id);
                if (c == null) return State.Error(404, "Calendar not found.");
                if (!CanManage(c, me)) return State.Error(403, "Only the calendar's creator or an admin can delete it.");
                if (c.Kind == "person") s.Added.Remove((me.Id, c.OwnerId));
                else
                {
                    s.Calendars.Remove(c);
                    s.Events.RemoveAll(e => e.CalendarId == c.Id);
                }
            }
            await Changed(state, w, "calendars_changed", c.Kind == "workspace" ? null : me.Id);
            return Results.Json(true, State.Json);
        });

        app.MapPost("/api/w/{ws}/calendars/{id:int}/prefs", (HttpContext ctx, string ws, int id, JsonObject body) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            lock (state.Gate)
            {
                if (Listed(s, w, me).All(c => c.Id != id)) return State.Error(404, "Calendar not found.");
                s.Visible[(me.Id, id)] = (bool?)body["visible"] ?? true;
                return Results.Json(new { Ok = true }, State.Json);
            }
        });

        // Reads a subscribed link again; a failure is kept as the calendar's syncError.
        app.MapPost("/api/w/{ws}/calendars/{id:int}/sync", async (HttpContext ctx, string ws, int id) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            CalendarRecord? c;
            lock (state.Gate) c = Listed(s, w, me).FirstOrDefault(c => c.Id == id);
            if (c == null) return State.Error(404, "Calendar not found.");
            if (c.Kind != "ics") return Results.Json(new { Ok = true }, State.Json);
            var (events, _, problem) = await Fetch(c.Url!, me);
            lock (state.Gate)
            {
                c.SyncError = problem;
                if (events != null) Store(s, w, c, events);
            }
            await Changed(state, w, "calendar_events");
            return problem != null ? State.Error(502, problem) : Results.Json(new { Ok = true }, State.Json);
        });

        app.MapGet("/api/w/{ws}/calendars/people", (HttpContext ctx, string ws) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            lock (state.Gate)
                return Results.Json(new
                {
                    People = w.Members.Where(m => m.Id != me.Id && m.Deactivated != true).OrderBy(m => m.Name).Select(m => new
                    {
                        UserId = m.Id, m.Name, m.Title, HasCalendar = true, Sharing = "full", Added = s.Added.Contains((me.Id, m.Id)),
                    }).ToList(),
                }, State.Json);
        });

        app.MapPost("/api/w/{ws}/calendars/people", async (HttpContext ctx, string ws, JsonObject body) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            object list;
            lock (state.Gate)
            {
                if (w.User((int?)body["userId"] ?? 0) is not { Deactivated: not true } p || p.Id == me.Id) return State.Error(400, "Pick a colleague.");
                Person(s, w, p);
                s.Added.Add((me.Id, p.Id));
                list = Listed(s, w, me).Select(c => View(s, w, c, me)).ToList();
            }
            await Changed(state, w, "calendars_changed", me.Id);
            return Results.Json(new { Calendars = list }, State.Json);
        });

        app.MapDelete("/api/w/{ws}/calendars/people/{userId:int}", async (HttpContext ctx, string ws, int userId) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            lock (state.Gate) s.Added.Remove((me.Id, userId));
            await Changed(state, w, "calendars_changed", me.Id);
            return Results.Json(true, State.Json);
        });

        app.MapPost("/api/w/{ws}/calendars/{kind}/start", (HttpContext ctx, string ws, string kind) =>
        {
            if (state.Caller(ctx, ws, out var error) is null) return error;
            var r = ctx.Request;
            return Results.Json(new { Url = $"{r.Scheme}://{r.Host}/api/calendars/{Uri.EscapeDataString(kind)}/unavailable" }, State.Json);
        });

        app.MapGet("/api/calendars/{kind}/unavailable", (string kind) => Results.Content(
            $"<!doctype html><meta charset=utf-8><title>Nook</title><body style=\"font-family:sans-serif;margin:3em\"><h2>{WebUtility.HtmlEncode(Brand(kind))} calendars aren't available here</h2>" +
            "<p>This Nook server is a local stand-in and can't reach outside calendar services. Team calendars, colleagues' calendars and calendar links on this machine still work.</p></body>",
            "text/html"));

        app.MapGet("/api/w/{ws}/calendars/{kind}/options", (HttpContext ctx, string ws, string kind) =>
        {
            if (state.Caller(ctx, ws, out var error) is null) return error;
            // meet: the calls area's Google Meet stand-in (POST /google/meet) makes links.
            return Results.Json(new { Ready = true, Accounts = Array.Empty<object>(), Meet = kind == "google", PasswordOnly = Array.Empty<object>() }, State.Json);
        });

        app.MapGet("/api/w/{ws}/events", (HttpContext ctx, string ws, long from, long to) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            lock (state.Gate)
                return Results.Json(new
                {
                    Events = Listed(s, w, me).SelectMany(c => EventsOf(s, c).Where(e => e.Start < to && e.End > from)
                        .Select(e => e.View(c.Id, !CanEdit(c, me)))).ToList(),
                }, State.Json);
        });

        app.MapPost("/api/w/{ws}/events", (HttpContext ctx, string ws, JsonObject body) => SaveEvent(state, s, ctx, ws, null, body));
        app.MapPatch("/api/w/{ws}/events/{id:int}", (HttpContext ctx, string ws, int id, JsonObject body) => SaveEvent(state, s, ctx, ws, id, body));

        app.MapDelete("/api/w/{ws}/events/{id:int}", async (HttpContext ctx, string ws, int id) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            lock (state.Gate)
            {
                var e = s.Events.FirstOrDefault(e => e.Id == id);
                var c = e == null ? null : Listed(s, w, me).FirstOrDefault(c => c.Id == e.CalendarId);
                if (e == null || c == null) return State.Error(404, "Event not found.");
                if (!CanEdit(c, me)) return State.Error(403, "This calendar is read-only.");
                s.Events.Remove(e);
            }
            await Changed(state, w, "calendar_events");
            return Results.Json(true, State.Json);
        });

        // The soonest meeting with a join link on the user's own and team calendars that hasn't ended.
        app.MapGet("/api/w/{ws}/events/next", (HttpContext ctx, string ws) =>
        {
            if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
            lock (state.Gate)
            {
                var now = State.Now;
                var next = Listed(s, w, me).Where(c => c.Kind != "person" && s.Visible.GetValueOrDefault((me.Id, c.Id), true))
                    .SelectMany(c => EventsOf(s, c).Select(e => (c, e)))
                    .Where(x => x.e.Status != "cancelled" && x.e.End > now && x.e.JoinLink().Url != null)
                    .OrderBy(x => x.e.Start).Select(x => (object?)new
                    {
                        x.e.Id, x.e.Title, x.e.Start, x.e.End, x.e.Location, JoinUrl = x.e.JoinLink().Url, JoinService = x.e.JoinLink().Service,
                        CalendarName = x.c.Name, x.c.Color,
                    }).FirstOrDefault();
                return Results.Json(new { Event = next }, State.Json);
            }
        });
    }

    // {calendarId, title, start, end, allDay, location, description, addMeet?}
    // addMeet is not read: no Google calendar is listed here, so the client never sends it (TODO with the calls area if one ever is).
    static async Task<IResult> SaveEvent(State state, CalendarStore s, HttpContext ctx, string ws, int? id, JsonObject body)
    {
        if (state.Caller(ctx, ws, out var error) is not (Workspace w, Member me)) return error;
        var title = ((string?)body["title"] ?? "").Trim();
        if (title.Length == 0) return State.Error(400, "An event needs a title.");
        var start = (long?)body["start"] ?? 0;
        var end = (long?)body["end"] ?? 0;
        if (end <= start) return State.Error(400, "An event has to end after it starts.");
        lock (state.Gate)
        {
            var listed = Listed(s, w, me);
            var e = id is { } eid ? s.Events.FirstOrDefault(e => e.Id == eid && listed.Any(c => c.Id == e.CalendarId)) : new EventRecord { Id = s.NextId(), CreatedBy = me.Id };
            if (e == null) return State.Error(404, "Event not found.");
            if (id != null && !CanEdit(listed.First(c => c.Id == e.CalendarId), me)) return State.Error(403, "This calendar is read-only.");
            var c = listed.FirstOrDefault(c => c.Id == ((int?)body["calendarId"] ?? e.CalendarId));
            if (c == null || !CanEdit(c, me)) return State.Error(403, "You can't add events to that calendar.");
            e.CalendarId = c.Id;
            e.Title = title;
            e.Start = start;
            e.End = end;
            e.AllDay = (bool?)body["allDay"] ?? false;
            e.Location = (string?)body["location"];
            e.Description = (string?)body["description"];
            e.Organizer ??= new JsonObject { ["name"] = me.Name, ["email"] = me.Email };
            if (id == null) s.Events.Add(e);
        }
        await Changed(state, w, "calendar_events");
        return Results.Json(new { Ok = true }, State.Json);
    }

    static string Brand(string kind) => kind switch { "google" => "Google", "microsoft" => "Outlook", "zoho" => "Zoho", _ => kind };

    static string Normal(string url) => url.StartsWith("webcal://", StringComparison.OrdinalIgnoreCase) ? "http://" + url[9..] : url;

    /// <summary>Reads an ICS link when it is on this machine: its events and calendar name, or the problem to show.</summary>
    static async Task<(List<EventRecord>? Events, string? Name, string? Problem)> Fetch(string url, Member me)
    {
        if (!Uri.TryCreate(Normal(url), UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            return (null, null, "That isn't a calendar link.");
        if (!uri.IsLoopback)
            return (null, null, "This server can only read calendar links on this machine.");
        string text;
        try { text = await http.GetStringAsync(uri); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { return (null, null, "Couldn't read that link: " + e.Message); }
        if (!text.Contains("BEGIN:VCALENDAR")) return (null, null, "That link isn't a calendar.");
        var zone = me.TimeZone is { } z && TimeZoneInfo.TryFindSystemTimeZoneById(z, out var tz) ? tz : TimeZoneInfo.Local;
        return (Ics(text, zone, out var name), name, null);
    }

    static void Store(CalendarStore s, Workspace w, CalendarRecord c, List<EventRecord> events)
    {
        s.Events.RemoveAll(e => e.CalendarId == c.Id);
        foreach (var e in events) { e.Id = s.NextId(); e.CalendarId = c.Id; s.Events.Add(e); }
    }

    /// <summary>The VEVENTs of an iCalendar text (no recurrence); times without a zone are read in the given one.</summary>
    static List<EventRecord> Ics(string text, TimeZoneInfo zone, out string? name)
    {
        name = null;
        var list = new List<EventRecord>();
        EventRecord? e = null;
        foreach (var line in Regex.Replace(text, @"\r?\n[ \t]", "").Split('\n'))
        {
            var colon = line.IndexOf(':');
            if (colon < 0) continue;
            var head = line[..colon].Split(';');
            var key = head[0].ToUpperInvariant();
            var param = head.Skip(1).Select(p => p.Split('=', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0].ToUpperInvariant(), p => p[1].Trim('"'));
            var value = line[(colon + 1)..].TrimEnd('\r');
            if (key == "BEGIN" && value == "VEVENT") { e = new EventRecord(); continue; }
            if (key == "END" && value == "VEVENT") { if (e != null && e.End == 0) e.End = e.AllDay ? e.Start + 86_400_000 : e.Start; if (e != null) list.Add(e); e = null; continue; }
            if (e == null) { if (key == "X-WR-CALNAME") name = Unescape(value); continue; }
            switch (key)
            {
                case "SUMMARY": e.Title = Unescape(value); break;
                case "LOCATION": e.Location = Unescape(value); break;
                case "DESCRIPTION": e.Description = Unescape(value); break;
                case "STATUS": if (value.Equals("CANCELLED", StringComparison.OrdinalIgnoreCase)) e.Status = "cancelled"; break;
                case "DTSTART": e.Start = Time(value, param, zone, out var allDay); e.AllDay = allDay; break;
                case "DTEND": e.End = Time(value, param, zone, out _); break;
                case "ORGANIZER": e.Organizer = Who(value, param); break;
                case "ATTENDEE":
                    var a = Who(value, param);
                    a["status"] = param.GetValueOrDefault("PARTSTAT")?.ToUpperInvariant() switch { "ACCEPTED" => "yes", "DECLINED" => "no", "TENTATIVE" => "maybe", _ => "awaiting" };
                    (e.Attendees ??= []).Add(a);
                    break;
            }
        }
        return list;
    }

    static JsonObject Who(string value, Dictionary<string, string> param) => new()
    {
        ["name"] = param.GetValueOrDefault("CN") ?? "",
        ["email"] = Regex.Replace(value, "^mailto:", "", RegexOptions.IgnoreCase),
    };

    static string Unescape(string v) => Regex.Replace(v, @"\\([\\;,nN])", m => m.Groups[1].Value is "n" or "N" ? "\n" : m.Groups[1].Value);

    /// <summary>An ICS date (all day, local midnight) or date-time (UTC with Z, else in its TZID or the given zone) as epoch ms.</summary>
    static long Time(string v, Dictionary<string, string> param, TimeZoneInfo zone, out bool allDay)
    {
        allDay = v.Length == 8;
        var at = DateTime.ParseExact(v.TrimEnd('Z'), allDay ? "yyyyMMdd" : "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture);
        if (v.EndsWith('Z')) return new DateTimeOffset(at, TimeSpan.Zero).ToUnixTimeMilliseconds();
        if (param.TryGetValue("TZID", out var id) && TimeZoneInfo.TryFindSystemTimeZoneById(id, out var tz)) zone = tz;
        return new DateTimeOffset(at, zone.GetUtcOffset(at)).ToUnixTimeMilliseconds();
    }
}
