/*
 * Tests the mail side of the client Store against the stub server's mailboxes: listing and
 * reading, sending with attachments, threading replies, scheduled sending, flags, moves, folders,
 * rules, saved replies, signatures, unsubscribe and sharing an email into a chat channel. Boxes
 * signs in the seed account and adds the team mailbox only if it is not connected yet, so any test
 * on the shared server can call it. Most tests mail from the seed mailbox to the team mailbox
 * under a random Subject and then look that message up by subject with Find, so mail left by other
 * tests never matches.
 */
using System.Text;
using Nook.Core;
using NookServer;
using Xunit;

namespace Nook.Tests;

[Collection("stub")]
public class MailTests(StubFixture stub)
{
    /// <summary>
    /// Address of the second mailbox, which tests send to and from.
    /// </summary>
    const string TeamEmail = "team@nook.test";

    /// <summary>The seed account with its seeded mailbox and the team mailbox connected.</summary>
    async Task<(Store S, int Ada, int Team)> Boxes()
    {
        var s = await stub.SignedIn();
        // The server is shared across tests, so the team mailbox is added only when no earlier
        // test has done so.
        if (!(await s.MailAccounts()).Any(a => a.Email == TeamEmail))
            await s.AddMailAccount(new { provider = "fastmail", email = TeamEmail, password = "mail-app-2" });
        var list = await s.MailAccounts();
        // Returns the account ids of the seed mailbox and the team mailbox.
        return (s, list.Single(a => a.Email == StubFixture.Email).Id, list.Single(a => a.Email == TeamEmail).Id);
    }

    /// <summary>
    /// "Test " plus eight hex characters, unique enough to find one message by subject.
    /// </summary>
    static string Subject() => "Test " + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Sends plain text without a signature; sendAt, when given, is a Unix time in milliseconds.
    /// </summary>
    static Task Send(Store s, int from, string to, string subject, long? sendAt = null)
        => s.MailSend(from, new { to, subject, text = "Hello there", withSig = false, sendAt });

    /// <summary>
    /// Searches page 0 of the folder by subject; SingleOrDefault gives null when nothing matches
    /// and throws if two do.
    /// </summary>
    static async Task<MailItem?> Find(Store s, int account, string folder, string subject)
        => (await s.MailMessages(account, folder, 0, subject)).Messages.SingleOrDefault();

    /// <summary>
    /// Picks the folder whose Special role matches, e.g. "trash", since folder paths differ by
    /// mailbox.
    /// </summary>
    static string Path(List<MailFolder> folders, string special) => folders.Single(f => f.Special == special).Path;

    [Fact]
    public async Task SeedMailboxListsFoldersAndOpensAMessageWithItsAttachment()
    {
        var s = await stub.SignedIn();
        var ada = (await s.MailAccounts()).Single(a => a.Email == StubFixture.Email).Id;

        var folders = await s.MailFolders(ada);
        var page = await s.MailMessages(ada, Path(folders, "inbox"), 0, "Site photos");
        // The seeded "Site photos" search holds one message with attachments, opened below for its
        // first attachment.
        var first = page.Messages.Single(m => m.HasAttachments == true);
        var msg = await s.MailMessage(ada, "INBOX", first.Uid);
        var bytes = await s.Api.Bytes(s.MailAttachmentUrl(ada, msg.Folder, msg.Uid, msg.Attachments[0].Index));

        // Two seeded messages share that message's ThreadId.
        Assert.Equal(2, page.Messages.Count(m => m.ThreadId == first.ThreadId));
        Assert.Equal("site-notes.txt", msg.Attachments[0].Filename);
        Assert.StartsWith("North wall", Encoding.UTF8.GetString(bytes));
    }

    [Fact]
    public async Task MailWithAnAttachmentSentToTheOtherMailboxArrivesInItsInboxAndInSent()
    {
        var (s, ada, team) = await Boxes();
        var subject = Subject();
        // The file is uploaded first and attached to the mail by its id.
        var file = await s.Upload("plan.txt", new MemoryStream("the plan"u8.ToArray()));

        await s.MailSend(ada, new { to = TeamEmail, subject, text = "See attached", withSig = false, attachments = new[] { file.Id } });
        var got = await Find(s, team, "INBOX", subject);
        var msg = await s.MailMessage(team, "INBOX", got!.Uid);
        var bytes = await s.Api.Bytes(s.MailAttachmentUrl(team, "INBOX", msg.Uid, 0));

        // New mail arrives unread in the team inbox, from the seed address, and a copy lands in
        // the sender's Sent.
        Assert.False(got.Seen);
        Assert.Equal(StubFixture.Email, msg.From.Email);
        Assert.Equal("the plan", Encoding.UTF8.GetString(bytes));
        Assert.NotNull(await Find(s, ada, "Sent", subject));
    }

