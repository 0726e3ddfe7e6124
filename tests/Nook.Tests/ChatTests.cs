/*
 * Drives the client Store against the shared stub server through chat flows: history paging,
 * direct messages and mentions, pasted files, edits and reactions, pins and saves, reminders,
 * forwarding, action marks, threads, search, scheduled messages, channel browsing and typing. Most
 * tests begin with Pair, which signs in two stores, waits for both live connections and opens a
 * fresh channel holding both users, so that one store's action can be checked on the other.
 * Delivery to the other store is asynchronous, so those checks go through StubFixture.Until
 * polling instead of reading state right after the call.
 */
using Nook.Core;
using Xunit;

namespace Nook.Tests;

/// <summary>
/// Being in the "stub" collection hands the class the shared StubFixture, and xUnit runs tests of
/// one collection one at a time rather than in parallel.
/// </summary>
[Collection("stub")]
public class ChatTests(StubFixture stub)
{
    /// <summary>Ada and Ben, both connected live, in a new channel of Ada's that Ada has open.</summary>
    async Task<(Store Ada, Store Ben, int Channel)> Pair()
    {
        var ada = await stub.SignedIn();
        var ben = await Colleague.SignedIn(stub);
        // Both stores must be live before the channel is made, because the second store only
        // learns of it later and asynchronously, which the wait for its Channels entry below
        // covers.
        await StubFixture.Until(() => ada.Connected && ben.Connected);
        // The random eight-character hex suffix keeps channel names apart between tests and runs
        // on the shared server; the second store's user is the one extra member.
        await ada.CreateChannel("room " + Guid.NewGuid().ToString("N")[..8], false, "", [ben.Me!.Id]);
        // CreateChannel leaves the new channel selected on the creating store, so Selected is read
        // here as its id.
        var id = ada.Selected!.Value;
        await StubFixture.Until(() => ben.Channels.ContainsKey(id));
        return (ada, ben, id);
    }

    /// <summary>
    /// Newest message in the store's local list for the channel; it throws if the channel has no
    /// loaded list or the list is empty.
    /// </summary>
    static Message Last(Store s, int channel) => s.Messages[channel].Last();

    [Fact]
    public async Task AChannelOpensOnItsLatestPageAndScrollsBackToTheStart()
    {
        var (ada, _, ch) = await Pair();
        // Sixty messages is more than one page, so the first Select cannot hold all of them.
        for (var i = 0; i < 60; i++) await ada.SendMessage(ch, $"line {i}", null, [], false);

        // Selecting loads only the latest page: 50 of the 60, the check on first below.
        await ada.Select(ch);
        var first = ada.Messages[ch].Count;
        await ada.LoadOlder(ch);

        Assert.Equal(50, first);
        Assert.Equal(60, ada.Messages[ch].Count);
        Assert.Equal("line 0", ada.Messages[ch][0].Body);
        Assert.False(ada.HasMore[ch]);
    }

    [Fact]
    public async Task ADirectMessageWithAMentionArrivesLiveAndCountsForTheOther()
    {
        var ada = await stub.SignedIn();
        var ben = await Colleague.SignedIn(stub);
        // Only the receiver has to be live; the sender's message goes out through its own request.
        await StubFixture.Until(() => ben.Connected);

        await ada.OpenDm([ben.Me!.Id]);
        var dm = ada.Selected!.Value;
        // The mention is typed as a display name; the wait below expects the receiver's copy to
        // hold it as a <@id> token for that user instead.
        await ada.SendMessage(dm, "hi @Ben Ortiz", null, [], false);

        await StubFixture.Until(() => ben.Messages.GetValueOrDefault(dm)?.Any(m => m.Body == $"hi <@{ben.Me.Id}>") == true);
        Assert.True(ben.Channels[dm].IsDM);
        // The mention is counted on the receiver's DM channel entry, not only shown in the body.
        Assert.True(ben.Channels[dm].Mentions > 0);
    }

    [Fact]
    public async Task APastedImageIsSentAsAFileOfTheMessage()
    {
        var (ada, ben, ch) = await Pair();
        var png = await ada.UploadBytes("paste.png", [0x89, 0x50, 0x4e, 0x47], "image/png");

        // An empty body with one file id: the file alone makes the message.
        await ada.SendMessage(ch, "", null, [png.Id], false);

        await StubFixture.Until(() => ben.Messages.GetValueOrDefault(ch)?.Any(m => m.Files.Any(f => f.Id == png.Id)) == true);
        // The sender's own copy carries exactly one file and that file is flagged as an image.
        Assert.True(Assert.Single(Last(ada, ch).Files).IsImage);
    }

