/*
 * Drives the client Store against the shared in-process stub server to test sign-in, two-step
 * codes, password change, sessions, linked identities and passkeys, and browser and QR hand-off.
 * It also covers creating, joining, leaving and switching workspaces, onboarding, status, photo
 * and preferences. Most tests start from a fresh account made by the fixture, so they do not step
 * on each other's users. One test reaches into the server's State, under its Gate lock, to seed
 * records the client has no way to create. Two-step codes are computed with the server's own Totp
 * helper at the current time, so client and server agree on the code.
 */
using System.Net.Http;
using System.Text.Json;
using Nook.Core;
using Xunit;
using S = NookServer;

namespace Nook.Tests;

/// <summary>Sign-in, account security, workspaces, onboarding, status and profile.</summary>
[Collection("stub")]
public class AccountTests(StubFixture stub)
{
    const string Password = StubFixture.Password;

    /// <summary>
    /// Signs a new account in, starts two-step setup and enables it with a code computed from the
    /// setup secret. It returns the signed-in store, the email, the backup codes that enabling
    /// hands back, and the secret for making later codes.
    /// </summary>
    async Task<(Store Store, string Email, List<string> Backup, string Secret)> WithTwoStep()
    {
        var email = stub.NewAccount();
        var store = await stub.SignedIn(email, Password);
        var setup = await store.TwoStepSetup();
        var backup = await store.TwoStepEnable(S.AccountArea.Totp(setup.Secret, DateTimeOffset.UtcNow));
        return (store, email, backup, setup.Secret);
    }

    [Fact]
    public async Task TwoStepAccountSignsInWithItsCode()
    {
        var (store, email, backup, secret) = await WithTwoStep();
        Assert.Equal(10, backup.Count);
        Assert.True((await store.TwoStepStatus())!.Enabled);

        var next = stub.NewStore();
        // A second device with only the password gets a ticket instead of a ready session; the
        // two-step code then finishes the sign-in.
        var ticket = await next.SignIn(email, Password);
        Assert.NotNull(ticket);
        await next.VerifyTwoStep(ticket!, S.AccountArea.Totp(secret, DateTimeOffset.UtcNow));
        Assert.Equal(Phase.Ready, next.Phase);
    }

    [Fact]
    public async Task WrongTwoStepCodeIsRefusedAndABackupCodeWorksOnce()
    {
        var (_, email, backup, _) = await WithTwoStep();
        var store = stub.NewStore();
        var ticket = (await store.SignIn(email, Password))!;

        // A made-up code is refused with 401 and leaves the store short of Ready. The same ticket
        // is still usable afterwards with a backup code.
        var wrong = await Assert.ThrowsAsync<ApiException>(() => store.VerifyTwoStep(ticket, "000000"));
        Assert.Equal(401, wrong.Status);
        Assert.NotEqual(Phase.Ready, store.Phase);
        await store.VerifyTwoStep(ticket, backup[0]);
        Assert.Equal(Phase.Ready, store.Phase);

        // A fresh sign-in cannot reuse the backup code that was already spent.
        var again = stub.NewStore();
        var second = (await again.SignIn(email, Password))!;
        await Assert.ThrowsAsync<ApiException>(() => again.VerifyTwoStep(second, backup[0]));
    }

    [Fact]
    public async Task TwoStepTurnsOffAndMakesNewBackupCodes()
    {
        var (store, _, _, secret) = await WithTwoStep();
        // Making new backup codes needs a current code; one of the fresh backup codes is then
        // enough to turn two-step off.
        var fresh = await store.TwoStepNewBackupCodes(S.AccountArea.Totp(secret, DateTimeOffset.UtcNow));
        await store.TwoStepDisable(fresh[0]);
        Assert.False((await store.TwoStepStatus())!.Enabled);
    }

    [Fact]
    public async Task ChangedPasswordIsTheOneThatSignsIn()
    {
        var email = stub.NewAccount();
        var store = await stub.SignedIn(email, Password);
        // A wrong current password is refused before the real change is made.
        await Assert.ThrowsAsync<ApiException>(() => store.ChangePassword("not-it", "new-pass-99"));
        await store.ChangePassword(Password, "new-pass-99");

        // After the change, the old password fails on a new store and the new one reaches Ready.
        await Assert.ThrowsAsync<ApiException>(() => stub.NewStore().SignIn(email, Password));
        Assert.Equal(Phase.Ready, (await stub.SignedIn(email, "new-pass-99")).Phase);
    }

