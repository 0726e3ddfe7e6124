/*
 * Builds a two-column sign-in screen: a decorative brand panel on the left and a fixed-width right
 * pane whose content is swapped between the password form, a two-step code form, a browser-wait
 * panel and a scan-to-sign-in code. Each screen builds its controls and hands them to Padded,
 * which wraps them in a scroll viewer and pins the terms footer to the bottom of the pane. Sign-in
 * work is delegated to the Store, and the view only reacts to what those calls return or throw.
 * The password form is built once and cached in mainForm, so returning to it keeps what was typed.
 * waitingStop holds the token of whichever browser or phone wait is running, and every new wait
 * cancels the previous one first.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Nook.Core;
using Path = Avalonia.Controls.Shapes.Path;

namespace Nook.Ui;

// The sign-in screen.
public class SignInView : UserControl
{
    /// <summary>
    /// The store that performs every sign-in call; this view holds no sign-in state beyond what
    /// each form captures in its closures.
    /// </summary>
    private readonly Nook.Core.Store store;
    /// <summary>
    /// The right-hand pane, 460 wide to match the grid column; every screen replaces its Child, so
    /// only one form shows at a time.
    /// </summary>
    private readonly Border right;
    /// <summary>
    /// Null until ShowPasswordForm first runs; after that it holds the wrapper panel whose Tag is
    /// the terms footer, and later calls re-show it instead of rebuilding.
    /// </summary>
    private StackPanel? mainForm;
    /// <summary>
    /// Shared by the browser wait in StartBrowser and the phone wait in ShowQrForm; each start
    /// cancels the token stored here before replacing it, so at most one wait is left running.
    /// </summary>
    private System.Threading.CancellationTokenSource? waitingStop;

    /// <summary>
    /// Icon path data in a 24 by 24 box, passed to Glyph, which strokes it unless called with
    /// filled set.
    /// </summary>
    private const string Mail = "M 22 7 L 13.009 12.727 a 2 2 0 0 1 -2.009 0 L 2 7 M 4 4 h 16 a 2 2 0 0 1 2 2 v 12 a 2 2 0 0 1 -2 2 H 4 a 2 2 0 0 1 -2 -2 V 6 a 2 2 0 0 1 2 -2 z";
    private const string Lock = "M 5 11 h 14 a 2 2 0 0 1 2 2 v 7 a 2 2 0 0 1 -2 2 H 5 a 2 2 0 0 1 -2 -2 v -7 a 2 2 0 0 1 2 -2 z M 7 11 V 7 a 5 5 0 0 1 10 0 v 4";
    private const string Shield = "M 20 13 c 0 5 -3.5 7.5 -7.66 8.95 a 1 1 0 0 1 -.67 -.01 C 7.5 20.5 4 18 4 13 V 6 a 1 1 0 0 1 1 -1 c 2 0 4.5 -1.2 6.24 -2.72 a 1.17 1.17 0 0 1 1.52 0 C 14.51 3.81 17 5 19 5 a 1 1 0 0 1 1 1 z";
    private const string KeyRound = "M 2.586 17.414 A 2 2 0 0 0 2 18.828 V 21 a 1 1 0 0 0 1 1 h 3 a 1 1 0 0 0 1 -1 v -1 a 1 1 0 0 1 1 -1 h 1 a 1 1 0 0 0 1 -1 v -1 a 1 1 0 0 1 1 -1 h .172 a 2 2 0 0 0 1.414 -.586 l .814 -.814 a 6.5 6.5 0 1 0 -4 -4 z";
    private const string KeyDot = "M 16 7.5 a .5 .5 0 1 0 1 0 a .5 .5 0 1 0 -1 0 z";
    private const string QrCode = "M 4 3 h 3 a 1 1 0 0 1 1 1 v 3 a 1 1 0 0 1 -1 1 H 4 a 1 1 0 0 1 -1 -1 V 4 a 1 1 0 0 1 1 -1 z M 17 3 h 3 a 1 1 0 0 1 1 1 v 3 a 1 1 0 0 1 -1 1 h -3 a 1 1 0 0 1 -1 -1 V 4 a 1 1 0 0 1 1 -1 z M 4 16 h 3 a 1 1 0 0 1 1 1 v 3 a 1 1 0 0 1 -1 1 H 4 a 1 1 0 0 1 -1 -1 v -3 a 1 1 0 0 1 1 -1 z M 21 16 h -3 a 2 2 0 0 0 -2 2 v 3 M 21 21 v .01 M 12 7 v 3 a 2 2 0 0 1 -2 2 H 7 M 3 12 h .01 M 12 3 h .01 M 12 16 v .01 M 16 12 h 1 M 21 12 v .01 M 12 21 v -1";
    private const string CircleAlert = "M 2 12 a 10 10 0 1 0 20 0 a 10 10 0 1 0 -20 0 M 12 8 v 4 M 12 16 h .01";
    /// <summary>
    /// Drawn filled rather than stroked, because LoadSocial calls Glyph with filled true for it.
    /// </summary>
    private const string AppleLogo = "M 12.152 6.896 c -.948 0 -2.415 -1.078 -3.96 -1.04 c -2.04 .027 -3.91 1.183 -4.961 3.014 c -2.117 3.675 -.546 9.103 1.519 12.09 c 1.013 1.454 2.208 3.09 3.792 3.039 c 1.52 -.065 2.09 -.987 3.935 -.987 c 1.831 0 2.35 .987 3.96 .948 c 1.637 -.026 2.676 -1.48 3.676 -2.948 c 1.156 -1.688 1.636 -3.325 1.662 -3.415 c -.039 -.013 -3.182 -1.221 -3.22 -4.857 c -.026 -3.04 2.48 -4.494 2.597 -4.559 c -1.429 -2.09 -3.623 -2.324 -4.39 -2.376 c -2 -.156 -3.675 1.09 -4.61 1.09 z M 15.53 3.83 c .843 -1.012 1.4 -2.427 1.245 -3.83 c -1.207 .052 -2.662 .805 -3.532 1.818 c -.78 .896 -1.454 2.338 -1.273 3.714 c 1.338 .104 2.715 -.688 3.559 -1.701";

    /// <summary>
    /// Styles are added before any field is built, and the password form is shown at once, so the
    /// view never opens with an empty right pane.
    /// </summary>
    public SignInView(Nook.Core.Store store)
    {
        this.store = store;
        right = new Border { Width = 460, Background = Pal.Surface };
        FieldStyles();

        // The left column takes all spare width and the right column is fixed at 460, matching the
        // pane's own Width.
        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("*,460") };
        var brand = BrandPanel();
        // Gives the brand panel a floor of 380 wide.
        brand.MinWidth = 380;
        root.Children.Add(brand);
        Grid.SetColumn(right, 1);
        root.Children.Add(right);

        Content = root;
        ShowPasswordForm();
        // A view that is no longer shown stops waiting at once.
        DetachedFromVisualTree += (_, _) => waitingStop?.Cancel();
    }

    /// <summary>
    /// Shows the email and password form; the first call builds it and caches it in mainForm, and
    /// each later call only re-wraps the cached panel, so typed text, handlers and the local busy
    /// flag survive trips to other screens.
    /// </summary>
    private void ShowPasswordForm()
    {
        if (mainForm is not null)
        {
            // Padded detaches the form from its previous scroll viewer and moves the terms footer,
            // so the same controls can be parented again.
            right.Child = Padded(mainForm);
            return;
        }

        var email = new TextBox();
        var password = new TextBox { PasswordChar = '•' };
        var error = ErrorBox();
        // Captured by Update and SubmitAsync; it blocks a second submit while a request is in
        // flight.
        bool busy = false;
        var signIn = PrimaryButton(L.T("auth.signIn"));
        // Runs once before any handler is attached, so the button starts dimmed while both fields
        // are empty.
        Update();

        email.TextChanged += (_, _) => Update();
        password.TextChanged += (_, _) => Update();
        // The task is discarded; SubmitAsync catches exceptions from the sign-in call itself and
        // shows them in the error box.
        signIn.Click += (_, _) => _ = SubmitAsync();
        password.KeyDown += (_, e) => { if (e.Key == Key.Enter) _ = SubmitAsync(); };
        // Enter in the email field moves to the password instead of submitting, so only Enter in
        // the password field or the button sends.
        email.KeyDown += (_, e) => { if (e.Key == Key.Enter) password.Focus(); };

        void Update()
        {
            // The button only dims and is never disabled here; SubmitAsync repeats the same
            // checks, so a click on the dim button does nothing. Example: an email of "  " with
            // any password gives ready false, since a whitespace-only email counts as empty.
            bool ready = !busy && !string.IsNullOrWhiteSpace(email.Text) && !string.IsNullOrEmpty(password.Text);
            signIn.Opacity = ready ? 1 : 0.45;
            signIn.Content = busy ? Busy(L.T("auth.oneMoment"))
                : ButtonText(L.T("auth.signIn"), Brushes.White);
        }

        async Task SubmitAsync()
        {
            // Same test as Update, so Enter and click behave alike; an email of only spaces is
            // refused, while a password of spaces is accepted because it only has to be non-empty.
            if (busy || string.IsNullOrWhiteSpace(email.Text) || string.IsNullOrEmpty(password.Text))
                return;
            busy = true;
            Update();
            // Hides a message left from an earlier attempt before the new one starts.
            error.IsVisible = false;
            try
            {
                // The email is trimmed but the password is sent as typed. A non-null ticket moves
                // on to the code step; a null ticket leaves this form as it is.
                string? ticket = await store.SignIn(email.Text.Trim(), password.Text);
                if (ticket is not null) ShowCodeForm(ticket);
            }
            catch (Exception ex) { ShowError(error, ex.Message); }
            // Reached after success or failure alike; resetting busy matters because the code
            // form's Back button returns to this same cached form, which must accept input again.
            busy = false;
            Update();
        }

        // Holds the alternative sign-in buttons; hidden as a whole while a browser wait runs and
        // disabled during a passkey attempt.
        var others = new StackPanel { Spacing = 10, Margin = new Thickness(0, 18, 0, 0) };
        // A divider line on each side of the label: the two outer columns share the spare width
        // and the middle one fits the text.
        var or = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
            Margin = new Thickness(0, 18, 0, 0)
        };
        or.Children.Add(new Border { Height = 1, Background = Pal.Gray200, VerticalAlignment = VerticalAlignment.Center });
        var orLabel = new TextBlock { Text = L.T("auth.or"), FontSize = 12, Foreground = Pal.Gray400, Margin = new Thickness(12, 0) };
        Grid.SetColumn(orLabel, 1);
        or.Children.Add(orLabel);
        var orRight = new Border { Height = 1, Background = Pal.Gray200, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(orRight, 2);
        or.Children.Add(orRight);

        // Starts hidden; StartBrowser fills it with the code and a cancel button and shows it in
        // place of the other options.
        var waiting = new StackPanel { Spacing = 10, Margin = new Thickness(0, 18, 0, 0), IsVisible = false };
        var passkey = OutlineButton(Glyph(KeyRound, 16, Pal.Gray800, KeyDot, false), L.T("auth.passkey.signIn"));
        passkey.Click += async (_, _) =>
        {
            error.IsVisible = false;
            // When WebAuthn.Available is false, the passkey button falls back to the browser
            // handoff instead.
            if (!WebAuthn.Available) { StartBrowser(store.Api.Base); return; }
            // Disabling the password button and the other options keeps a second sign-in from
            // starting while the passkey prompt is open; both are re-enabled after success or
            // failure.
            others.IsEnabled = signIn.IsEnabled = false;
            try
            {
                // The native window handle is passed to the store for the prompt; IntPtr.Zero is
                // used when no top-level or handle is found.
                IntPtr parent = TopLevel.GetTopLevel(this)?.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
                // An ApiException with Status -1 ends the attempt without any message; any other
                // exception shows its message in the error box.
                await store.SignInWithPasskey(parent);
            }
            catch (ApiException e) when (e.Status == -1) { }
            catch (Exception e) { ShowError(error, e.Message); }
            others.IsEnabled = signIn.IsEnabled = true;
        };
        var qr = OutlineButton(Glyph(QrCode, 16, Pal.Gray800), L.T("auth.qr.button"));
        qr.Click += (_, _) =>
        {
            error.IsVisible = false;
            // Leaves the cached password form; the QR screen's link leads back to it.
            ShowQrForm();
        };
        others.Children.Add(passkey);
        others.Children.Add(qr);
        var social = new StackPanel { Spacing = 10 };
        others.Children.Add(social);
        // Handed to LoadSocial as the click action; the provider name reaches StartBrowser, which
        // builds its start address through store.SocialStart.
        void Then(string provider)
        {
            error.IsVisible = false;
            StartBrowser(null, provider);
        }
        // Fire-and-forget: the provider buttons appear in the social panel whenever the list
        // arrives, after the form is already shown.
        _ = LoadSocial(social, Then);
        // The footer is not added to the form; it travels in the wrapper's Tag so Padded can dock
        // it below the scroll area.
        var terms = Terms();
        terms.Margin = new Thickness(0, 0, 0, 24);

        var form = new StackPanel();
        form.Children.Add(new TextBlock { Text = L.T("app.auth.welcomeBack"), FontSize = 28, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900 });
        form.Children.Add(new TextBlock
        {
            Text = L.T("app.auth.signInSubtitle"),
            FontSize = 15, Foreground = Pal.Gray500, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 28)
        });
        var fields = new StackPanel { Spacing = 16 };
        // InputField adds the field class and the icon, so both boxes pick up the shared styles.
        fields.Children.Add(InputField(L.T("common.email"), Mail, email));
        fields.Children.Add(InputField(L.T("common.password"), Lock, password));
        form.Children.Add(fields);
        form.Children.Add(error);
        signIn.Margin = new Thickness(0, 24, 0, 0);
        form.Children.Add(signIn);
        form.Children.Add(or);
        form.Children.Add(others);
        form.Children.Add(waiting);
        form.Children.Add(new TextBlock
        {
            Text = L.T("app.auth.newAskAdmin"),
            FontSize = 14, Foreground = Pal.Gray500, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 0)
        });
        // The margin only separates the error from the fields above it.
        error.Margin = new Thickness(0, 16, 0, 0);

        // The wrapper, not the inner form, is cached and padded, and its Tag carries the footer
        // for Padded.
        var self = new StackPanel { Tag = terms };
        self.Children.Add(form);
        mainForm = self;
        right.Child = Padded(mainForm);

        // Opens focused.
        AttachedToVisualTree += (_, _) => email.Focus();

        // Opens the browser to finish signing in there and waits for the store to pick the result up.
        void StartBrowser(Uri? page, string? provider = null)
        {
            // Sixteen random bytes become a 32-character lowercase hex id for this wait; the same
            // id goes into the browser address and to SignInWithBrowser.
            string poll = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            // Without a provider the page is the server's app-handoff address with the poll id;
            // with one, the store builds the provider start address from the same id.
            var url = provider is null ? new Uri(store.Api.Base, "/api/auth/app-handoff?poll=" + poll) : store.SocialStart(provider, poll);

            // Shown large in a monospace font; the text comes from Store.HandoffCode for the same
            // poll id.
            var code = new TextBlock
            {
                Text = Store.HandoffCode(poll), FontSize = 30, FontWeight = FontWeight.Bold,
                Foreground = Pal.AccentText, HorizontalAlignment = HorizontalAlignment.Center,
                FontFamily = new FontFamily("Cascadia Mono, Consolas, Menlo, monospace")
            };
            var cancel = new Button
            {
                Content = L.T("common.cancel"), HorizontalAlignment = HorizontalAlignment.Center,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Foreground = Pal.AccentText, FontWeight = FontWeight.SemiBold
            };
            // The waiting panel is rebuilt each time it is shown.
            waiting.Children.Clear();
            waiting.Children.Add(new TextBlock
            {
                Text = L.T("app.signIn.finishInBrowser"),
                FontSize = 14, Foreground = Pal.Gray700, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center
            });
            waiting.Children.Add(new Border
            {
                Background = Pal.AccentSoft, CornerRadius = new CornerRadius(12), Padding = new Thickness(12), Child = code
            });
            waiting.Children.Add(cancel);
            waiting.IsVisible = true;
            // Hides the alternatives and the divider, so only the waiting panel offers actions
            // until the wait ends.
            others.IsVisible = or.IsVisible = false;

            // Cancels any earlier browser or QR wait before this one replaces it in waitingStop.
            waitingStop?.Cancel();
            // Kept in a local so the cancel button and the wait below use this wait's token even
            // after waitingStop is replaced by a newer one.
            var stop = waitingStop = new System.Threading.CancellationTokenSource();
            cancel.Click += (_, _) => stop.Cancel();
            // The launch is not awaited; the wait starts whether or not the browser opens.
            TopLevel.GetTopLevel(this)?.Launcher.LaunchUriAsync(url);

            // Posted to the UI dispatcher, so the result handling below touches controls on the UI
            // thread.
            Later(async () =>
            {
                // A true result ends here with the panel left as it is; otherwise the waiting
                // panel is hidden and the alternatives come back.
                if (await store.SignInWithBrowser(poll, stop.Token)) return;
                waiting.IsVisible = false;
                others.IsVisible = or.IsVisible = true;
                // A false result without cancellation is reported as taking too long; when the
                // token was cancelled, by the cancel button or a newer wait, no error is shown.
                if (!stop.IsCancellationRequested)
                    ShowError(error, L.T("app.signIn.tooLong"));
            });
        }
    }

    // Pull the footer out of the form and pin it to the bottom of the right pane, so it is always
    // visible no matter how tall the sign-in card grows.
    private Control Padded(StackPanel form)
    {
        // A margin of 48 on each side keeps both the form and the footer off the pane edges.
        var dock = new DockPanel { Margin = new Thickness(48, 0) };
        // Only the password form's wrapper carries a footer in Tag, so the other screens get none.
        if (form.Tag is Control terms)
        {
            (terms.Parent as Panel)?.Children.Remove(terms);
            // Docked at the bottom and added first, so the scroll viewer added next fills the
            // remaining space above it.
            DockPanel.SetDock(terms, Dock.Bottom);
            dock.Children.Add(terms);
        }
        // A control can have only one parent, so a cached form still inside an earlier scroll
        // viewer is released before it is placed in a new one.
        if (form.Parent is ScrollViewer oldScroll) oldScroll.Content = null;
        form.VerticalAlignment = VerticalAlignment.Center;
        dock.Children.Add(new ScrollViewer { Content = form, VerticalAlignment = VerticalAlignment.Center });
        return dock;
    }

    /// <summary>
    /// Queues f on the UI dispatcher and returns at once; the caller does not wait for f, which
    /// runs when the dispatcher reaches it.
    /// </summary>
    private static void Later(Func<Task> f) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(async () => await f());

    // Adds a button for each social provider the server offers.
    private async Task LoadSocial(StackPanel into, Action<string> go)
    {
        // When the store returns null no buttons are added and the social panel stays empty.
        var p = await store.SignInProviders();
        if (p is null) return;
        if (p.Apple)
        {
            // Apple buttons in both schemes invert, so the color is decided by the variant, not
            // the theme dictionary.
            bool dark = Pal.Dark;
            var apple = new Button
            {
                Height = 44, HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
                CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(0),
                Background = dark ? Brushes.White : Brushes.Black,
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8,
                    Children =
                    {
                        Glyph(AppleLogo, 16, dark ? Brushes.Black : Brushes.White, filled: true),
                        ButtonText(L.T("auth.social.continueApple"), dark ? Brushes.Black : Brushes.White)
                    }
                }
            };
            // The provider key passed to go is the value StartBrowser hands to store.SocialStart.
            apple.Click += (_, _) => go("apple");
            into.Children.Add(apple);
        }
        if (p.Google)
        {
            // The Google button keeps its own fixed colors in either theme: a brand, not a control.
            bool dark = Pal.Dark;
            // Pal.Dark picks between two fixed color sets, as with the first provider button,
            // instead of using theme brushes.
            var google = new Button
            {
                Height = 44, HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
                CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
                Background = new SolidColorBrush(Color.Parse(dark ? "#131314" : "#FFFFFF")),
                BorderBrush = new SolidColorBrush(Color.Parse(dark ? "#8E918F" : "#747775")),
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 10,
                    Children =
                    {
                        new Image
                        {
                            // A bundled image asset, loaded when the button is built.
                            Width = 18, Height = 18,
                            Source = new Bitmap(AssetLoader.Open(new Uri("avares://Nook/Assets/Providers/google.png")))
                        },
                        new TextBlock
                        {
                            Text = L.T("auth.social.continueGoogle"), FontSize = 14, FontWeight = FontWeight.Medium,
                            Foreground = new SolidColorBrush(Color.Parse(dark ? "#E3E3E3" : "#1F1F1F")),
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    }
                }
            };
            google.Click += (_, _) => go("google");
            into.Children.Add(google);
        }
    }

    // The second step after the password: the code for the ticket the store handed back.
    private void ShowCodeForm(string ticket)
    {
        // Each call builds a fresh form; only the ticket links it to the password step.
        var code = new TextBox();
        // Unboxed: plain red text under the field, without the icon, tint or padding.
        var error = ErrorBox(boxed: false);
        bool busy = false;
        var go = PrimaryButton(L.T("auth.signIn"));
        go.Margin = new Thickness(0, 20, 0, 0);

        void Update()
        {
            go.Opacity = !busy && !string.IsNullOrWhiteSpace(code.Text) ? 1 : 0.45;
            // Unlike the password button, the busy label here is plain text built by ButtonText.
            go.Content = ButtonText(busy ? L.T("auth.checking") : L.T("auth.signIn"), Brushes.White);
        }

        code.TextChanged += (_, _) => Update();
        // async void so the click and Enter handlers can call it directly; every exception from
        // VerifyTwoStep is caught below.
        async void Submit()
        {
            // Same guard as the password form: a blank code or a check already running ignores the
            // press.
            if (busy || string.IsNullOrWhiteSpace(code.Text)) return;
            busy = true; Update(); error.IsVisible = false;
            // The code is sent untrimmed; on success nothing here changes the screen.
            try { await store.VerifyTwoStep(ticket, code.Text); }
            catch (Exception ex) { ShowError(error, ex.Message); }
            busy = false; Update();
        }
        go.Click += (_, _) => Submit();
        code.KeyDown += (_, e) => { if (e.Key == Key.Enter) Submit(); };

        var back = LinkButton(L.T("common.back"));
        back.Margin = new Thickness(0, 14, 0, 0);
        // Goes back to the cached password form, so email and password are still filled in.
        back.Click += (_, _) => ShowPasswordForm();
        Update();

        var form = new StackPanel();
        form.Children.Add(new TextBlock { Text = L.T("auth.twoFactor.title"), FontSize = 28, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900 });
        form.Children.Add(new TextBlock
        {
            Text = L.T("auth.twoFactor.subtitle"),
            FontSize = 15, Foreground = Pal.Gray500, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 24)
        });
        form.Children.Add(InputField(L.T("auth.twoFactor.code"), Shield, code));
        form.Children.Add(error);
        error.Margin = new Thickness(0, 12, 0, 0);
        form.Children.Add(go);
        form.Children.Add(back);
        right.Child = Padded(form);
        // Focus is requested after the form has been set as the pane's child.
        code.Focus();
    }

    // Shows this device's sign-in code and waits for the phone to scan it, the approval runs on the
    // phone. The squares are drawn from the matrix the store returns.
    private void ShowQrForm()
    {
        // A fresh 32-character hex poll id for each QR screen, so a new code never reuses an old
        // wait.
        string poll = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16))
            .ToLowerInvariant();

        // A 220 by 220 drawing area; the squares are placed on it in absolute coordinates once the
        // matrix arrives.
        var qrPad = new Canvas { Width = 220, Height = 220, Background = Brushes.White };
        // A round check mark stacked over the code in the same grid cell, shown while the phone
        // reports the code as scanned.
        var check = new Border
        {
            Width = 64, Height = 64, CornerRadius = new CornerRadius(32), Background = Pal.Emerald,
            IsVisible = false, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Child = Glyph("M 5 12.5 l 4.5 4.5 L 19 7.5", 34, Brushes.White)
        };
        // The code is always dark squares on white, whatever the theme.
        var qrLayer = new Grid();
        qrLayer.Children.Add(qrPad);
        qrLayer.Children.Add(check);

        var hint = new TextBlock
        {
            Text = L.Plain("qr.instructions"),
            FontSize = 14, Foreground = Pal.Gray600, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center
        };
        var scannedTitle = new TextBlock
        {
            Text = L.T("qr.scanned"), FontSize = 15, FontWeight = FontWeight.SemiBold,
            Foreground = Pal.Gray900, TextAlignment = TextAlignment.Center, IsVisible = false
        };

        var other = LinkButton(L.T("auth.qr.useEmail"));
        // Ends a running browser wait or earlier QR wait before this one takes over waitingStop.
        waitingStop?.Cancel();
        var stop = waitingStop = new System.Threading.CancellationTokenSource();
        // Cancels first so the wait below ends without replacing the screen, then shows the cached
        // password form.
        other.Click += (_, _) => { stop.Cancel(); ShowPasswordForm(); };

        var form = new StackPanel { Spacing = 20 };
        form.Children.Add(new TextBlock { Text = L.T("auth.qr.title"), FontSize = 28, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900 });
        form.Children.Add(new Border
        {
            BorderBrush = Pal.Gray200, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16),
            Padding = new Thickness(10), HorizontalAlignment = HorizontalAlignment.Center,
            Background = Brushes.White, Child = qrLayer
        });
        form.Children.Add(new StackPanel { Spacing = 4, Children = { scannedTitle, hint } });
        form.Children.Add(other);
        // The screen appears at once with an empty pad; the code and the wait are filled in by the
        // posted task.
        right.Child = Padded(form);

        Later(async () =>
        {
            // The address ends in qr=1 and carries the poll id; TrimEnd avoids a double slash when
            // Base ends with one.
            var code = await store.QrSquares($"{store.Api.Base.ToString().TrimEnd('/')}/api/auth/app-handoff?poll={poll}&qr=1");
            // When the store returns null, no squares are drawn but the wait below still runs.
            if (code is var (size, rows))
            {
                // Adding 4 to size leaves two empty cells on every side as a margin. Example: size
                // 25 gives a cell of 220/29, about 7.59, and the top-left square starts near
                // (15.17, 15.17).
                double cell = 220.0 / (size + 4);
                var geometry = new StreamGeometry();
                // Each '1' in a row string becomes one closed square in a single geometry and any
                // other character is left blank; rows and columns are read from rows itself, not
                // from size.
                using (var context = geometry.Open())
                    for (int r = 0; r < rows.Count; r++)
                        for (int c = 0; c < rows[r].Length; c++)
                            if (rows[r][c] == '1')
                            {
                                // Column maps to x and row to y, shifted by the two margin cells.
                                var p = new Point((c + 2) * cell, (r + 2) * cell);
                                context.BeginFigure(p, true);
                                // Each square extends 0.3 past its cell, so neighbouring squares
                                // overlap and no gaps show between them at fractional cell sizes.
                                context.LineTo(new Point(p.X + cell + 0.3, p.Y));
                                context.LineTo(new Point(p.X + cell + 0.3, p.Y + cell + 0.3));
                                context.LineTo(new Point(p.X, p.Y + cell + 0.3));
                                context.EndFigure(true);
                            }
                // The fill is a fixed dark color, matching the white pad in either theme.
                qrPad.Children.Add(new Path { Data = geometry, Fill = new SolidColorBrush(Color.Parse("#111827")) });
            }

            // The callback toggles the scanned look: true dims the code to 0.2 and shows the check
            // and title, false restores the first state and hint.
            var result = await store.WaitForQr(poll, stop.Token, on =>
            {
                qrPad.Opacity = on ? 0.2 : 1;
                check.IsVisible = on;
                scannedTitle.IsVisible = on;
                hint.Text = on ? L.T("qr.confirmOnPhone") : L.Plain("qr.instructions");
            });
            // Stopped usually means this screen already moved on; replacing it then would fight that.
            if (stop.IsCancellationRequested) return;
            // Cancelled offers a new code and Stopped returns to the password form; any other
            // result changes nothing here.
            if (result == Nook.Core.Store.QrResult.Cancelled) ShowQrCancelled();
            else if (result == Nook.Core.Store.QrResult.Stopped) ShowPasswordForm();
        });
    }

    // The code was cancelled: offer a new one or the password form.
    private void ShowQrCancelled()
    {
        // A new code means a new ShowQrForm call, with a new poll id and a new wait.
        var newCode = OutlineButton(Glyph(QrCode, 16, Pal.Gray800), L.T("qr.newCode"));
        newCode.Click += (_, _) => ShowQrForm();
        var other = LinkButton(L.T("auth.qr.useEmail"));
        // Returns to the cached password form with its fields as they were left.
        other.Click += (_, _) => ShowPasswordForm();

        // 242 matches the live code's frame: a 220 pad plus 10 padding and a 1-wide border on each
        // side.
        var stage = new Border
        {
            Width = 242, Height = 242, BorderBrush = Pal.Gray200, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16), HorizontalAlignment = HorizontalAlignment.Center,
            Child = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Child = Glyph("M 3 12 a 9 9 0 1 0 18 0 a 9 9 0 1 0 -18 0 M 9 9 l 6 6 M 15 9 l -6 6", 56, Pal.Gray400)
            }
        };

        var form = new StackPanel { Spacing = 20 };
        form.Children.Add(new TextBlock { Text = L.T("auth.qr.title"), FontSize = 28, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900 });
        form.Children.Add(stage);
        form.Children.Add(new TextBlock
        {
            Text = L.T("qr.cancelled"),
            FontSize = 15, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray900,
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center
        });
        form.Children.Add(newCode);
        form.Children.Add(other);
        right.Child = Padded(form);
    }


    // ---- The left brand panel

    // The brand panel's own point: a small logo, what the app does, then a screenshot of it doing so.
    // The shot is one picture, cropped by clipping.
    private static Control BrandPanel()
    {
        // One row of the selling points: a white circle with a check, then the text.
        static Control Point(string text)
        {
            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children =
                {
                    new Border
                    {
                        Width = 20, Height = 20, CornerRadius = new CornerRadius(10),
                        Background = new SolidColorBrush(Colors.White, 0.9),
                        Child = new Border
                        {
                            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                            Child = Icons.Get("check", 11, new SolidColorBrush(Color.Parse("#4B3CC4")), 3)
                        }
                    },
                    new TextBlock
                    {
                        Text = text, FontSize = 15, FontWeight = FontWeight.Medium,
                        Foreground = new SolidColorBrush(Colors.White, 0.92), VerticalAlignment = VerticalAlignment.Center
                    }
                }
            };
            return content;
        }

        // Clipping keeps the arch and the shot from drawing outside the panel.
        var canvas = new Panel { ClipToBounds = true };
        // A purple gradient, lightening toward the lower right, with a soft glow at the top right.
        canvas.Children.Add(new Border
        {
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.Parse("#4B3CC4"), 0),
                    new GradientStop(Color.Parse("#5B4BDB"), 0.5),
                    new GradientStop(Color.Parse("#7D70EE"), 1)
                }
            }
        });
        // Layered over the gradient; its stops fade from a translucent white at the centre to
        // transparent.
        canvas.Children.Add(new Border
        {
            Background = new RadialGradientBrush
            {
                Center = new RelativePoint(0.9, 0.05, RelativeUnit.Relative),
                GradientOrigin = new RelativePoint(0.9, 0.05, RelativeUnit.Relative),
                RadiusX = new RelativeScalar(0.8, RelativeUnit.Relative),
                RadiusY = new RelativeScalar(0.8, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(0x2E, 0xFF, 0xFF, 0xFF), 0),
                    new GradientStop(Colors.Transparent, 1)
                }
            }
        });

        // A wide, faint rounded stroke whose geometry and position are set in the size handler
        // below.
        var arch = new Path
        {
            Stroke = new SolidColorBrush(Colors.White, 0.06), StrokeThickness = 40, StrokeLineCap = PenLineCap.Round,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top
        };
        canvas.Children.Add(arch);

        // The logo, the three points, the screenshot.
        var content = new StackPanel
        {
            Margin = new Thickness(56, 56, 56, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Children =
                    {
                        // The app icon.
                        new Border
                        {
                            Width = 40, Height = 40, CornerRadius = new CornerRadius(9), ClipToBounds = true,
                            Child = new Image { Source = new Bitmap(AssetLoader.Open(new Uri("avares://Nook/Assets/nook-icon.png"))) }
                        },
                        new TextBlock { Text = "Nook", FontSize = 22, FontWeight = FontWeight.Bold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center }
                    }
                },
                new TextBlock
                {
                    Text = L.T("app.auth.tagline"),
                    FontSize = 34, FontWeight = FontWeight.Bold, Foreground = Brushes.White,
                    TextWrapping = TextWrapping.Wrap, MaxWidth = 440,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 40, 0, 0), LineHeight = 41
                },
                new StackPanel
                {
                    Spacing = 12, Margin = new Thickness(0, 28, 0, 0),
                    Children =
                    {
                        Point(L.T("app.auth.point.chat")), Point(L.T("app.auth.point.calls")), Point(L.T("app.auth.point.mail"))
                    }
                }
            }
        };
        canvas.Children.Add(content);

        // Aligned top-left and placed only by its margin, so the size handler can position it
        // exactly.
        var shot = new Border
        {
            CornerRadius = new CornerRadius(14), ClipToBounds = true,
            BorderBrush = new SolidColorBrush(Colors.White, 0.35), BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            BoxShadow = new BoxShadows(new BoxShadow
            {
                OffsetY = 16, Blur = 60, Color = Color.FromArgb(0x4D, 0, 0, 0)
            }),
            Child = new Image
            {
                Source = new Bitmap(AssetLoader.Open(new Uri("avares://Nook/Assets/login-shot.png"))),
                Stretch = Stretch.Uniform, StretchDirection = StretchDirection.Both
            }
        };
        // Wrapped in its own panel and added last, so it draws over the text and background.
        canvas.Children.Add(new Panel { Children = { shot } });

        // The shot and the arch live in absolute coordinates, so the layout re-runs whenever the
        // panel changes size.
        canvas.SizeChanged += (_, e) =>
        {
            double w = e.NewSize.Width, h = e.NewSize.Height;
            // The shot area is the width less 56 on each side and the height below the first 360,
            // less 56 at the bottom, with floors of 200 and 120.
            double shotW = Math.Max(200, w - 112);
            double shotH = Math.Max(120, h - 360 - 56);
            // Fits a 1.6 to 1 box into that area. Example: 900 by 800 gives an area of 788 by 384;
            // 384 times 1.6 is 614.4, so the shot is 614.4 by 384, at left 142.8 and top 360.
            double dim = Math.Min(shotW, shotH * 1.6);
            shot.Width = dim;
            shot.Height = dim / 1.6;
            shot.Margin = new Thickness(56 + (shotW - dim) / 2, 360 + (shotH - dim / 1.6) / 2, 0, 0);

            // The arch spans 90 percent of the width; for the same 900 by 800 the curve runs from
            // (0, 810) up and over to (810, 810), offset to left -270 and top 435.
            double cx = w * 0.9;
            arch.Margin = new Thickness(-w * 0.35 + (w - cx) / 2, h * 0.55 + (h - cx) / 2, 0, 0);
            // Invariant formatting keeps a dot as the decimal mark, so Geometry.Parse reads the
            // numbers the same in every culture.
            arch.Data = Geometry.Parse(FormattableString.Invariant($"M 0 {cx} C 0 0 {cx} 0 {cx} {cx}"));
        };

        return canvas;
    }

    // ---- Field styles, declared once as actual styles instead of per element

    private void FieldStyles()
    {
        // Base look for any TextBox with the field class: height, font size, text color, and
        // padding only on the right since the left holds the icon.
        Styles.Add(Slot<TextBox>(x => x.OfType<TextBox>().Class("field"),
            (Avalonia.Layout.Layoutable.MinHeightProperty, 44d),
            (TemplatedControl.FontSizeProperty, 15d),
            (TemplatedControl.PaddingProperty, new Thickness(0, 0, 14, 0)),
            (TemplatedControl.ForegroundProperty, Pal.Gray900)));
        // The resting frame: every Border inside a field's template gets the background, border
        // and corners.
        Styles.Add(Slot<Border>(x => FieldChrome(x, false),
            (Border.BackgroundProperty, Pal.Gray50), (Border.BorderBrushProperty, Pal.Gray200),
            (Border.BorderThicknessProperty, new Thickness(1)), (Border.CornerRadiusProperty, new CornerRadius(10))));
        // On hover only the border darkens; it is added after the base style so it takes
        // precedence where both match.
        Styles.Add(Slot<Border>(x => x.OfType<TextBox>().Class("field").Class(":pointerover").Template().OfType<Border>(),
            (Border.BackgroundProperty, Pal.Gray50), (Border.BorderBrushProperty, Pal.Gray300)));
        // On focus the frame switches to the surface color with an accent border and a soft outer
        // ring; added after hover, so focus wins when both apply.
        Styles.Add(Slot<Border>(x => FieldChrome(x, true),
            (Border.BackgroundProperty, Pal.Surface), (Border.BorderBrushProperty, Pal.Accent),
            (Border.BorderThicknessProperty, new Thickness(1.5)),
            (Border.BoxShadowProperty, new BoxShadows(new BoxShadow
            {
                Spread = 3, Color = Color.FromArgb(0x26, 0x5B, 0x4B, 0xDB)
            }))));
        // The template's own border element stays clear, so only the frame styled above draws.
        Styles.Add(Slot<Border>(x => Chrome(x.OfType<TextBox>().Class("field")),
            (Border.BackgroundProperty, Brushes.Transparent), (Border.BorderBrushProperty, Brushes.Transparent),
            (Border.BorderThicknessProperty, new Thickness(0)), (Border.BoxShadowProperty, default(BoxShadows))));
    }

    // A style from a selector and its setters.
    private static Style Slot<T>(Func<Selector?, Selector> s, params (AvaloniaProperty,object)[] set)
    {
        // Style passes null as the selector's starting point, which is why FieldChrome and Chrome
        // accept a nullable Selector.
        var st = new Style(s);
        // Each tuple becomes one setter, in the order given.
        foreach (var (p, v) in set) st.Setters.Add(new Setter(p, v));
        return st;
    }

    /// <summary>
    /// Selects every Border inside the template of a field TextBox, narrowed to focused fields when
    /// focus is true.
    /// </summary>
    private static Selector FieldChrome(Selector? x, bool focus = false) =>
        (focus
            ? x.OfType<TextBox>().Class("field").Class(":focus")
            : x.OfType<TextBox>().Class("field")).Template().OfType<Border>();

    /// <summary>
    /// Selects only the template border named PART_BorderElement; the last style uses it to clear
    /// that one element.
    /// </summary>
    private static Selector Chrome(Selector? x) =>
        x.OfType<TextBox>().Class("field").Template().OfType<Border>().Name("PART_BorderElement");

    // A field is an icon, its label and a box around it, the box is the same control styled above, not its own theme.
    private static Control InputField(string label, string icon, TextBox box)
    {
        // The class ties this box to the styles from FieldStyles.
        box.Classes.Add("field");
        var glyph = new ContentControl
        {
            Content = Glyph(icon, 15, Pal.Gray400), Margin = new Thickness(14, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center
        };
        box.InnerLeftContent = glyph;
        // The icon is rebuilt in the accent color on focus and back in gray on blur, since Glyph
        // bakes its brush into the path.
        box.GotFocus += (_, _) => glyph.Content = Glyph(icon, 15, Pal.Accent);
        box.LostFocus += (_, _) => glyph.Content = Glyph(icon, 15, Pal.Gray400);

        return new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray700 },
                box
            }
        };
    }

    /// <summary>
    /// A hidden error area whose Tag holds its text block, so ShowError can fill it without a
    /// separate reference.
    /// </summary>
    private static Border ErrorBox(bool boxed = true)
    {
        var text = new TextBlock { FontSize = 13, Foreground = Pal.Red, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        var dock = new DockPanel();
        // Boxed adds a red alert icon on the left and, further down, a tinted background and
        // padding.
        if (boxed)
        {
            var icon = Glyph(CircleAlert, 15, Pal.Red);
            icon.Margin = new Thickness(0, 1, 8, 0);
            icon.VerticalAlignment = VerticalAlignment.Top;
            DockPanel.SetDock(icon, Dock.Left);
            dock.Children.Add(icon);
        }
        dock.Children.Add(text);
        return new Border
        {
            IsVisible = false, Tag = text,
            Background = boxed ? new SolidColorBrush(Color.Parse("#DC2626"), 0.08) : Brushes.Transparent,
            CornerRadius = new CornerRadius(8),
            Padding = boxed ? new Thickness(10) : default,
            Child = dock
        };
    }

    /// <summary>
    /// If Tag holds no text block the message is dropped, but the box is still shown.
    /// </summary>
    private static void ShowError(Border box, string message)
    {
        if (box.Tag is TextBlock t) t.Text = message;
        box.IsVisible = true;
    }

    private static TextBlock ButtonText(string text, IBrush color) =>
        new() { Text = text, FontSize = 15, FontWeight = FontWeight.SemiBold, Foreground = color, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// The busy content is the given text in white, built the same way as the normal label.
    /// </summary>
    private static Control Busy(string text) => ButtonText(text, Brushes.White);

    private static Button PrimaryButton(string text) => new()
    {
        Content = ButtonText(text, Brushes.White),
        Height = 46,
        Background = Pal.Accent,
        BorderThickness = new Thickness(0),
        CornerRadius = new CornerRadius(10),
        HorizontalAlignment = HorizontalAlignment.Stretch,
        HorizontalContentAlignment = HorizontalAlignment.Center,
        VerticalContentAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// A bordered, surface-colored button with an icon before its label; used for passkey, QR and
    /// new-code actions.
    /// </summary>
    private static Button OutlineButton(Control icon, string text)
    {
        var b = new Button
        {
            Height = 44,
            Background = Pal.Surface,
            BorderBrush = Pal.Gray300,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        b.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { icon, ButtonText(text, Pal.Gray800) }
        };
        return b;
    }

    /// <summary>
    /// A borderless text button in the accent text color, used for back and switch links.
    /// </summary>
    private static Button LinkButton(string text) => new()
    {
        Content = new TextBlock { Text = text, FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = Pal.AccentText },
        Background = Brushes.Transparent,
        BorderThickness = new Thickness(0),
        HorizontalAlignment = HorizontalAlignment.Center
    };

    // The terms line, split where the <terms> and <privacy> markers are; those parts are
    // underlined links that open the matching page.
    private static Control Terms()
    {
        var t = new TextBlock
        {
            FontSize = 12, Foreground = Pal.Gray400, TextWrapping = TextWrapping.Wrap, Inlines = new InlineCollection()
        };
        string words = L.T("app.auth.terms");
        int last = 0;
        // The backreference makes each closing marker match its opening one, and the lazy group
        // stops at the first close. Example: "Accept the <terms>Terms</terms> and
        // <privacy>Privacy</privacy>." gives the run "Accept the ", link "Terms", run " and ",
        // link "Privacy" and run ".".
        foreach (Match m in System.Text.RegularExpressions.Regex.Matches(words, "<(terms|privacy)>(.*?)</\\1>"))
        {
            // Plain text between the previous marker and this one becomes a run; nothing is added
            // when two markers touch.
            if (m.Index > last) t.Inlines.Add(new Run(words[last..m.Index]));
            var url = new Uri(m.Groups[1].Value == "terms"
                ? "https://legal.example/terms" : "https://legal.example/privacy");
            var link = new TextBlock
            {
                Text = m.Groups[2].Value, FontSize = 12, Foreground = Pal.Gray500,
                TextDecorations = TextDecorations.Underline, Cursor = new Cursor(StandardCursorType.Hand)
            };
            // Clicking opens the matching page through the launcher of the window the line sits
            // in.
            link.PointerPressed += (_, _) => TopLevel.GetTopLevel(t)?.Launcher.LaunchUriAsync(url);
            // The link is a TextBlock hosted inline so it can take pointer input and a hand
            // cursor; TextBottom aligns it with the surrounding text.
            t.Inlines.Add(new InlineUIContainer(link) { BaselineAlignment = BaselineAlignment.TextBottom });
            last = m.Index + m.Length;
        }
        // Text after the last marker, or the whole string when there are no markers, ends the
        // line.
        if (last < words.Length) t.Inlines.Add(new Run(words[last..]));
        return t;
    }

    // A 24×24 icon path, stroked like a line icon or filled, with an optional filled detail on top.
    internal static Control Glyph(string data, double size, IBrush brush, string? fill = null, bool filled = false)
    {
        // Every path is drawn in a 24 by 24 box and the Viewbox below scales it to size. Example:
        // size 16 scales by two thirds, so the 2-wide stroke draws about 1.33 wide.
        var canvas = new Canvas { Width = 24, Height = 24 };
        Path path;
        if (!filled)
        {
            path = new Path
            {
                Data = Geometry.Parse(data), Stroke = brush, StrokeThickness = 2,
                StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round
            };
        }
        else
        {
            path = new Path { Data = Geometry.Parse(data), Fill = brush };
        }
        canvas.Children.Add(path);
        // The optional detail is both filled and given a 1-wide outline in the same brush, drawn
        // over the main path.
        if (fill is not null)
            canvas.Children.Add(new Path { Data = Geometry.Parse(fill), Fill = brush, Stroke = brush, StrokeThickness = 1 });
        return new Viewbox { Width = size, Height = size, Child = canvas, VerticalAlignment = VerticalAlignment.Center };
    }
}
