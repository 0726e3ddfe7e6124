/*
 * Checks calls between two fresh members, and the Zoom and Google Meet features, against the stub
 * server. Pair adds two new accounts to a private channel written straight into the seed workspace
 * "w1" under the state lock. It signs both in and waits until the socket registry lists both
 * online. Join and Leave call the call endpoints directly. The tests then poll the stores with
 * StubFixture.Until for ringing and call state pushed over the sockets.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia.Threading;
using Nook.Core;
using Xunit;
using S = NookServer;

namespace Nook.Tests;

/// <summary>Calls (through the call page's own requests), Zoom and Google Meet on their stand-ins.</summary>
[Collection("stub")]
public class CallTests(StubFixture stub)
{
    /// <summary>Two new members of the seed workspace and a private channel of theirs, both signed in.</summary>
    async Task<(Store A, Store B, int Channel)> Pair()
    {
        var state = S.StubServer.State(stub.Server);
        var emails = new[] { stub.NewAccount(), stub.NewAccount() };
        int channel;
        lock (state.Gate)
        {
            var w = state.Workspace("w1")!;
            // NewAccount makes the accounts members of "w1", so each has a member entry to take an
            // id from.
            var ids = emails.Select(e => w.Members.Single(m => m.Email == e).Id).ToList();
            // NextId gives the channel an id, and the channel is added while the Gate lock is
            // held.
            channel = state.NextId();
            w.Channels.Add(new S.Channel { Id = channel, Name = "call-" + channel, Kind = "private", MemberIds = ids, CreatedAt = S.State.Now });
        }
        var (one, two) = (await stub.SignedIn(emails[0]), await stub.SignedIn(emails[1]));
        // Both sockets up, or a call event could go out before one of them hears it.
        await StubFixture.Until(() => state.Sockets.Online("w1") is var on && on.Contains(one.Me!.Id) && on.Contains(two.Me!.Id));
        return (one, two, channel);
    }

    /// <summary>
    /// The join reply's connId identifies this connection and must be passed back when leaving.
    /// </summary>
    static async Task<string> Join(Store s, int channel)
        => (await s.Api.Post<JsonElement>($"/calls/{channel}/join", new { video = true }, s.WorkspaceId)).GetProperty("connId").GetString()!;

    static Task Leave(Store s, int channel, string conn)
        => s.Api.Post<JsonElement>($"/calls/{channel}/leave", new { connId = conn }, s.WorkspaceId);

    [Fact]
    public async Task CallRingsTheOtherWhoJoinsThenTheRecordIsPosted()
    {
        var (a, b, channel) = await Pair();
        a.StartCall(channel, video: true);
        // CallPage builds the path the call page opens, with video=1 for a video call.
        Assert.Equal($"/call/w1/{channel}?video=1", a.CallPage(channel, true, false).PathAndQuery);
        var mine = await Join(a, channel);
        // One member joining alone is enough to ring the other member of the channel.
        await StubFixture.Until(() => b.Ringing?.ChannelId == channel);

        var theirs = await Join(b, channel);
        // Joining clears the ring on that side, and the caller's store then lists two
        // participants.
        await StubFixture.Until(() => b.Ringing == null && a.Calls[channel].Participants.Count == 2);
        await Leave(b, channel, theirs);
        await Leave(a, channel, mine);
        // The call disappears from the stores once both have left. The channel's last message is
        // then the call record, with status "answered" because both took part.
        await StubFixture.Until(() => !b.Calls.ContainsKey(channel));
        var record = (await b.Api.Get<MessagePage>($"/channels/{channel}/messages", b.WorkspaceId)).Messages.Last();
        Assert.Equal("answered", record.Call!.Status);
    }

    [Fact]
    public async Task DismissedRingLeavesARunningCallToJoinFromItsBanner()
    {
        var (a, b, channel) = await Pair();
        var conn = await Join(a, channel);
        await StubFixture.Until(() => b.Ringing != null);
        // Dismissing only clears the local ring: the running call stays in Calls so it can still
        // be joined.
        b.DismissRinging();

        Assert.Null(b.Ringing);
        Assert.True(b.Calls.ContainsKey(channel));
        await Leave(a, channel, conn);
        await StubFixture.Until(() => !b.Calls.ContainsKey(channel));
    }

    [Fact]
    public async Task ZoomMeetingIsCreatedAndItsTicketMakesTheCreatorHost()
    {
        var (a, b, _) = await Pair();
        await a.LoadZoomStatus();
        Assert.True(a.Zoom!.Connected);
        var meeting = await a.CreateZoomMeeting("Planning", null, 30);
        // Parse reads the meeting password out of the join URL, which must equal the one returned
        // at creation.
        var join = ZoomJoin.Parse(meeting.JoinUrl, meeting.Topic)!;

        Assert.Equal(meeting.Password, join.Password);
        // Only the account that created the meeting gets a ticket that starts as host.
        Assert.True((await a.ZoomSdkTicket(join)).StartsAsHost);
        Assert.False((await b.ZoomSdkTicket(join)).StartsAsHost);
        await a.DisconnectZoom();
        Assert.False((await a.FreshZoomStatus()).Connected);
    }

    [Fact]
    public async Task ZoomMeetingIsJoinedInNookAndLeft()
    {
        var (a, _, _) = await Pair();
        await a.LoadZoomStatus();
        var meeting = await a.CreateZoomMeeting("Standup", null, 15);
        var join = a.ZoomJoinInNook(meeting.JoinUrl, "Zoom", meeting.Topic);
        Assert.NotNull(join);

        // ZoomNative keeps its phase in static state. After Open, the test waits for InMeeting,
        // and Cancel returns it to Idle before the next line runs.
        await ZoomNative.Open(a, join!);
        await StubFixture.Until(() => ZoomNative.State == ZoomNative.Phase.InMeeting);
        ZoomNative.Cancel();
        Assert.Equal(ZoomNative.Phase.Idle, ZoomNative.State);
    }

    [Fact]
    public void ZoomSelfTestStartsTheSdk()
    {
        // SelfTest writes its report to the given file and returns 0 when the SDK initialises.
        var file = Path.GetTempFileName();
        Assert.Equal(0, ZoomNative.SelfTest(file));
        Assert.StartsWith("init=0 version=", File.ReadAllText(file));
    }

    [Fact]
    public async Task GoogleMeetLinkIsOnTheServersHost()
    {
        var (a, _, _) = await Pair();
        var link = await a.StartGoogleMeet();
        Assert.StartsWith(stub.Url + "/meet/", link);
    }
}
