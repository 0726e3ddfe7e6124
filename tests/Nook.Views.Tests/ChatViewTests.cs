/*
 * Headless Avalonia tests that sign a MainWindow in against the stub server and drive it by mouse,
 * keyboard and Store calls. Server replies and UI updates arrive later, so each step waits with
 * Until, which runs queued dispatcher work and render ticks until the condition holds or ten
 * seconds pass. Press, Flashed and Open are this file's own helpers for clicking by hit test,
 * spotting the highlight and opening a channel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.VisualTree;
using Nook.Core;
using Nook.Ui;
using Xunit;
using static Nook.Views.Tests.Stub;
using static Nook.Views.Tests.ViewTests;

namespace Nook.Views.Tests;

public class ChatViewTests
{
    /// <summary>A real mouse click in the middle of a control, so the press goes where hit testing sends it.</summary>
    static void Press(Window window, Control c, RawInputModifiers mods = RawInputModifiers.None)
    {
        // The control's centre in window coordinates. TranslatePoint yields null when the control
        // is not in the window's visual tree, and then the `!` throws.
        var at = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left, mods);
        window.MouseUp(at, MouseButton.Left, mods);
        // Runs the handlers the click queued before the caller checks their effect.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Whether the message's row wears the go-to highlight.</summary>
    static bool Flashed(Window window, string text) =>
        All<SelectableTextBlock>(window).Where(t => Text(t) == text).SelectMany(t => t.GetVisualAncestors().OfType<Panel>())
            .Any(p => (p.Background as ISolidColorBrush)?.Color == ((ISolidColorBrush)Pal.MentionBg).Color);

    static async Task Open(MainWindow window, string name)
    {
        // The id is read first so the wait below can watch for that channel's messages.
        var id = window.Store.Channels.Values.First(c => c.Name == name).Id;
        Click(ButtonSaying(window, name));
        // The channel counts as open once the store holds its messages.
        await Until(() => window.Store.Messages.ContainsKey(id));
    }

    [AvaloniaFact]
    public async Task AGroupMentionReadsAsTheGroupsHandle()
    {
        var window = await SignedIn("ada@nook.test");
        var store = window.Store;
        await store.CreateGroup("crew", "", [store.Me!.Id]);
        // The random suffix keeps channel names unique on the shared server. The test then relies
        // on the new channel being Selected.
        await store.CreateChannel("crew-" + Guid.NewGuid().ToString("N")[..6], false, "", []);
        await store.SendMessage(store.Selected!.Value, "over to @crew", null, [], false);

        // The mention must render exactly as typed.
        await Until(() => All<SelectableTextBlock>(window).Any(t => Text(t) == "over to @crew"));
    }

    [AvaloniaFact]
    public async Task BoldFromTheToolbarWrapsTheSelectedWord()
    {
        var window = await SignedIn("ada@nook.test");
        await Open(window, "general");
        var composer = window.GetLogicalDescendants().OfType<Composer>().First();
        var box = composer.GetLogicalDescendants().OfType<TextBox>().First();
        // The button is found by its tooltip in the current language.
        var bold = composer.GetLogicalDescendants().OfType<Button>().First(b => ToolTip.GetTip(b) as string == L.T("composer.tool.bold"));
        // Press clicks the centre of Bounds, so the button must be laid out with a width first.
        await Until(() => bold.IsVisible && bold.Bounds.Width > 0);
        box.Text = "word";
        // Focus returns false until the box can take it, so it is retried.
        await Until(() => box.Focus());
        box.SelectAll();

        Press(window, bold);

        Assert.Equal("*word*", box.Text);
    }

    [AvaloniaFact]
    public async Task CodeFromTheMoreMenuWrapsTheSelectedWord()
    {
        var window = await SignedIn("ada@nook.test");
        await Open(window, "general");
        // Narrows the window. At this width the test expects the code tool inside the More menu.
        window.Width = 560;
        var composer = window.GetLogicalDescendants().OfType<Composer>().First();
        var box = composer.GetLogicalDescendants().OfType<TextBox>().First();
        var more = composer.GetLogicalDescendants().OfType<Button>().First(b => ToolTip.GetTip(b) as string == L.T("common.more"));
        await Until(() => more.IsVisible && more.Bounds.Width > 0);
        box.Text = "one two";
        await Until(() => box.Focus());
        (box.SelectionStart, box.SelectionEnd) = (4, 7);

        Press(window, more);
        MenuItem? code = null;
        // The menu item must be shown and laid out before it can be pressed.
        await Until(() => (code = ((MenuFlyout)more.Flyout!).Items.OfType<MenuItem>().FirstOrDefault(i => i.Header as string == L.T("composer.tool.code") && i.Bounds.Width > 0)) != null);
        Press(window, code!);

        // The wrap is applied after the click's handlers, so the test waits for it.
        await Until(() => box.Text != "one two");
        Assert.Equal("one `two`", box.Text);
    }

    [AvaloniaFact]
    public async Task ClickingASearchResultsTextGoesToTheMessage()
    {
        var window = await SignedIn("ada@nook.test");
        var store = window.Store;
        await store.CreateChannel("found-" + Guid.NewGuid().ToString("N")[..6], false, "", []);
        var found = store.Selected!.Value;
        await store.SendMessage(found, "needle in the haystack", null, [], false);
        await Open(window, "general");
        // The search box is found by its placeholder, which names the workspace.
        var search = window.GetLogicalDescendants().OfType<TextBox>().First(t => t.PlaceholderText == L.T("workspace.search.placeholder", ("workspace", store.Workspace!.Name)));
        search.Text = "needle";
        await Until(() => search.Focus());
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        await Until(() => All<SelectableTextBlock>(window).Any(t => Text(t) == "needle in the haystack"));

        // The click lands on the result's text, not on another part of its row.
        Press(window, All<SelectableTextBlock>(window).First(t => Text(t) == "needle in the haystack"));

        // Both the channel switch and the highlight must happen.
        await Until(() => store.Selected == found && Flashed(window, "needle in the haystack"));
    }

    [AvaloniaFact]
    public async Task AReminderForAnOlderMessageBringsItIntoView()
    {
        var window = await SignedIn("ada@nook.test");
        var store = window.Store;
        await store.CreateChannel("reminded-" + Guid.NewGuid().ToString("N")[..6], false, "", []);
        var ch = store.Selected!.Value;
        await store.SendMessage(ch, "the old one", null, [], false);
        var old = store.Messages[ch].Single(m => m.Body == "the old one");
        // Fifty later messages put the old one far above the latest.
        for (var i = 0; i < 50; i++) await store.SendMessage(ch, $"later {i}", null, [], false);
        await store.Remind(old, DateTime.Now.AddSeconds(1));
        // Leaving for #general means following the reminder has to switch channels.
        await Open(window, "general");

        // The activity bell is found by its tooltip.
        var bell = window.GetLogicalDescendants().OfType<Button>().First(b => ToolTip.GetTip(b) as string == L.T("admin.col.activity"));
        var flyout = (Flyout)bell.Flyout!;
        // The flyout is opened directly rather than by clicking the bell.
        flyout.ShowAt(bell);
        await Until(() => ((Control)flyout.Content!).GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "the old one"));
        Click(((Control)flyout.Content!).GetLogicalDescendants().OfType<Button>().First(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "the old one")));

        // The reminder must bring back the channel and highlight the old message.
        await Until(() => store.Selected == ch && Flashed(window, "the old one"));
    }

    [AvaloniaFact]
    public async Task TheMailReloadKeepsOlderPagesAndThePicking()
    {
        var window = await SignedIn("ada@nook.test");
        var store = window.Store;
        var ada = (await store.MailAccounts()).Single(a => a.Email == "ada@nook.test").Id;
        // Fifty mails are enough to show a "load older" button.
        for (var i = 0; i < 50; i++) await store.MailSend(ada, new { to = "ada@nook.test", subject = $"Pile {i}", text = "x", withSig = false });
        Click(ButtonSaying(window, L.T("rail.mail")));
        await Until(() => window.GetLogicalDescendants().OfType<Button>().Any(b => b.Content as string == L.T("mail.view.loadOlder")));
        Click(window.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == L.T("mail.view.loadOlder")));
        // The button is gone once every page is loaded.
        await Until(() => !window.GetLogicalDescendants().OfType<Button>().Any(b => b.Content as string == L.T("mail.view.loadOlder")));
        // Row(n) is the nth subject line, in visual order.
        TextBlock Row(int n) => All<TextBlock>(window).Where(t => t.Text?.StartsWith("Pile ") == true).ElementAt(n);
        // Control-clicks pick two rows before select-all picks the rest.
        Press(window, Row(0), RawInputModifiers.Control);
        Press(window, Row(1), RawInputModifiers.Control);
        Click(ButtonSaying(window, L.T("mail.view.selectAll")));
        // The 50 new mails and the seed's two threads.
        var all = L.T("mail.view.selected", ("count", 52));
        await Until(() => All<TextBlock>(window).Any(t => t.Text == all));

        // The list reloads itself every 60 s; picking and the older page must outlast it.
        for (var end = DateTime.Now.AddSeconds(62); DateTime.Now < end; await Task.Delay(100)) Avalonia.Threading.Dispatcher.UIThread.RunJobs();

        Assert.Contains(All<TextBlock>(window), t => t.Text == all);

        // Once a delete has emptied the list, it holds no older pages or picks: the reload is back.
        Click(ButtonSaying(window, L.T("common.delete")));
        // Every "Pile" row has to leave the list.
        await Until(() => !All<TextBlock>(window).Any(t => t.Text?.StartsWith("Pile ") == true));
        await store.MailSend(ada, new { to = "ada@nook.test", subject = "Fresh one", text = "x", withSig = false });
        // Waits up to 62 seconds for a reload to show the new mail, stopping early once it is
        // there.
        for (var end = DateTime.Now.AddSeconds(62); DateTime.Now < end && !All<TextBlock>(window).Any(t => t.Text == "Fresh one"); await Task.Delay(100))
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Contains(All<TextBlock>(window), t => t.Text == "Fresh one");
    }
}
