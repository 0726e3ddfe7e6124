/*
 * Tests of workspace rules that drive the client Store against the shared stub server. Where a
 * browser would act, a plain HttpClient is used. Most tests use a fresh account from NewAccount,
 * so seed data changed by other tests in the collection doesn't sway them.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Nook.Core;
using Xunit;

namespace Nook.Tests;

/// <summary>Off-work notes, the import notice, closing a workspace, the public join page and the accounts' dates.</summary>
[Collection("stub")]
public class WorkspaceRuleTests(StubFixture stub)
{
    [Fact]
    public async Task SomeoneOutsideTheirWorkingHoursIsShownOffWorkUntilTheirNextStart()
    {
        var ben = await Colleague.SignedIn(stub);
        var pat = await stub.SignedIn(stub.NewAccount());
        // Waits until ben's connection is up and pat's profile has a time zone, so the
        // working-hours change that follows can reach ben.
        await StubFixture.Until(() => ben.Connected && pat.Me?.TimeZone != null);
        await pat.SetTimeZone("manual", "Asia/Tokyo");
        // Working hours are one hour starting three hours from now, in Tokyo time, every day, so
        // the present is outside them. For example, 09:00 UTC now gives 12:00 UTC, which is
        // written as 21:00 to 22:00.
        var start = DateTimeOffset.UtcNow.AddHours(3);
        var local = TimeZoneInfo.ConvertTime(start, TimeZoneInfo.FindSystemTimeZoneById("Asia/Tokyo"));
        var range = new List<WorkRange> { new(local.ToString("HH:mm"), local.AddHours(1).ToString("HH:mm")) };

        await pat.SaveMyWorkingHours(new WorkingHours(true, WorkingHours.DayKeys.ToDictionary(d => d, _ => range)));

        // ben learns of pat's off-work state only through what the server sends.
        await StubFixture.Until(() => ben.Users[pat.Me!.Id].OffWork != null);
        var general = ben.Channels.Values.Single(c => c.Name == "general");
        // A draft mentioning pat in #general yields exactly one off-work note.
        Assert.Single(ben.OffWorkNotes(general, "@" + pat.Me!.Name));
        await ben.Start();
        // The hours are written to the minute, so the next start is `start` cut to its minute. For
        // example, 12:00:45 becomes 12:00:00, which is why the window opens one minute early.
        Assert.InRange(ben.Users[pat.Me.Id].ActiveOffWork!.Until!.Value, start.AddMinutes(-1).ToUnixTimeMilliseconds(), start.ToUnixTimeMilliseconds());
    }

    [Fact]
    public async Task AFinishedLarkImportIsKeptInTheNotifications()
    {
        var email = stub.NewAccount();
        var pat = await stub.SignedIn(email);
        var url = await pat.LarkStart(groups: true, reactions: true, null, "daily");
        // Posting to the returned URL does what a browser would do there.
        using (var browser = new HttpClient()) (await browser.PostAsync(url, null)).EnsureSuccessStatusCode();
        await pat.LarkCarryOn(true, true);
        // Polls up to 100 times at 100 ms, about ten seconds. It does not fail by itself; the
        // assertion does.
        for (var i = 0; i < 100 && !(await pat.LarkStatus()).IsDone; i++) await Task.Delay(100);

        // A new client for the same account, so the notification must come from the server, not
        // from pat's memory.
        var again = await stub.SignedIn(email);
        await again.LoadNotifications();

        Assert.Contains(again.Notifications, n => n.Kind == "import" && n.Title == "Lark import finished");
    }

    [Fact]
    public async Task AClosedWorkspaceLeavesTheSessionAndTheOwnerMovesOn()
    {
        var pat = await stub.SignedIn(stub.NewAccount());
        await pat.CreateWorkspace("Closing Co");
        var id = pat.WorkspaceId!;

        // The workspace's name goes along as confirmName.
        await pat.Api.DeleteWith<JsonElement>($"/workspaces/{id}", new { confirmName = "Closing Co" });
        await pat.ReloadSession(null);

        Assert.DoesNotContain(pat.Workspaces, w => w.Id == id);
        // The account from NewAccount is a member of w1, so the session is expected to fall back
        // there.
        Assert.Equal(("w1", Phase.Ready), (pat.WorkspaceId, pat.Phase));
    }

    [Fact]
    public async Task ThePublicJoinPageSignsInAndJoinsUntilItIsTurnedOff()
    {
        var ada = await stub.SignedIn();
        await ada.CreateWorkspace("Join Co");
        var page = await ada.UpdatePublicJoin(new { enabled = true, description = "Boats and more", rules = "Be kind" });
        // member: false gives the account no workspace, so after the join the sign-in lands in
        // Join Co.
        var email = stub.NewAccount(member: false);
        // One HttpClient keeps its cookies between requests, so the sign-in carries into the join.
        using var browser = new HttpClient();

        var signIn = await browser.GetStringAsync(page.Url);
        var join = await (await browser.PostAsync(page.Url, new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = email, ["password"] = StubFixture.Password }))).Content.ReadAsStringAsync();
        (await browser.PostAsync(page.Url, null)).EnsureSuccessStatusCode();
        var pat = await stub.SignedIn(email);
        await ada.UpdatePublicJoin(new { enabled = false });

        Assert.Contains("Join Co", signIn);
        Assert.Contains("Boats and more", signIn);
        Assert.Contains("Be kind", signIn);
        Assert.Contains("type=password", signIn);
        Assert.Contains("<button>Join Join Co</button>", join);
        Assert.Equal((ada.WorkspaceId, "member"), (pat.WorkspaceId, pat.Me!.Role));
        Assert.Contains(pat.Channels.Values, c => c.Name == "general");
        // With the page turned off, the same URL answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await browser.GetAsync(page.Url)).StatusCode);
    }

    [Fact]
    public async Task ThePlatformAdminSeesWhenAnAccountWasMadeAndLastSignedIn()
    {
        var email = stub.NewAccount(member: false);
        await stub.SignedIn(email);
        var ada = await stub.SignedIn();

        // ada's Overview includes every account, and is the platform admin's view.
        var row = (await ada.Api.Overview()).Accounts.Single(a => a.Email == email);

        Assert.NotNull(row.CreatedAt);
        // A null LastSignIn would make the comparison false, so this also checks it was set.
        Assert.True(row.LastSignIn >= row.CreatedAt);
    }
}
