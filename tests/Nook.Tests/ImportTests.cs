/*
 * Exercises the chat import, GIF search and the updater against the stub server. Import tests
 * start an import, post to the returned URL as the user's browser would to allow it, then poll
 * LarkStatus with the local Until helper until it reports done before checking counts and the
 * copied channels. The GIF and updater tests first point the client at the stub server through
 * environment variables.
 */
using System.Net.Http;
using System.Text.Json;
using Nook.Core;
using Xunit;
using S = NookServer;

namespace Nook.Tests;

/// <summary>The Lark import, GIFs and the updater against their stand-ins.</summary>
[Collection("stub")]
public class ImportTests(StubFixture stub)
{
    /// <summary>
    /// Each test uses a freshly made account so that imported chats and counts do not mix with
    /// other tests'.
    /// </summary>
    async Task<Store> Member()
    {
        var store = await stub.SignedIn(stub.NewAccount());
        // The imported chats and the finished notice come as live events, so only to a connected store.
        await StubFixture.Until(() => store.Connected);
        return store;
    }

    /// <summary>
    /// Polls get up to 100 more times, 100 ms apart (about ten seconds), stops once done holds,
    /// asserts that it does and returns the last value read.
    /// </summary>
    static async Task<T> Until<T>(Func<Task<T>> get, Func<T, bool> done)
    {
        var v = await get();
        for (int i = 0; i < 100 && !done(v); i++) { await Task.Delay(100); v = await get(); }
        Assert.True(done(v));
        return v;
    }

    [Fact]
    public async Task LarkExportIsCopiedWithItsPinsAndReactions()
    {
        var store = await Member();
        Assert.True(store.Workspace!.LarkApp);
        var url = await store.LarkStart(groups: true, reactions: true, null, "daily");
        // Posting to the start URL with a plain HttpClient gives the approval that lets the import
        // run.
        using (var browser = new HttpClient()) (await browser.PostAsync(url, null)).EnsureSuccessStatusCode();

        var done = await Until(store.LarkStatus, s => s.IsDone);
        // The export is copied as 8 messages across 2 chats.
        Assert.Equal(8, done.Counts!.Messages);
        Assert.Equal(2, done.Counts.Chats);
        // Start reloads the store so the imported group appears in Channels.
        await store.Start();
        var group = store.Channels.Values.Single(c => c.Name == "Spring launch");
        var messages = (await store.Api.Get<MessagePage>($"/channels/{group.Id}/messages", store.WorkspaceId)).Messages;
        var launch = messages.Single(m => m.Body.StartsWith("Launch date"));
        Assert.NotNull(launch.PinnedAt);
        // The launch message's one reaction carries two users.
        Assert.Equal(2, launch.Reactions.Single().UserIds.Count);
    }

    [Fact]
    public async Task ImportWithoutPinsAndReactionsCopiesNeitherAndMakesItsPeopleKnown()
    {
        var store = await Member();
        var url = await store.LarkStart(groups: false, reactions: false, null, "daily");
        using (var browser = new HttpClient()) (await browser.PostAsync(url, null)).EnsureSuccessStatusCode();

        var done = await Until(store.LarkStatus, s => s.IsDone);
        Assert.Equal(0, done.Counts!.Pins);
        Assert.Equal(0, done.Counts.Reactions);
        // The imported DMs arrive as live events, so Channels is polled until two DM entries are
        // present.
        var dms = await Until(() => Task.FromResult(store.Channels.Values.Where(c => c.IsDM).ToList()), l => l.Count == 2);
        // Every member of those DMs is known in Users.
        Assert.All(dms.SelectMany(c => c.MemberIds), id => Assert.True(store.Users.ContainsKey(id)));
    }

    [Fact]
    public async Task AnImportStartedFromTheAllowPageSendsTheFinishedNotice()
    {
        var store = await Member();
        var url = await store.LarkStart(groups: false, reactions: false, null, "daily");

        using (var browser = new HttpClient()) (await browser.PostAsync(url, null)).EnsureSuccessStatusCode();

        await StubFixture.Until(() => store.Notifications.Any(n => n.Kind == "import" && n.Title == "Lark import finished"));
    }

    [Fact]
    public async Task SyncIsKeptOnItsIntervalUntilStopped()
    {
        var store = await Member();
        // A sync that ends a week from today, repeated hourly; LarkEvery.Of turns the stored
        // interval back into "hourly".
        var kept = await store.LarkSaveSync(DateTime.Today.AddDays(7), "hourly");
        Assert.Equal("hourly", LarkEvery.Of(kept.Sync!.Every));

        Assert.Null((await store.LarkStopSync()).Sync);
        // An end date two days in the past is refused with ApiException.
        await Assert.ThrowsAsync<ApiException>(() => store.LarkSaveSync(DateTime.Today.AddDays(-2), "hourly"));
    }

    [Fact]
    public async Task GifFromTheSearchIsSentAndShownAsAGif()
    {
        // Set before the store is made, pointing GIF lookups at the stub server.
        Environment.SetEnvironmentVariable("NOOK_GIFS", stub.Url);
        var store = await Member();
        using var http = new HttpClient();
        var found = JsonDocument.Parse(await http.GetStringAsync($"{Markup.GifApi}/api/v1/{store.Gifs!.Key}/gifs/search?q=cat&customer_id={store.Gifs.CustomerId}"));
        // Takes the first search result's gif URL out of the nested response.
        var url = found.RootElement.GetProperty("data").GetProperty("data")[0].GetProperty("file").GetProperty("md").GetProperty("gif").GetProperty("url").GetString()!;

        var general = store.Channels.Values.Single(c => c.Name == "general").Id;
        await store.Send(general, url);
        // IsGif returns the URL itself when the body is a GIF link, and Plain shows such a link as
        // "GIF".
        Assert.Equal(url, Markup.IsGif(store.Messages[general].Last().Body));
        Assert.Equal("GIF", Markup.Plain(url, _ => null));
        Assert.NotEmpty(await http.GetByteArrayAsync(url));
    }

    [Fact]
    public async Task UpdateIsFoundDownloadedAndCheckedButADamagedOneIsRefused()
    {
        Environment.SetEnvironmentVariable("NOOK_UPDATES", stub.Url);
        await Updater.Shared.Check();
        Assert.Equal("1.0.1", Updater.Shared.Available!.Version);
        // Install reports its outcome as a localized message; with intact bytes it is the
        // Windows-only message, while reversed bytes below give the damaged message, so the
        // download check comes before that one.
        Assert.Equal(L.T("app.updater.windowsOnly"), await Updater.Shared.Install(_ => { }));

        var release = S.UpdatesArea.Of(S.StubServer.State(stub.Server));
        var good = release.Bytes;
        // Reversing keeps the length but changes the content, so the download no longer checks
        // out; finally restores the bytes for other tests on the shared server.
        release.Bytes = [.. good.Reverse()];
        try { Assert.Equal(L.T("app.updater.damaged"), await Updater.Shared.Install(_ => { })); }
        finally { release.Bytes = good; }
    }
}
