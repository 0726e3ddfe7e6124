/*
 * Checks sign-in of the client Store against the stub server: the seed account reaches Ready with
 * its workspace and a general channel, while a wrong password throws ApiException with status 401
 * and a message, leaving the store SignedOut with no account.
 */
using Nook.Core;
using Xunit;

namespace Nook.Tests;

[Collection("stub")]
public class SignInTests(StubFixture stub)
{
    [Fact]
    public async Task SeedAccountSignsInAndReachesReady()
    {
        var store = await stub.SignedIn();

        Assert.Equal(Phase.Ready, store.Phase);
        Assert.Equal(StubFixture.Email, store.Account!.Email);
        Assert.NotNull(store.Workspace);
        Assert.Contains(store.Channels.Values, c => c.Name == "general");
    }

    [Fact]
    public async Task WrongPasswordLeavesTheStoreSignedOutWithTheServersMessage()
    {
        // NewStore gives a store not yet signed in; Start runs before SignIn is tried.
        var store = stub.NewStore();
        await store.Start();

        var e = await Assert.ThrowsAsync<ApiException>(() => store.SignIn(StubFixture.Email, "wrong"));

        Assert.Equal(401, e.Status);
        Assert.False(string.IsNullOrWhiteSpace(e.Message));
        Assert.Equal(Phase.SignedOut, store.Phase);
        Assert.Null(store.Account);
    }
}