    [Fact]
    public async Task ReplyKeepsTheThreadAcrossMailboxes()
    {
        var (s, ada, team) = await Boxes();
        var subject = Subject();
        await Send(s, ada, TeamEmail, subject);
        var original = await s.MailMessage(team, "INBOX", (await Find(s, team, "INBOX", subject))!.Uid);

        // The reply carries the original's MessageId and References plus its uid and folder, which
        // is what lets the server join it to the thread.
        await s.MailSend(team, new { to = StubFixture.Email, subject = "Re: " + subject, text = "Got it", withSig = false,
            inReplyTo = original.MessageId, references = original.References, replyTo = new { uid = original.Uid, folder = "INBOX" } });
        var reply = await Find(s, ada, "INBOX", "Re: " + subject);
        var sent = await Find(s, ada, "Sent", subject);

        // The original in the seed mailbox's Sent and the reply in its Inbox share one ThreadId.
        Assert.Equal(sent!.ThreadId, reply!.ThreadId);
    }

    [Fact]
    public async Task SendLaterIsListedAndCancelled()
    {
        var (s, ada, team) = await Boxes();
        var subject = Subject();

        // An hour ahead, so it is still queued when cancelled.
        await Send(s, ada, TeamEmail, subject, sendAt: DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds());
        var queued = (await s.MailScheduled()).Single(x => x.Subject == subject);
        // Cancelling returns the remaining queue, which must no longer list this subject.
        var left = await s.CancelMailScheduled(queued.Id);

        Assert.Equal(ada, queued.AccountId);
        Assert.DoesNotContain(left, x => x.Subject == subject);
        // A cancelled mail is never delivered.
        Assert.Null(await Find(s, team, "INBOX", subject));
    }

    [Fact]
    public async Task ScheduledMailGoesOutOnceItsTimeHasCome()
    {
        var (s, ada, team) = await Boxes();
        var subject = Subject();

        // Due in 600 ms; the 800 ms wait below leaves 200 ms past the due time for it to go out.
        await Send(s, ada, TeamEmail, subject, sendAt: DateTimeOffset.UtcNow.AddMilliseconds(600).ToUnixTimeMilliseconds());
        var before = await Find(s, team, "INBOX", subject);
        await Task.Delay(800);

        Assert.Null(before);
        Assert.NotNull(await Find(s, team, "INBOX", subject));
        Assert.DoesNotContain(await s.MailScheduled(), x => x.Subject == subject);
    }

    [Fact]
    public async Task FlagReadAndUnreadCountFollowTheMailbox()
    {
        var (s, ada, team) = await Boxes();
        var subject = Subject();
        await Send(s, ada, TeamEmail, subject);
        // The count is read before marking; the team inbox mail just sent is unread, so seen on it
        // lowers the total by one.
        var unread = await s.MailUnread();
        var m = await Find(s, team, "INBOX", subject);

        await s.MailFlags(team, "INBOX", [m!.Uid], seen: true, flagged: true);
        var after = await Find(s, team, "INBOX", subject);

        Assert.True(after!.Seen && after.Flagged);
        Assert.Equal(unread - 1, await s.MailUnread());
    }

    [Fact]
    public async Task ArchiveMoveDeleteAndEmptyDeleted()
    {
        var (s, ada, team) = await Boxes();
        var (a, b) = (Subject(), Subject());
        await Send(s, ada, TeamEmail, a);
        await Send(s, ada, TeamEmail, b);

        // "archive" and "trash" are given as targets by role rather than by folder path.
        await s.MailMove(team, "INBOX", [(await Find(s, team, "INBOX", a))!.Uid], "archive");
        await s.MailMove(team, "INBOX", [(await Find(s, team, "INBOX", b))!.Uid], "trash");
        var folders = await s.MailFolders(team);
        // Emptying returns how many were removed; at least the one just trashed, as other tests
        // may have left more.
        var emptied = await s.EmptyMailFolder(team, Path(folders, "trash"));

        Assert.NotNull(await Find(s, team, Path(folders, "archive"), a));
        Assert.True(emptied >= 1);
        Assert.Null(await Find(s, team, Path(folders, "trash"), b));
        // The inbox itself cannot be emptied, which the server refuses with ApiException.
        await Assert.ThrowsAsync<ApiException>(() => s.EmptyMailFolder(team, "INBOX"));
    }

    [Fact]
    public async Task FolderIsCreatedRenamedFilledAndDeleted()
    {
        var (s, ada, team) = await Boxes();
        var subject = Subject();
        await Send(s, ada, TeamEmail, subject);

        var made = await s.CreateMailFolder(team, "Clients " + subject);
        // The rename returns a new Path, which the move and lookups then use.
        var renamed = await s.RenameMailFolder(team, made.Path, "Customers " + subject);
        await s.MailMove(team, "INBOX", [(await Find(s, team, "INBOX", subject))!.Uid], renamed.Path);
        var inFolder = await Find(s, team, renamed.Path, subject);
        await s.DeleteMailFolder(team, renamed.Path);

        Assert.NotNull(inFolder);
        Assert.DoesNotContain(await s.MailFolders(team), f => f.Path == made.Path || f.Path == renamed.Path);
        // The inbox cannot be deleted.
        await Assert.ThrowsAsync<ApiException>(() => s.DeleteMailFolder(team, "INBOX"));
    }