    [Fact]
    public async Task SigningOutOtherDevicesEndsTheirSession()
    {
        var email = stub.NewAccount();
        var here = await stub.SignedIn(email, Password);
        var there = await stub.SignedIn(email, Password);

        // The reply is text; with exactly one other session signed in, it is expected to mention
        // 1. Restarting the other store then finds its session gone and drops it to SignedOut.
        Assert.Contains("1", await here.SignOutOthers());
        await there.Start();
        Assert.Equal(Phase.SignedOut, there.Phase);
    }

    [Fact]
    public async Task IdentitiesAndPasskeysAreListedAndRemoved()
    {
        var email = stub.NewAccount();
        var store = await stub.SignedIn(email, Password);
        // The identity and passkey are added straight into the server's security record under the
        // state lock, since the test has no provider or authenticator to create them.
        var state = S.StubServer.State(stub.Server);
        lock (state.Gate)
        {
            var s = S.AccountArea.SecurityOf(state, state.AccountByEmail(email)!.Id);
            s.Identities.Add(new S.LinkedIdentity("google", email, S.State.Now));
            s.Passkeys.Add(new S.Passkey("key-1", "Laptop", S.State.Now, null));
        }

        Assert.Equal("google", (await store.Identities())!.Identities.Single().Provider);
        await store.Unlink("google");
        Assert.Empty((await store.Identities())!.Identities);
        Assert.Equal("Laptop", (await store.Passkeys()).Single().Name);
        await store.RemovePasskey("key-1");
        Assert.Empty(await store.Passkeys());
    }

    /// <summary>The browser's form on the hand-off page, as a person would fill it in.</summary>
    async Task<HttpResponseMessage> Approve(string poll, string email, string password, string? cancel = null)
    {
        using var http = new HttpClient { BaseAddress = new Uri(stub.Url) };
        // Posts the same fields as the hand-off page, with the poll id tying the form to the
        // waiting app. Adding cancel sends a refusal instead, for which email and password may be
        // empty.
        var fields = new Dictionary<string, string> { ["poll"] = poll, ["email"] = email, ["password"] = password };
        if (cancel != null) fields["cancel"] = cancel;
        return await http.PostAsync("/api/auth/app-handoff", new FormUrlEncodedContent(fields));
    }

    [Fact]
    public async Task BrowserHandOffSignsTheAppInOnceThePageIsFilled()
    {
        var email = stub.NewAccount();
        var store = stub.NewStore();
        var poll = Guid.NewGuid().ToString("N");
        // The app's wait is started before any form is posted and is awaited only afterwards,
        // because it finishes once a correct form arrives.
        var waiting = store.SignInWithBrowser(poll, CancellationToken.None);

        // A wrong password is refused and does not end the wait; the correct one does.
        Assert.False((await Approve(poll, email, "wrong")).IsSuccessStatusCode);
        Assert.True((await Approve(poll, email, Password)).IsSuccessStatusCode);
        Assert.True(await waiting);
        Assert.Equal(email, store.Account!.Email);
    }

    [Fact]
    public async Task QrCodeIsScannedThenCancelledOnThePhone()
    {
        var store = stub.NewStore();
        var poll = Guid.NewGuid().ToString("N");
        var link = $"{stub.Url}/api/auth/app-handoff?poll={poll}&qr=1";
        var qr = await store.QrSquares(link);
        // The grid is checked only for shape: Squares must hold Size entries.
        Assert.Equal(qr!.Value.Size, qr.Value.Squares.Count);

        var scanned = false;
        // The callback ORs each reported flag into the local, so once a scan is seen it stays
        // true.
        var waiting = store.WaitForQr(poll, CancellationToken.None, s => scanned |= s);
        using var phone = new HttpClient();
        // Fetching the link as a phone would marks the code scanned. Until waits for that before
        // the cancel is sent, so the wait sees a scan and then a cancel.
        await phone.GetStringAsync(link);
        await StubFixture.Until(() => scanned);
        await Approve(poll, "", "", cancel: "1");
        Assert.Equal(Store.QrResult.Cancelled, await waiting);
    }

    [Fact]
    public async Task CreatedWorkspaceOpensWithItsGeneralChannel()
    {
        var store = await stub.SignedIn(stub.NewAccount(), Password);
        await store.CreateWorkspace("Pine Cabin");

        Assert.Equal("Pine Cabin", store.Workspace!.Name);
        // NewAccount makes a member of the seeded workspace by default, so creating one more gives
        // two.
        Assert.Equal(2, store.Workspaces.Count);
        Assert.Contains(store.Channels.Values, c => c.Name == "general");
    }