    [Fact]
    public async Task AMessageIsEditedReactedToAndDeleted()
    {
        var (ada, ben, ch) = await Pair();
        await ada.SendMessage(ch, "draft", null, [], false);
        var m = Last(ada, ch);

        await ada.Edit(m, "final");
        // The second store reacts, the first adds the same emoji, then the second reacts again;
        // that repeat removes its own reaction, so one reaction with only the first user's id is
        // left, as the assertion below expects.
        await ben.React(Last(ada, ch), "👍");
        await ada.React(Last(ada, ch), "👍");
        await ben.React(Last(ada, ch), "👍");
        // Reactions are captured before the delete, whose result is checked separately below.
        var reactions = ben.Messages[ch].Single(x => x.Id == m.Id).Reactions;
        await ada.Delete(Last(ada, ch));
        // Selecting the channel on the second store reloads it, so the deleted state is read back
        // from the server.
        await ben.Select(ch);

        Assert.Equal(new List<int> { ada.Me!.Id }, Assert.Single(reactions).UserIds);
        var seen = ben.Messages[ch].Single(x => x.Id == m.Id);
        Assert.True(seen.IsDeleted);
        // A deleted message stays listed but with IsDeleted set and an empty body.
        Assert.Equal("", seen.Body);
    }

    [Fact]
    public async Task AMessageIsPinnedAndSavedAndTheSaveReachesOtherDevices()
    {
        var (ada, _, ch) = await Pair();
        // A second signed-in store of the seed account, playing another device of the same user.
        var laptop = await stub.SignedIn();
        await StubFixture.Until(() => laptop.Connected);
        await ada.SendMessage(ch, "keep this", null, [], false);
        var m = Last(ada, ch);

        await ada.SetPinned(m, true);
        await ada.SetSaved(m, true);

        // Pins comes from the server, so this checks the pin was stored, with this message the
        // only one pinned in the new channel.
        Assert.Equal(m.Id, Assert.Single(await ada.Pins(ch)).Id);
        Assert.Contains(await ada.List("saved"), x => x.Id == m.Id);
        // The save reaches the other session's SavedIds only as a live event, hence the wait.
        await StubFixture.Until(() => laptop.SavedIds.Contains(m.Id));
    }

    [Fact]
    public async Task AReminderTurnsIntoANotificationThatLeadsToTheMessage()
    {
        var (ada, _, ch) = await Pair();
        await ada.SendMessage(ch, "call the printer", null, [], false);
        var m = Last(ada, ch);

        // A reminder one second ahead, so it fires within the polling window below.
        await ada.Remind(m, DateTime.Now.AddSeconds(1));
        Assert.Contains(ada.Reminders, r => r.MessageId == m.Id);
        await StubFixture.Until(() => ada.Notifications.Any(n => n.Link?.MessageId == m.Id));
        // Reloading after the notification arrives gives the unread count that
        // MarkNotificationsRead should bring to zero on the next reload.
        await ada.LoadNotifications();
        var unread = ada.NotificationsUnread;
        await ada.MarkNotificationsRead();
        await ada.LoadNotifications();

        var n = ada.Notifications.First(n => n.Link?.MessageId == m.Id);
        Assert.Equal(("reminder", ch), (n.Kind, n.Link!.ChannelId));
        Assert.True(unread > 0);
        Assert.Equal(0, ada.NotificationsUnread);
        // Once fired, the reminder leaves the Reminders list.
        await StubFixture.Until(() => !ada.Reminders.Any(r => r.MessageId == m.Id));
    }

    [Fact]
    public async Task AMessageIsForwardedToAPersonInANewDirectMessage()
    {
        var (ada, ben, ch) = await Pair();
        await ada.SendMessage(ch, "the plan", null, [], false);

        // The second store forwards the first store's message to the first user with a note, which
        // opens a direct message between the two.
        await ben.Forward(Last(ada, ch), null, ada.Me!.Id, "fyi");

        // The DM is found by its member set, compared after sorting so member order does not
        // matter.
        var dm = ben.Channels.Values.Single(c => c.IsDM && c.MemberIds.Order().SequenceEqual(new[] { ada.Me.Id, ben.Me!.Id }.Order()));
        var sent = Last(ben, dm.Id);
        // The forwarded message keeps the note as its own body and carries the original body and
        // author name in Forward.
        Assert.Equal(("fyi", "the plan", "Ada Park"), (sent.Body, sent.Forward!.Body, sent.Forward.AuthorName));
    }

    [Fact]
    public async Task AnActionMarkedForSomeoneNeedsThemUntilClosed()
    {
        var (ada, ben, ch) = await Pair();
        await ada.SendMessage(ch, "send the invoice", null, [], false);
        var m = Last(ada, ch);

        // Marks the message as an action assigned to the second user.
        await ada.Mark(m.Id, "action", ben.Me!.Id);
        // NeedsYou is read before closing, so the same list can be compared before and after.
        var needed = await ben.NeedsYou();
        await ben.SetMarkOpen(m.Id, false);

        Assert.Contains(needed, x => x.Id == m.Id);
        Assert.DoesNotContain(await ben.NeedsYou(), x => x.Id == m.Id);
        // Closing on the assignee's side is visible to the author through ChannelDecisions as the
        // state "closed".
        Assert.Equal("closed", (await ada.ChannelDecisions(ch)).Single(x => x.Id == m.Id).Mark!.State);
    }

