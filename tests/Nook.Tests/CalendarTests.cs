/*
 * Checks calendars against the stub server. It covers team-calendar events that are created,
 * edited and deleted, hidden calendars, a colleague's calendar, ICS feeds served by a temporary
 * local web app, the next-meeting card and the Google connection page. Colleague provides a second
 * signed-in member by setting a known password on a seed account directly in server state. Events
 * are sent as anonymous objects with times in Unix milliseconds from Ms, and read back through
 * Events over a date window filtered by calendar id.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Nook.Core;
using NookServer;
using Xunit;

namespace Nook.Tests;

/// <summary>The seed's second member, given a password so a test can sign in as them.</summary>
internal static class Colleague
{
    /// <summary>
    /// A seed account whose password is set directly so tests can sign in as it.
    /// </summary>
    public const string Email = "ben@nook.test";

    public static Task<Store> SignedIn(StubFixture stub)
    {
        var state = stub.Server.State();
        // The password is set under state.Gate each time before signing in. Repeated calls from
        // different tests therefore always leave the same known password.
        lock (state.Gate) State.SetPassword(state.AccountByEmail(Email)!, "ben-pass-1");
        return stub.SignedIn(Email, "ben-pass-1");
    }
}

[Collection("stub")]
public class CalendarTests(StubFixture stub)
{
    /// <summary>
    /// Converting a DateTime of Unspecified or Local kind to DateTimeOffset applies the local
    /// offset. Expected starts and the event times sent therefore use the same local instant.
    /// </summary>
    static long Ms(DateTime t) => new DateTimeOffset(t).ToUnixTimeMilliseconds();

    /// <summary>
    /// Each event lasts one hour from start, is not all-day, and has an empty description.
    /// </summary>
    static object Event(int calendarId, string title, DateTime start, string location = "")
        => new { calendarId, title, start = Ms(start), end = Ms(start.AddHours(1)), allDay = false, location, description = "" };

    static async Task<CalendarInfo> Team(Store store, string name)
    {
        await store.AddCalendar(new { name, color = "#16a34a" });
        // AddCalendar's reply is not used: the calendar is found again by name, so each test
        // passes its own name to keep Single from failing.
        return (await store.Calendars()).Single(c => c.Name == name);
    }

    [Fact]
    public async Task TeamCalendarEventIsCreatedEditedAndDeletedInTheWeek()
    {
        var store = await stub.SignedIn();
        var cal = await Team(store, "Launch");
        var monday = new DateTime(2031, 3, 3, 9, 0, 0);

        await store.SaveEvent(null, Event(cal.Id, "Kick-off", monday));
        // The window runs from the start day's midnight for seven days. Filtering by calendar id
        // keeps events from other tests out of the Single check.
        var ev = Assert.Single(await store.Events(monday.Date, monday.Date.AddDays(7)), e => e.CalendarId == cal.Id);
        // Passing an existing id updates that event instead of creating a new one, so the window
        // still holds exactly one.
        await store.SaveEvent(ev.Id, Event(cal.Id, "Kick-off, moved", monday.AddDays(1)));
        var moved = Assert.Single(await store.Events(monday.Date, monday.Date.AddDays(7)), e => e.CalendarId == cal.Id);
        await store.DeleteEvent(ev.Id);

        Assert.Equal("Kick-off, moved", moved.Title);
        Assert.Equal(Ms(monday.AddDays(1)), moved.Start);
        // The organiser recorded is the account that saved the event, the fixture's default email.
        Assert.Equal(StubFixture.Email, moved.Organizer!.Email);
        Assert.DoesNotContain(await store.Events(monday.Date, monday.Date.AddDays(7)), e => e.CalendarId == cal.Id);
    }

    [Fact]
    public async Task AHiddenCalendarStaysHidden()
    {
        var store = await stub.SignedIn();
        var cal = await Team(store, "Hide me");

        await store.SetCalendarVisible(cal.Id, false);

        Assert.False((await store.Calendars()).Single(c => c.Id == cal.Id).Visible);
    }

    [Fact]
    public async Task AColleaguesCalendarShowsWhatTheyOrganisedReadOnly()
    {
        var ada = await stub.SignedIn();
        var ben = await Colleague.SignedIn(stub);
        var cal = await Team(ada, "Ada's team");
        var at = new DateTime(2031, 5, 6, 14, 0, 0);
        await ada.SaveEvent(null, Event(cal.Id, "Ada's review", at));

        // Adding a person returns the caller's calendars, including one tied to that person
        // through PersonId. Events in it come back marked ReadOnly.
        var added = await ben.AddCalendarPerson(ada.Me!.Id);
        var hers = added.Single(c => c.PersonId == ada.Me.Id);
        var seen = (await ben.Events(at.Date, at.Date.AddDays(1))).Single(e => e.CalendarId == hers.Id);

        Assert.True((await ben.CalendarPeople()).Single(p => p.UserId == ada.Me.Id).Added);
        Assert.Equal("Ada's review", seen.Title);
        Assert.True(seen.ReadOnly);
        await ben.RemoveCalendarPerson(ada.Me.Id);
        Assert.DoesNotContain(await ben.Calendars(), c => c.Id == hers.Id);
    }

    [Fact]
    public async Task ALocalIcsLinkIsReadWithItsAttendees()
    {
        // The feed has a name line, a summary with an escaped comma, UTC times and one accepted
        // attendee. The test expects the comma unescaped, the ACCEPTED status mapped to "yes", and
        // the feed's name used because the added name is empty.
        const string ics = "BEGIN:VCALENDAR\r\nX-WR-CALNAME:Conference\r\nBEGIN:VEVENT\r\nSUMMARY:Keynote\\, day one\r\n" +
            "DTSTART:20320610T080000Z\r\nDTEND:20320610T090000Z\r\nORGANIZER;CN=Zoe:mailto:zoe@example.com\r\n" +
            "ATTENDEE;CN=\"Ada Park\";PARTSTAT=ACCEPTED:mailto:ada@nook.test\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
        await using var web = WebApplication.Create();
        // Port 0 lets the system pick a free port. The test relies on Urls reporting the bound
        // address once StartAsync has run.
        web.Urls.Add("http://127.0.0.1:0");
        web.MapGet("/cal.ics", () => Results.Text(ics, "text/calendar"));
        await web.StartAsync();
        var store = await stub.SignedIn();

        await store.AddCalendar(new { kind = "ics", name = "", url = web.Urls.First() + "/cal.ics" });
        // Last picks the most recently added match if several ICS calendars with this name exist.
        var cal = (await store.Calendars()).Last(c => c.Kind == "ics" && c.Name == "Conference");
        var ev = (await store.Events(new DateTime(2032, 6, 9), new DateTime(2032, 6, 12))).Single(e => e.CalendarId == cal.Id);

        Assert.Equal("Keynote, day one", ev.Title);
        Assert.Equal(new DateTimeOffset(2032, 6, 10, 8, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds(), ev.Start);
        Assert.Equal("yes", Assert.Single(ev.Attendees!).Status);
        Assert.True(ev.ReadOnly);
    }

    [Fact]
    public async Task TheComingUpCardShowsTheSoonestMeetingWithALink()
    {
        var store = await stub.SignedIn();
        var cal = await Team(store, "Meetings");
        // "No link" starts ten minutes before "Sync" but has no meeting link. The card must skip
        // it and pick "Sync", deriving "Zoom" as the service from its location URL.
        var soon = DateTime.Now.AddMinutes(20);
        await store.SaveEvent(null, Event(cal.Id, "No link", soon.AddMinutes(-10)));
        await store.SaveEvent(null, Event(cal.Id, "Sync", soon, "https://zoom.us/j/123456"));

        var next = await store.NextMeeting();

        Assert.Equal("Sync", next!.Title);
        Assert.Equal("Zoom", next.JoinService);
        Assert.Equal("Meetings", next.CalendarName);
    }

    [Fact]
    public async Task ConnectingGoogleOpensALocalPageSayingItIsNotAvailable()
    {
        var store = await stub.SignedIn();

        // The start URL points at the stub server itself, and the page it serves says the
        // connection isn't available; no Google accounts are listed afterwards.
        var url = await store.ConnectedCalendarStart("google");
        var page = await new HttpClient().GetStringAsync(url);

        Assert.StartsWith(stub.Url, url);
        Assert.Contains("aren't available", page);
        Assert.Empty((await store.ConnectedCalendarOptions("google")).Accounts);
    }
}
