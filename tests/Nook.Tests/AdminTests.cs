/*
 * Checks the workspace admin features against the shared stub server: groups, workspace settings,
 * invites, bots, and the platform actions on workspaces and accounts. Most tests start from Owner,
 * which gives them a fresh workspace, so suspending, deleting or re-planning it leaves the seed
 * workspace alone. The account tests use Account to get a separate non-member account with the
 * fixture's password. Assertions read the client store, the API replies, or the server's in-memory
 * state under its Gate lock. The tests share one fixture through the "stub" collection, so the one
 * global count is checked only as a before/after difference.
 */
using System.Text.Json;
using Nook.Core;
using Nook.Ui;
using NookServer;
using Xunit;

namespace Nook.Tests;

[Collection("stub")]
public class AdminTests(StubFixture stub)
{
    /// <summary>Ada in a new workspace of her own, so the admin changes stay out of the others' tests.</summary>
    async Task<Store> Owner(string name)
    {
        // SignedIn with no arguments signs in as the fixture's default account. The tests then
        // treat WorkspaceId as the workspace that CreateWorkspace just made, since they suspend,
        // delete and rename that id.
        var ada = await stub.SignedIn();
        await ada.CreateWorkspace(name);
        return ada;
    }

    /// <summary>An account of its own with a password, for the account actions.</summary>
    (int Id, string Email) Account()
    {
        // member: false keeps the account out of every workspace, so the invite test starts from
        // no membership. The id comes straight from server state because nothing has signed in as
        // this account yet.
        var email = stub.NewAccount(member: false);
        return (stub.Server.State().AccountByEmail(email)!.Id, email);
    }

    [Fact]
    public async Task AGroupWithAValidHandleIsMadeAndItsHandleCanBeTakenOnlyOnce()
    {
        var ada = await Owner("Groups Co");

        // CreateGroup returns an empty string on success and an error code otherwise. "no way!"
        // contains a space and punctuation, so the test expects a non-empty reply.
        Assert.NotEqual("", await ada.CreateGroup("no way!", "", []));
        // "@Design" is accepted and later reads back as "design", so the leading @ is dropped and
        // the case folded. That is why the plain "design" on the next call collides and returns
        // "taken".
        Assert.Equal("", await ada.CreateGroup("@Design", "The designers", [ada.Me!.Id]));
        Assert.Equal("taken", await ada.CreateGroup("design", "", []));

        // The workspace is new and has only the one accepted group, so Single holds.
        var g = Assert.Single(ada.Groups);
        Assert.Equal("design", g.Handle);
        Assert.Equal([ada.Me.Id], g.MemberIds);
    }

    [Fact]
    public async Task WorkingHoursAndTheNameAreSavedAndAnAddressTakenElsewhereIsRefused()
    {
        var ada = await Owner("Settings Co");
        // The hours come from a second sign-in's current workspace, or from WorkingHours.Standard
        // when it has none. The with expression copies that record with Enabled turned on.
        var hours = (await stub.SignedIn()).Workspace?.WorkingHours ?? WorkingHours.Standard;

        await ada.SaveWorkspaceHours(hours with { Enabled = true });
        var named = await ada.Api.Patch<WorkspaceEnvelope>("/workspace", new { name = "Settings Ltd", accent = "#059669", sidebarTheme = "dark" }, ada.WorkspaceId);
        // The test expects the slug "harbor" to be held by another workspace, so the check reply
        // must have Ok false.
        var check = await ada.Api.Get<AddressCheck>("/workspaces/address?slug=harbor&workspace=" + ada.WorkspaceId);

        Assert.True(ada.Workspace!.WorkingHours!.Enabled);
        Assert.Equal(("Settings Ltd", "dark"), (named.Workspace.Name, named.Workspace.SidebarTheme));
        Assert.False(check.Ok);
    }

    [Fact]
    public async Task SavingTheGeneralSettingsKeepsTheLarkImportOffered()
    {
        var ada = await Owner("Lark Co");

        // SetWorkspace replaces the store's copy with the PATCH reply. The assertion therefore
        // checks that the reply to a general-settings save still carries LarkApp as true.
        ada.SetWorkspace((await ada.Api.Patch<WorkspaceEnvelope>("/workspace", new { name = "Lark Co", sidebarTheme = "dark" }, ada.WorkspaceId)).Workspace);

        Assert.True(ada.Workspace!.LarkApp);
    }