    [Fact]
    public async Task AThreadReplyCountsOnItsParent()
    {
        var (ada, ben, ch) = await Pair();
        await ada.SendMessage(ch, "question", null, [], false);
        var root = Last(ada, ch);

        // Opening the thread first makes the second store keep Threads for this root, which the
        // reply then fills.
        await ben.OpenThread(root.Id);
        await ben.SendMessage(ch, "answer", root.Id, [], false);

        // The root's ReplyCount updates on the first store asynchronously, so it is polled until
        // it reaches 1.
        await StubFixture.Until(() => ada.Messages[ch].Single(x => x.Id == root.Id).ReplyCount == 1);
        Assert.Equal("answer", Assert.Single(ben.Threads[root.Id]).Body);
        Assert.Equal(new List<int> { ben.Me!.Id }, ada.Messages[ch].Single(x => x.Id == root.Id).ReplyUserIds);
    }

    [Fact]
    public async Task SearchFindsMessagesByTheirWords()
    {
        var (ada, _, ch) = await Pair();
        // A random suffix makes the word unique on the shared server, so a single hit proves
        // search matched this message only.
        var word = "zebra" + Guid.NewGuid().ToString("N")[..6];
        await ada.SendMessage(ch, $"the {word} crossing", null, [], false);

        var found = await ada.Search(word);

        Assert.Equal(ch, Assert.Single(found).ChannelId);
    }

    [Fact]
    public async Task AScheduledMessageIsCancelledOrSentOnTime()
    {
        var (ada, ben, ch) = await Pair();

        // An hour ahead, so this entry is still pending when it is cancelled.
        await ada.Schedule(ch, "later", null, [], false, DateTime.Now.AddHours(1));
        var cancelled = Assert.Single(ada.Scheduled, s => s.ChannelId == ch);
        await ada.Unschedule(cancelled.Id);
        // One second ahead, so it goes out during the waits below.
        await ada.Schedule(ch, "soon", null, [], false, DateTime.Now.AddSeconds(1));

        Assert.DoesNotContain(ada.Scheduled, s => s.Id == cancelled.Id);
        await StubFixture.Until(() => ben.Messages.GetValueOrDefault(ch)?.Any(m => m.Body == "soon") == true);
        // After sending, the entry drops out of the Scheduled list.
        await StubFixture.Until(() => !ada.Scheduled.Any(s => s.ChannelId == ch));

        // A cancel the server turns away leaves the message listed, as it will still go out.
        await ada.Schedule(ch, "kept", null, [], false, DateTime.Now.AddHours(1));
        var kept = Assert.Single(ada.Scheduled, s => s.ChannelId == ch);
        // With the session gone the cancel request fails; Unschedule is awaited without an
        // assertion on throwing, so it must not throw for the test to pass.
        ada.Api.ForgetSession();
        await ada.Unschedule(kept.Id);
        Assert.Contains(ada.Scheduled, s => s.Id == kept.Id);
    }

    [Fact]
    public async Task AChannelIsCreatedFoundByBrowsingAndJoined()
    {
        var ada = await stub.SignedIn();
        var ben = await Colleague.SignedIn(stub);
        var name = "Design Crit " + Guid.NewGuid().ToString("N")[..6];

        // No extra members, so the second user is outside the channel until joining.
        await ada.CreateChannel(name, false, "critique", []);
        // Selected on the creating store holds the new channel's id.
        var listed = (await ben.BrowseChannels()).Single(c => c.Id == ada.Selected);
        await ben.JoinChannel(listed.Id);

        // The stored name is the typed name lower-cased with spaces turned to hyphens, e.g.
        // "design-crit-" plus the suffix.
        Assert.Equal(name.ToLowerInvariant().Replace(' ', '-'), listed.Name);
        // IsMember comes from the listing taken before the join, so it is false.
        Assert.False(listed.IsMember);
        Assert.Contains(ben.Me!.Id, ben.Channels[listed.Id].MemberIds);
        // Joining also selects the joined channel on that store.
        Assert.Equal(listed.Id, ben.Selected);
    }

    [Fact]
    public async Task TypingShowsForTheOtherMember()
    {
        var (ada, ben, ch) = await Pair();

        // Typing is not awaited; the signal reaches the other store asynchronously, hence the poll
        // for the sender's display name.
        ada.Typing(ch, null);

        await StubFixture.Until(() => ben.TypingNames(ch, null).Contains("Ada Park"));
    }
}
