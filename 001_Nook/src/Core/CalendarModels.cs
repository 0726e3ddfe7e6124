/*
 * Records carrying calendar data: people with calendar and sharing details, connected accounts
 * with their calendar options or an error, and meeting links with a code.
 */
using System.Collections.Generic;

namespace Nook.Core;

public record CalendarPerson(int UserId, string Name, string Title, bool HasCalendar, string Sharing, bool Added);
public record CalendarPeopleList(List<CalendarPerson> People);
public record ConnectedCalendarOption(string Id, string Name, string Color, bool? Primary, bool? CanEdit, bool Added);
public record ConnectedAccount(string Email, string Error, List<ConnectedCalendarOption> Calendars);
/// <summary>
/// Meet is the only parameter with a default, so callers may omit it and it stays null.
/// </summary>
public record ConnectedOptions(bool Ready, List<ConnectedAccount> Accounts, bool? Meet = null);
public record MeetLink(string Url, string Code);