    [Fact]
    public async Task AnInviteWithRoleAndChannelAddsThePersonWhoJoinsWithItsLink()
    {
        var ada = await Owner("Invite Co");
        var channel = ada.Channels.Values.Single().Id;
        var (_, email) = Account();

        // CreateInvite takes the role, the invitee's email and the channel ids to add them to. The
        // invitee signs in with the fixture password and joins through invite.Url, and the checks
        // read the joiner's own store.
        var invite = await ada.CreateInvite("guest", email, [channel]);
        var cleo = await stub.SignedIn(email, StubFixture.Password);
        await cleo.JoinWorkspace(invite.Url);

        Assert.Equal(ada.WorkspaceId, cleo.WorkspaceId);
        Assert.Equal("guest", cleo.Me!.Role);
        Assert.Contains(cleo.Me.Id, cleo.Channels[channel].MemberIds);
    }

    [Fact]
    public async Task ARevokedInviteIsGone()
    {
        var ada = await Owner("Revoke Co");
        var invite = await ada.CreateInvite("member", "", []);

        await ada.RevokeInvite(invite.Token);

        Assert.DoesNotContain(await ada.Invites(), i => i.Token == invite.Token);
    }

    [Fact]
    public async Task TheJoinLinkComesBackWithoutAnEmailSoTheInviteDialogFindsIt()
    {
        var ada = await Owner("Join Co");

        // A null email and channel list with the last flag set makes a permanent invite. The
        // listing must return it with Email null for the match below.
        await ada.CreateInvite("member", null!, null!, true);

        Assert.Contains(await ada.Invites(), i => i.Permanent && i.Email == null);
    }

    [Fact]
    public async Task ABotPostsWhatIsSentToItsAddressInItsChannelUntilItIsTurnedOff()
    {
        var ada = await Owner("Bots Co");
        var channel = ada.Channels.Values.Single().Id;
        // The create reply carries both the bot and a URL. The URL is posted to with a plain
        // HttpClient that has none of the store's sign-in.
        var made = await ada.Api.Post<BotCreated>("/bots", new { name = "Deploys", icon = "🤖", addTo = channel }, ada.WorkspaceId);
        using var http = new HttpClient();

        var sent = await http.PostAsync(made.Url, JsonContent(new { text = "Shipped" }));
        // After the PATCH disables the bot, the same URL must answer 403.
        await ada.Api.Patch<JsonElement>($"/bots/{made.Bot.Id}", new { disabled = true }, ada.WorkspaceId);
        var off = await http.PostAsync(made.Url, JsonContent(new { text = "Again" }));

        Assert.True(sent.IsSuccessStatusCode);
        Assert.Equal(403, (int)off.StatusCode);
        var state = stub.Server.State();
        // The server's message dictionary is read under state.Gate, the lock the tests use for any
        // direct read of server state.
        lock (state.Gate)
            Assert.Contains(state.Workspace(ada.WorkspaceId!)!.Messages.Values, m => m.BotId == made.Bot.Id && m.Body == "Shipped" && m.ChannelId == channel);
    }

    /// <summary>
    /// Builds a UTF-8 JSON body for the raw HttpClient posts to the bot URL.
    /// </summary>
    static StringContent JsonContent(object o) => new(JsonSerializer.Serialize(o), System.Text.Encoding.UTF8, "application/json");

    [Fact]
    public async Task ASuspendedWorkspaceNoLongerOpensUntilItIsReactivated()
    {
        var ada = await Owner("Suspend Co");
        var id = ada.WorkspaceId!;

        await ada.Api.WorkspaceAction(id, "suspend");
        // While suspended, opening the workspace fails with an ApiException whose Status is 403.
        // After reactivation the same OpenWorkspace call must succeed.
        var e = await Assert.ThrowsAsync<ApiException>(() => ada.OpenWorkspace(id));
        await ada.Api.WorkspaceAction(id, "reactivate");
        await ada.OpenWorkspace(id);

        Assert.Equal(403, e.Status);
        Assert.Contains((await ada.Api.Overview()).Audit, a => a.Action == "suspend" && a.WorkspaceId == id);
    }

