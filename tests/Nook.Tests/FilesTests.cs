/*
 * Checks the file browser of the client Store by writing messages with attachments straight into
 * the stub server's state, skipping the send path, then reading them back through FileFolders,
 * Files and the download path. Each test first makes its own channel with Room, so folder counts,
 * filters and pages only see that test's files.
 */
using Nook.Core;
using NookServer;
using Xunit;

namespace Nook.Tests;

[Collection("stub")]
public class FilesTests(StubFixture stub)
{
    /// <summary>A message with these uploads, put straight into the stand-in's workspace.</summary>
    internal static NookServer.Message Post(StubFixture stub, int channelId, int userId, params Nook.Core.FileInfo[] files)
    {
        var state = stub.Server.State();
        // The message is written under state.Gate, the lock the server state exposes, so it does
        // not interleave with other users of that state.
        lock (state.Gate)
        {
            var m = new NookServer.Message
            {
                Id = state.NextId(), ChannelId = channelId, UserId = userId, Body = "see attached", CreatedAt = State.Now,
                Files = files.Select(f => new FileRef(f.Id, f.Name, f.Size, f.Type)).ToList(),
            };
            // Stored in the first workspace keyed by its fresh NextId, where the Files queries
            // below find it.
            state.Workspaces[0].Messages[m.Id] = m;
            return m;
        }
    }

    /// <summary>A conversation of its own, so other tests' files stay out of it.</summary>
    static int Room(StubFixture stub, int userId)
    {
        var state = stub.Server.State();
        lock (state.Gate)
        {
            // The signed-in user is the only member, so the channel holds no files from other
            // tests.
            var c = new NookServer.Channel { Id = state.NextId(), Name = "files-" + Guid.NewGuid().ToString("N")[..6], MemberIds = [userId] };
            state.Workspaces[0].Channels.Add(c);
            return c.Id;
        }
    }

    [Fact]
    public async Task FilesAreBrowsedByConversationKindAndNameThenDownloaded()
    {
        var store = await stub.SignedIn();
        var room = Room(stub, store.Me!.Id);
        var photo = await store.UploadBytes("harbor.png", [1, 2, 3], "image/png");
        var plan = await store.UploadBytes("Plan.pdf", "%PDF plan"u8.ToArray(), "application/pdf");
        Post(stub, room, store.Me.Id, photo, plan);

        var folder = (await store.FileFolders()).Single(f => f.ChannelId == room);
        var images = await store.Files(room, "images", "", null);
        var found = await store.Files(room, "", "plan", null);
        // Reads the raw bytes back through the store's file path for the plan upload.
        var bytes = await store.Api.Bytes(store.FilePath(plan.Id, true));

        // Two files in the folder, with the size adding the photo's 3 bytes to the plan's size.
        Assert.Equal((2, 3 + plan.Size), (folder.Count, folder.Size));
        Assert.Equal("harbor.png", Assert.Single(images.Files).Name);
        Assert.Equal(plan.Id, Assert.Single(found.Files).Info.Id);
        Assert.Equal("%PDF plan"u8.ToArray(), bytes);
    }

    [Fact]
    public async Task ALongListComesInPagesFollowingTheNextCursor()
    {
        var store = await stub.SignedIn();
        var room = Room(stub, store.Me!.Id);
        var f = await store.UploadBytes("a.txt", "a"u8.ToArray(), "text/plain");
        // The same upload attached to 53 separate messages, one more page than a full one.
        for (var i = 0; i < 53; i++) Post(stub, room, store.Me.Id, f);

        var first = await store.Files(room, "", "", null);
        var second = await store.Files(room, "", "", first.Next);

        // The first page holds 50 and following its Next cursor gives the remaining 3, after which
        // Next is null.
        Assert.Equal((50, 3), (first.Files.Count, second.Files.Count));
        Assert.Null(second.Next);
        // No message shows up on both pages.
        Assert.Empty(first.Files.Select(x => x.MessageId).Intersect(second.Files.Select(x => x.MessageId)));
    }
}
