/*
 * Checks channel rules and chat features with two live stores: the fixture's default account and
 * the seed colleague. Pair waits for both sockets, creates a uniquely named channel that includes
 * the colleague, and waits for it to reach the colleague's store. Crew does the same for a group
 * containing the colleague. The tests cover combining channels, settings that limit files, pins,
 * members and posting, action marks that create tasks, and group mentions in counts, previews,
 * search, task titles and edits.
 */
using Nook.Core;
using Xunit;

namespace Nook.Tests;

[Collection("stub")]
public class ChatRuleTests(StubFixture stub)
{
    /// <summary>Ada and Ben, both connected live, in a new channel of Ada's.</summary>
    async Task<(Store Ada, Store Ben, int Channel)> Pair()
    {
        var ada = await stub.SignedIn();
        var ben = await Colleague.SignedIn(stub);
        await StubFixture.Until(() => ada.Connected && ben.Connected);
        // The GUID suffix keeps channel names unique across tests sharing the fixture. Creating
        // the channel selects it, so Selected holds the new id.
        await ada.CreateChannel("rules " + Guid.NewGuid().ToString("N")[..8], false, "", [ben.Me!.Id]);
        var id = ada.Selected!.Value;
        await StubFixture.Until(() => ben.Channels.ContainsKey(id));
        return (ada, ben, id);
    }

    /// <summary>A new group of Ada's with Ben in it, once Ben's store knows it.</summary>
    static async Task<UserGroup> Crew(Store ada, Store ben)
    {
        var handle = "crew" + Guid.NewGuid().ToString("N")[..6];
        // CreateGroup returns an empty string on success. The test waits until the group reaches
        // the colleague's store before returning that copy.
        Assert.Equal("", await ada.CreateGroup(handle, "", [ben.Me!.Id]));
        await StubFixture.Until(() => ben.Groups.Any(g => g.Handle == handle));
        return ben.Groups.Single(g => g.Handle == handle);
    }

    [Fact]
    public async Task AChannelIsCombinedIntoAnotherAndThatOneIntoAGroupMessage()
    {
        var (ada, ben, room) = await Pair();
        // A third account, used below as a member of the resulting group message.
        var pat = await stub.SignedIn(stub.NewAccount());
        await ada.SendMessage(room, "from the room", null, [], false);
        await ada.CreateChannel("combined " + Guid.NewGuid().ToString("N")[..8], false, "", [ben.Me!.Id]);
        var other = ada.Selected!.Value;

        // Passing a target channel merges room into other.
        await ada.Combine(room, null, other);
        var (people, onlyMine) = await ada.CombinePeople(other);
        var benOnlyMine = (await ben.CombinePeople(other)).OnlyMine;
        // Passing a people list with no target turns other into a group message and returns its
        // id.
        var group = await ada.Combine(other, [ada.Me!.Id, ben.Me.Id, pat.Me!.Id], null);

        Assert.Contains(pat.Me.Id, people);
        Assert.False(onlyMine);
        Assert.True(benOnlyMine);
        Assert.True(ada.Channels[group].IsDM);
        // The one message posted in room has been carried through both combines into the group,
        // and neither source channel remains.
        Assert.Equal("from the room", Assert.Single(ada.Messages[group]).Body);
        Assert.False(ada.Channels.ContainsKey(room) || ada.Channels.ContainsKey(other));
        await StubFixture.Until(() => ben.Channels.ContainsKey(group) && !ben.Channels.ContainsKey(other));
    }