    [Fact]
    public async Task InviteLinkJoinsAndTheWorkspaceCanBeLeft()
    {
        // member: false leaves the account outside every workspace, so it sits at NoWorkspace
        // until the invite link is joined.
        var store = await stub.SignedIn(stub.NewAccount(member: false), Password);
        Assert.Equal(Phase.NoWorkspace, store.Phase);
        var invite = await (await stub.SignedIn()).CreateInvite("member", "", []);

        await store.JoinWorkspace(invite.Url);
        Assert.Equal("w1", store.WorkspaceId);

        // Leaving goes through the raw API; Start then reloads and finds no workspace left.
        await store.Api.Post<JsonElement>("/workspaces/w1/leave", new { });
        await store.Start();
        Assert.Equal(Phase.NoWorkspace, store.Phase);
    }

    [Fact]
    public async Task LinkThatIsNotAnInviteIsRefused()
    {
        var store = await stub.SignedIn(stub.NewAccount(), Password);
        // A URL that is not an invite link fails with 400, while an invite-shaped link with an
        // unknown token fails with 404.
        Assert.Equal(400, (await Assert.ThrowsAsync<ApiException>(() => store.JoinWorkspace("https://example.com/hello"))).Status);
        Assert.Equal(404, (await Assert.ThrowsAsync<ApiException>(() => store.JoinWorkspace($"{stub.Url}/invite/harbor/nope"))).Status);
    }

    [Fact]
    public async Task SwitchingWorkspacesShowsTheOthersSummary()
    {
        var store = await stub.SignedIn(stub.NewAccount(), Password);
        await store.CreateWorkspace("Second");
        await store.LoadSummaries();
        // Summaries are keyed by workspace id; the seeded workspace w1 is named Harbor Studio.
        Assert.Equal("Harbor Studio", store.Summaries["w1"].Name);

        await store.SwitchWorkspace("w1");
        Assert.Equal("w1", store.WorkspaceId);
    }

    [Fact]
    public async Task WelcomeIsDueUntilFinished()
    {
        var store = await stub.SignedIn(stub.NewAccount(), Password);
        // Welcome is false while the welcome is still due and becomes true once it is finished.
        Assert.False(store.Onboarding!.Welcome);
        await store.FinishWelcome();
        Assert.True(store.Onboarding!.Welcome);
    }

    [Fact]
    public async Task StatusDoNotDisturbAndBusyReachTheOtherMember()
    {
        var me = await stub.SignedIn(stub.NewAccount(), Password);
        var other = await stub.SignedIn(stub.NewAccount(), Password);
        // One call sets the status text with an expiry, mute turns on do-not-disturb and busy sets
        // Busy. The caller's own view updates at once, while the other member learns of the change
        // over its socket, hence the wait.
        await me.SetStatus("🍔", "Lunch", DateTime.Now.AddHours(1), mute: true, busy: true);

        Assert.NotNull(me.Me!.DndUntil);
        Assert.NotNull(me.Me.Busy);
        await StubFixture.Until(() => other.Users[me.Me.Id].Status?.Text == "Lunch");
        await me.ClearStatus();
        Assert.Null(me.Me!.Status);
    }

    [Fact]
    public async Task SignedInMemberSeesThemselfOnline()
    {
        var store = await stub.SignedIn(stub.NewAccount(), Password);
        // The snapshot counts the caller as online even before its socket has opened.
        Assert.Contains(store.Me!.Id, store.Online);
    }

    [Fact]
    public async Task PhotoIsUploadedShownAndRemoved()
    {
        var store = await stub.SignedIn(stub.NewAccount(), Password);
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];
        // A short byte array is enough here, because the photo is fetched back through the
        // returned AvatarUrl and compared byte for byte.
        await store.UploadAvatar("me.png", new MemoryStream(png), "image/png");

        Assert.Equal(png, await store.Api.Bytes(store.Me!.AvatarUrl!));
        await store.RemoveAvatar();
        // Removing the photo clears AvatarUrl on the client's own member.
        Assert.Null(store.Me!.AvatarUrl);
    }

    [Fact]
    public async Task ThemeAndTimeZoneAreKept()
    {
        var store = await stub.SignedIn(stub.NewAccount(), Password);
        await store.SetPref("theme", "dark");
        await store.SetTimeZone("manual", "Europe/Warsaw");

        // The mode is read from Prefs while the zone is read from the member itself, so
        // SetTimeZone is checked in both places.
        Assert.Equal("dark", store.Me!.Prefs!.Theme);
        Assert.Equal("Europe/Warsaw", store.Me.TimeZone);
        Assert.Equal("manual", store.Me.Prefs.TimeZoneMode);
    }
}
