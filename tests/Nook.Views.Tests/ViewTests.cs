/*
 * Headless Avalonia UI tests that drive the program's main window against the in-process stub
 * server reached through State. Window clears any stored session and waits for the sign-in form,
 * and SignedIn builds on it by signing in through the store and waiting for the main view. Text,
 * ButtonSaying and Click let tests find a button by its visible label and press it. Every test
 * works on the same stub State, so the join-page test puts the changed role back in a finally
 * block.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Nook.Core;
using Nook.Ui;
using Xunit;
using static Nook.Views.Tests.Stub;

namespace Nook.Views.Tests;

public class ViewTests
{
    /// <summary>
    /// Password every sign-in here uses; the admin-tabs test sets it on the second account before
    /// signing in with it.
    /// </summary>
    const string Password = "nook-demo-1";

    /// <summary>The program's window, shown, with no stored session.</summary>
    static async Task<MainWindow> Window()
    {
        _ = State; // the stub is up before the window asks it who is signed in
        new Api().ForgetSession();
        var window = new MainWindow();
        window.Show();
        // At least two text boxes are awaited because the first test fills index 0 with the email
        // and index 1 with the password.
        await Until(() => window.Content is SignInView && All<TextBox>(window).Count() >= 2);
        return window;
    }

    internal static async Task<MainWindow> SignedIn(string email)
    {
        var window = await Window();
        await window.Store.SignIn(email, Password);
        await Until(() => window.Content is MainView);
        return window;
    }

    /// <summary>
    /// With inlines present only Run texts are joined, so runs "hel" and "lo" give "hello";
    /// otherwise Text is used, or "" when it is null.
    /// </summary>
    internal static string Text(TextBlock t) => t.Inlines is { Count: > 0 } i ? string.Concat(i.OfType<Run>().Select(r => r.Text)) : t.Text ?? "";

    /// <summary>
    /// Matches a descendant TextBlock's whole text exactly; First throws InvalidOperationException
    /// when no button has one.
    /// </summary>
    internal static Button ButtonSaying(Control root, string text) =>
        root.GetLogicalDescendants().OfType<Button>().First(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => Text(t) == text));

    /// <summary>
    /// Raises ClickEvent on the button itself, so no pointer input is simulated.
    /// </summary>
    internal static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task SigningInInTheWindowOpensTheMainViewAndAChannelShowsItsMessages()
    {
        var window = await Window();
        var fields = All<TextBox>(window).ToList();
        fields[0].Text = "ada@nook.test";
        fields[1].Text = Password;
        Click(ButtonSaying(window, L.T("auth.signIn")));

        await Until(() => window.Content is MainView);
        var store = window.Store;
        var general = store.Channels.Values.First(c => c.Name == "general");
        var row = ButtonSaying(window, "general");
        // The message is sent before the row is clicked, so the test checks it appears once the
        // channel is opened.
        await store.SendMessage(general.Id, "hello from the view test", null, [], false);
        Click(row);

        await Until(() => All<TextBlock>(window).Any(t => Text(t).Contains("hello from the view test")));
        Assert.Equal(general.Id, store.Selected);
    }

    [AvaloniaFact]
    public async Task OnlySpacesInTheComposerSendNothing()
    {
        var window = await SignedIn("ada@nook.test");
        var store = window.Store;
        var general = store.Channels.Values.First(c => c.Name == "general").Id;
        Click(ButtonSaying(window, "general"));
        await Until(() => store.Messages.ContainsKey(general));
        var shown = store.Messages[general].Count;
        // Count in the stub's own workspace, to show later that nothing reached the server either.
        var stored = State.Workspace("w1")!.Messages.Count;

        var box = window.GetLogicalDescendants().OfType<Composer>().First().GetLogicalDescendants().OfType<TextBox>().First();
        box.Text = "   ";
        // Focus is retried until it returns true so the Enter press lands in the composer box.
        await Until(() => box.Focus());
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        // The delay and RunJobs give any send started by Enter time to finish before the counts
        // are compared.
        await Task.Delay(300);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();

        Assert.Equal(shown, store.Messages[general].Count);
        Assert.Equal(stored, State.Workspace("w1")!.Messages.Count);
        Assert.Equal("   ", box.Text);
    }

    [AvaloniaFact]
    public async Task TheFilesPagesPersonSearchTakesEveryLetterTyped()
    {
        var window = await SignedIn("ada@nook.test");
        Click(ButtonSaying(window, L.T("files.title")));
        await Until(() => All<TextBox>(window).Any(t => t.PlaceholderText == L.T("files.findPerson")));
        var query = All<TextBox>(window).First(t => t.PlaceholderText == L.T("files.findPerson"));
        await Until(() => query.Focus());

        // One text-input event per letter, with queued jobs run between them, so each keystroke is
        // handled before the next.
        foreach (var letter in "ben")
        {
            window.KeyTextInput(letter.ToString());
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        }

        Assert.Equal("ben", query.Text);
    }

    [AvaloniaFact]
    public async Task OnlyAdminsGetTheWorkspaceAdminTabs()
    {
        lock (State.Gate) NookServer.State.SetPassword(State.AccountByEmail("ben@nook.test")!, Password);
        string[] Tabs(MainWindow w)
        {
            var view = (MainView)w.Content!;
            _ = WorkspaceAdmin.Show(view, w.Store, "groups");
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            // The last id depends on the role: an owner looks for the close text, anyone else for
            // the leave text.
            string[] ids = ["settings.tab.general", "groups.peopleLabel", "app.workspace.tab.invites", "groups.title", "bots.title",
                "app.workspace.tab.customEmoji", w.Store.Me!.Role == "owner" ? "modals.close.title" : "modals.leave.confirm"];
            // Keeps the ids whose localized string equals some TextBlock's Text property exactly.
            return ids.Where(id => All<TextBlock>(w).Any(t => t.Text == L.T(id))).ToArray();
        }

        // The non-admin account sees only three of the seven candidate texts.
        Assert.Equal(["groups.title", "app.workspace.tab.customEmoji", "modals.leave.confirm"], Tabs(await SignedIn("ben@nook.test")));
        Assert.Equal(7, Tabs(await SignedIn("ada@nook.test")).Length);
    }

    [AvaloniaFact]
    public async Task TheJoinPageSaysWhyTheServerTurnedAResetOrSaveAway()
    {
        var window = await SignedIn("ada@nook.test");
        await window.Store.UpdatePublicJoin(new { enabled = true });
        _ = WorkspaceAdmin.Show((MainView)window.Content!, window.Store, "invites");
        await Until(() => All<TextBlock>(window).Any(t => t.Text == L.T("publicJoin.reset")));
        var ada = State.Workspace(window.Store.WorkspaceId!)!.Members.Single(m => m.Email == "ada@nook.test");
        // Demoted after the page is open, so the reset and save requests that follow are refused.
        lock (State.Gate) ada.Role = "member";
        // The page's note is the last line below its Save button.
        TextBlock Note() => ((Panel)ButtonSaying(window, L.T("common.save")).Parent!).Children.OfType<TextBlock>().Last();
        try
        {
            foreach (var button in new[] { "publicJoin.reset", "common.save" })
            {
                Click(ButtonSaying(window, L.T(button)));
                // Hiding the note afterwards makes the next pass wait for a fresh refusal instead
                // of matching the one already shown.
                await Until(() => Note() is { IsVisible: true, Text: "Only workspace admins can do that." });
                Note().IsVisible = false;
            }
        }
        finally { lock (State.Gate) ada.Role = "owner"; }
    }
}