    [Fact]
    public async Task ChannelSettingsAreKeptAndTheirLimitsHold()
    {
        var (ada, ben, ch) = await Pair();
        await ada.SendMessage(ch, "pin me", null, [], false);
        var m = ada.Messages[ch].Last();
        // The file is uploaded before files are turned off, so only the send is refused, with the
        // message checked below.
        var file = await ben.UploadBytes("a.txt", [1], "text/plain");

        await ada.PatchChannel(ch, new { icon = "🎨" });
        await ada.PatchChannel(ch, new { allowFiles = false });
        var noFiles = await Assert.ThrowsAsync<ApiException>(() => ben.SendMessage(ch, "", null, [file.Id], false));
        await ada.PatchChannel(ch, new { pinPolicy = "managers" });
        await ada.PatchChannel(ch, new { memberPolicy = "managers" });
        await ada.PatchChannel(ch, new { postPolicy = "managers" });
        // The wait is on the last of the patches, and the test then reads all the settings from
        // the colleague's copy.
        await StubFixture.Until(() => ben.Channels[ch].PostPolicy == "managers");

        var seen = ben.Channels[ch];
        Assert.Equal(("🎨", false, "managers", "managers"), (seen.Icon, seen.AllowFiles, seen.PinPolicy, seen.MemberPolicy));
        Assert.Equal("Files can't be shared in this channel.", noFiles.Message);
        // With pins, members and posting limited to managers, each of these calls from the
        // colleague must throw. The channel's creator can still post.
        await Assert.ThrowsAsync<ApiException>(() => ben.SetPinned(m, true));
        await Assert.ThrowsAsync<ApiException>(() => ben.AddMembers(ch, [ada.Me!.Id]));
        await Assert.ThrowsAsync<ApiException>(() => ben.SendMessage(ch, "hello", null, [], false));
        await ada.SendMessage(ch, "managers still post", null, [], false);
    }

    [Fact]
    public async Task AnActionMarkedForSomeoneGivesThemATaskLinkedToTheMessage()
    {
        var (ada, ben, ch) = await Pair();
        await ada.SendMessage(ch, "book the venue", null, [], false);
        var m = ada.Messages[ch].Last();

        // Marking a message as an action for someone gives them a task titled with the message
        // body and linked to it. The task id then appears on the message's mark in the sender's
        // store.
        await ada.Mark(m.Id, "action", ben.Me!.Id);

        var task = Assert.Single(await ben.Tasks("mine"), t => t.MessageId == m.Id);
        Assert.Equal(("book the venue", ch), (task.Title, task.ChannelId));
        await StubFixture.Until(() => ada.Messages[ch].Single(x => x.Id == m.Id).Mark?.TaskId == task.Id);
    }

    [Fact]
    public async Task AGroupMentionCountsForItsMembersLiveAndWhenTheyComeBack()
    {
        var (ada, ben, ch) = await Pair();
        var handle = (await Crew(ada, ben)).Handle;

        await ada.SendMessage(ch, $"@{handle} lunch?", null, [], false);

        // The mention count rises live in the colleague's store. A fresh sign-in as the colleague
        // must also see 1, so the count is kept on the server.
        await StubFixture.Until(() => ben.Channels[ch].Mentions == 1);
        // The live preview, like a banner, reads the group by its handle.
        Assert.Equal($"@{handle} lunch?", ben.Channels[ch].LastMessage!.Text);
        Assert.Equal(1, (await Colleague.SignedIn(stub)).Channels[ch].Mentions);
    }

    [Fact]
    public async Task AGroupMentionReadsAsItsHandleInSearchAndInATaskTitle()
    {
        var (ada, ben, ch) = await Pair();
        var handle = (await Crew(ada, ben)).Handle;
        await ada.SendMessage(ch, $"@{handle} book the venue", null, [], false);
        var m = ada.Messages[ch].Last();

        await ada.Mark(m.Id, "action", ben.Me.Id);

        // Searching "@" plus the handle finds the message, and the task title keeps the mention as
        // "@handle" text.
        Assert.Contains(await ada.Search("@" + handle), x => x.Id == m.Id);
        Assert.Equal($"@{handle} book the venue", Assert.Single(await ben.Tasks("mine"), t => t.MessageId == m.Id).Title);
    }

    [Fact]
    public async Task AnEditedMessageKeepsItsGroupMention()
    {
        var (ada, ben, ch) = await Pair();
        var crew = await Crew(ada, ben);
        await ben.SendMessage(ch, $"@{crew.Handle} hello", null, [], false);
        var m = ben.Messages[ch].Last();

        await ben.Edit(m, $"@{crew.Handle} hello again");

        // The body is the server's reply to the edit.
        Assert.Equal($"<!g:{crew.Id}> hello again", ben.Messages[ch].Single(x => x.Id == m.Id).Body);
    }
}
