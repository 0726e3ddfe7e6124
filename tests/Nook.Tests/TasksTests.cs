/*
 * These tests run against the one stub server shared by the "stub" collection. Each signs in
 * through the fixture, calls the Store's task methods, then reads the server's answer back through
 * Tasks("mine") or Tasks("created"). Earlier tests leave their tasks on the same server, so each
 * test finds its own task by a title no other test uses rather than by counting.
 */
using Nook.Core;
using Xunit;

namespace Nook.Tests;

[Collection("stub")]
public class TasksTests(StubFixture stub)
{
    [Fact]
    public async Task ATaskForTheOtherMemberCarriesItsDueDateAndFile()
    {
        var ada = await stub.SignedIn();
        // ben is a second signed-in client, so the task crosses from one member to another.
        var ben = await Colleague.SignedIn(stub);
        var file = await ada.UploadBytes("brief.txt", "the brief"u8.ToArray(), "text/plain");
        // A fixed instant in Unix milliseconds, the unit in which DueAt is compared below.
        var due = new DateTimeOffset(2031, 1, 15, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();

        // The assignee is ben's member id and the uploaded file's id is attached. The remaining
        // arguments are passed as given.
        await ada.CreateTask("Write the brief", ben.Me!.Id, due, "", null, [file.Id], true);

        // Read from ben's "mine" list, so the assignee sees the task and not only its author.
        var got = (await ben.Tasks("mine")).Single(t => t.Title == "Write the brief");
        Assert.Equal(ada.Me!.Id, got.CreatedBy);
        Assert.Equal(due, got.DueAt);
        Assert.Equal("brief.txt", Assert.Single(got.Files!).Name);
        // The same task, by id, also shows in ada's "created" list.
        Assert.Contains(await ada.Tasks("created"), t => t.Id == got.Id);
    }

    [Fact]
    public async Task ATaskIsTickedDoneAndUndone()
    {
        var store = await stub.SignedIn();
        await store.CreateTask("Tick me", null, null);
        var t = (await store.Tasks("mine")).Single(t => t.Title == "Tick me");

        await store.SetTaskDone(t.Id, true);
        // Captured before the undo, so `done` keeps the ticked snapshot and DoneAt should be set
        // on it.
        var done = (await store.Tasks("mine")).Single(x => x.Id == t.Id);
        await store.SetTaskDone(t.Id, false);

        Assert.NotNull(done.DoneAt);
        // A fresh read after unticking: DoneAt must be cleared again.
        Assert.Null((await store.Tasks("mine")).Single(x => x.Id == t.Id).DoneAt);
    }

    [Fact]
    public async Task ATaskIsEditedItsFileRemovedAndThenDeleted()
    {
        var store = await stub.SignedIn();
        var file = await store.UploadBytes("old.txt", "x"u8.ToArray(), "text/plain");
        await store.CreateTask("Edit me", null, 1_900_000_000_000, [file.Id]);
        var t = (await store.Tasks("mine")).Single(t => t.Title == "Edit me");

        // The due date is passed as null, so the assertion below expects the stored DueAt to be
        // cleared, not left as it was.
        await store.UpdateTask(t.Id, "Edited", t.AssigneeId, null, "more", true);
        // RemoveTaskFile returns the task as it stands after the removal, which the test expects
        // to have no files.
        var left = await store.RemoveTaskFile(t.Id, file.Id);
        // Read before the delete so the edited values can still be checked.
        var edited = (await store.Tasks("mine")).Single(x => x.Id == t.Id);
        await store.DeleteTask(t.Id);

        Assert.Equal(("Edited", "more", (long?)null), (edited.Title, edited.Notes, edited.DueAt));
        Assert.Empty(left.Files!);
        Assert.DoesNotContain(await store.Tasks("mine"), x => x.Id == t.Id);
    }

    [Fact]
    public async Task ATaskMadeFromAMessageLinksBackToIt()
    {
        var store = await stub.SignedIn();
        var general = store.Channels.Values.Single(c => c.Name == "general").Id;
        // m is a message in #general made by FilesTests.Post with the signed-in member's id.
        var m = FilesTests.Post(stub, general, store.Me!.Id);

        await store.CreateTask("Follow up", null, null, null, m.Id);

        var t = (await store.Tasks("mine")).Single(t => t.Title == "Follow up");
        // Both the message id and its channel are expected on the task made from it.
        Assert.Equal((m.Id, general), (t.MessageId, t.ChannelId));
    }
}