    [Fact]
    public async Task RuleAppliesToTheInboxOnApplyNowAndToNewMail()
    {
        var (s, ada, team) = await Boxes();
        var tag = Subject();
        var folder = await s.CreateMailFolder(team, "Rule " + tag);
        // Sent before the rule exists, so only Apply Now can move it.
        await Send(s, ada, TeamEmail, tag + " old");

        var rules = await s.SaveMailRule(team, null, "Sort", [new MailRuleCondition("subject", tag)], new MailRuleAction("move", folder.Path));
        // Applying the rule moves the one older message, and the later one is sorted as it
        // arrives, leaving two in the folder and none in the inbox.
        var run = await s.RunMailRules(team);
        await Send(s, ada, TeamEmail, tag + " new");

        Assert.Contains(rules, r => r.Name == "Sort" && r.Enabled);
        Assert.Equal(1, run.Moved);
        Assert.Equal(2, (await s.MailMessages(team, folder.Path, 0, tag)).Messages.Count);
        Assert.Empty((await s.MailMessages(team, "INBOX", 0, tag)).Messages);
        // Removing the rule keeps it from acting on later mail to the team mailbox.
        await s.DeleteMailRule(team, rules.Single(r => r.Name == "Sort").Id);
    }

    [Fact]
    public async Task SavedReplyIsSavedEditedAndDeleted()
    {
        var s = await stub.SignedIn();
        var name = Subject();

        // A null id creates a saved reply; each call returns the full list, so the new one is
        // found by name.
        var saved = (await s.SaveMailTemplate(null, name, "Thanks!")).Single(t => t.Name == name);
        var edited = await s.SaveMailTemplate(saved.Id, name, "Many thanks!");
        var left = await s.DeleteMailTemplate(saved.Id);

        Assert.Equal("Many thanks!", edited.Single(t => t.Id == saved.Id).Body);
        Assert.DoesNotContain(left, t => t.Id == saved.Id);
        // A blank name is refused with ApiException.
        await Assert.ThrowsAsync<ApiException>(() => s.SaveMailTemplate(null, " ", "x"));
    }

    [Fact]
    public async Task SignatureIsAddedToMailSentWithIt()
    {
        var (s, ada, team) = await Boxes();
        // The preview builds signature templates from the given fields; the first one's HTML
        // becomes the team mailbox signature.
        var preview = await s.SignaturePreview(new() { ["name"] = "Ada P", ["jobTitle"] = "Founder" });
        await s.UpdateMailAccount(team, new { name = "Team", serverSavesSent = false, signature = preview.Templates[0].Html });
        var subject = Subject();

        // withSig true is what appends the stored signature, which the receiver's text then
        // contains.
        await s.MailSend(team, new { to = StubFixture.Email, subject, text = "Hi", withSig = true });
        var got = await s.MailMessage(ada, "INBOX", (await Find(s, ada, "INBOX", subject))!.Uid);

        Assert.Contains("Ada P", preview.Templates[0].Html);
        Assert.Contains("Founder", got.Text);
        // The sender's display name comes from the name just set on the account.
        Assert.Equal("Team", got.From.Name);
    }

    [Fact]
    public async Task UnsubscribeReportsWhatTheNewsletterOffers()
    {
        var s = await stub.SignedIn();
        var ada = (await s.MailAccounts()).Single(a => a.Email == StubFixture.Email).Id;
        // The seeded newsletter is found by its subject in the seed inbox.
        var news = (await s.MailMessages(ada, "INBOX", 0, "Harbor Weekly")).Messages.Single();
        var msg = await s.MailMessage(ada, "INBOX", news.Uid);

        var r = await s.MailUnsubscribe(ada, "INBOX", news.Uid);

        // The message offers one-click unsubscribe, and the call reports it used that way.
        Assert.True(msg.Unsubscribe!.OneClick);
        Assert.True(r.Ok);
        Assert.Equal("oneClick", r.How);
    }

    [Fact]
    public async Task SharedEmailIsPostedIntoTheChannelAndOpens()
    {
        var (s, ada, team) = await Boxes();
        var subject = Subject();
        await Send(s, ada, TeamEmail, subject);
        var general = s.Channels.Values.Single(c => c.Name == "general");

        // Shares the received email into the general channel with a note.
        await s.MailShare(team, "INBOX", (await Find(s, team, "INBOX", subject))!.Uid, general.Id, "for you");
        var state = stub.Server.State();
        NookServer.Message posted;
        // The posted message is read from the server state under its Gate lock, taking the latest
        // in that channel.
        lock (state.Gate) posted = state.Workspaces[0].Messages.Values.Last(m => m.ChannelId == general.Id);
        // The message's Forward entry carries the email's id, which SharedEmail opens.
        var email = await s.SharedEmail((string)posted.Forward!["emailId"]!);

        Assert.Equal("email", (string?)posted.Forward["kind"]);
        Assert.Equal("for you", posted.Body);
        Assert.Equal(subject, email.Subject);
        Assert.Equal("Hello there", email.Text);
    }
}