    [Fact]
    public async Task APlanAndACustomPlanAreSetAndTheCustomPlanRemoved()
    {
        var ada = await Owner("Plans Co");
        var id = ada.WorkspaceId!;

        await ada.Api.SetPlan(id, "pro", null);
        // The custom plan sits alongside the base "pro" plan: the Billing read back reports both
        // Plan and CustomName. Passing null removes the custom plan, which clears HasCustom.
        await ada.Api.SetCustomPlan(id, new AdminCustomPlan { Name = "Pilot", MembersMode = LimitMode.Number, Members = 40 });
        var set = (await ada.Api.Overview()).Workspaces.Single(w => w.Id == id).Billing!;
        await ada.Api.SetCustomPlan(id, null);
        var removed = (await ada.Api.Overview()).Workspaces.Single(w => w.Id == id).Billing!;

        Assert.Equal(("pro", "Pilot"), (set.Plan, set.CustomName));
        Assert.False(removed.HasCustom);
        Assert.Contains((await ada.Api.Overview()).Audit, a => a.Action == "custom-plan" && a.WorkspaceId == id);
    }

    [Fact]
    public async Task AWorkspaceIsDeletedOnlyWithItsNameTyped()
    {
        var ada = await Owner("Delete Co");
        var id = ada.WorkspaceId!;

        // "Delete co" differs from the name only in case and is refused, so the typed name must
        // match exactly.
        await Assert.ThrowsAsync<ApiException>(() => ada.Api.DeleteWorkspace(id, "Delete co"));
        // With the exact name, the test expects DeleteWorkspace to return false and the workspace
        // to drop out of the overview.
        Assert.False(await ada.Api.DeleteWorkspace(id, "Delete Co"));

        Assert.DoesNotContain((await ada.Api.Overview()).Workspaces, w => w.Id == id);
    }

    [Fact]
    public async Task TheOverviewCountsTheAccountsMadeThisWeek()
    {
        var ada = await stub.SignedIn();
        var before = (await ada.Api.Overview()).Totals.NewAccountsThisWeek;

        // Account() creates one account, so the weekly count must rise by exactly one from the
        // value read before.
        Account();

        Assert.Equal(before + 1, (await ada.Api.Overview()).Totals.NewAccountsThisWeek);
    }

    [Fact]
    public async Task AResetPasswordIsShownOnceAndTheOldOneStopsWorking()
    {
        var ada = await stub.SignedIn();
        var (id, email) = Account();

        // The "password" action returns the new password in r.Password. After that, the fixture
        // password must fail and the returned one must sign in.
        var r = await ada.Api.AccountAction(id, "password");

        await Assert.ThrowsAsync<ApiException>(() => stub.SignedIn(email, StubFixture.Password));
        var cleo = await stub.SignedIn(email, r.Password!);
        Assert.Equal(email, cleo.Account!.Email);
    }

    [Fact]
    public async Task ADisabledAccountCannotSignInUntilEnabled()
    {
        var ada = await stub.SignedIn();
        var (id, email) = Account();

        await ada.Api.AccountAction(id, "disable");
        // A disabled account's sign-in fails with status 403. After "enable", the fixture password
        // works again.
        var e = await Assert.ThrowsAsync<ApiException>(() => stub.SignedIn(email, StubFixture.Password));
        await ada.Api.AccountAction(id, "enable");

        Assert.Equal(403, e.Status);
        Assert.NotNull(await stub.SignedIn(email, StubFixture.Password));
    }

    [Fact]
    public async Task ClosingTheWorkspaceNeedsItsNameAndThenItNoLongerOpens()
    {
        var ada = await Owner("Close Co");
        var id = ada.WorkspaceId!;

        // DeleteWith sends confirmName in the request body. "Close" is only a prefix of the name
        // and is refused, while the full name closes the workspace so it opens with 403.
        await Assert.ThrowsAsync<ApiException>(() => ada.Api.DeleteWith<JsonElement>($"/workspaces/{id}", new { confirmName = "Close" }));
        await ada.Api.DeleteWith<JsonElement>($"/workspaces/{id}", new { confirmName = "Close Co" });

        var e = await Assert.ThrowsAsync<ApiException>(() => ada.OpenWorkspace(id));
        Assert.Equal(403, e.Status);
    }
}
