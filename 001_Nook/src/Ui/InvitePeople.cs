/*
 * Builds and shows a modal dialog for creating, listing and revoking workspace invites, and for
 * admins managing a single open join link. Show first checks for an owner window and invite
 * permission, then creates the fixed controls once and keeps its state in locals shared by
 * closures: the chosen role, the picked channel ids, the loaded invite list and the invite just
 * made. render() clears and rebuilds every dynamic part from that state and is called after each
 * change. Every action that changes invites calls the store and then loadInvites, which reloads
 * the list and calls render again.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nook.Core;

namespace Nook.Ui;

/// <summary>
/// "邀请其他人"对话框。
///
/// - 能发邀请的成员都能用；只有管理员能邀请正式成员，其他人只能邀请来宾。
/// - 只有管理员有"加入链接"：一条长期有效、不限邮箱、不限频道的成员链接。
///   重置会先作废旧的那条再生成新的。
/// - 来宾邀请至少要选一个频道；邮箱是选填的。
/// </summary>
public static class InvitePeople
{
    /// <summary>复制按钮：点了把文本复制到剪贴板，图标短暂变成绿色对勾。</summary>
    private static Button CopyButton(Control from, Func<string> text, string? label = null)
    {
        // With no label given, the button shows the localized generic copy text.
        label ??= L.T("common.copy");
        // The icon sits in a Border so the click handler can swap its Child without rebuilding the
        // button.
        var icon = new Border { Child = Icons.Get("copy", 14, Pal.Gray600) };
        var b = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 6,
                Children = { icon, new TextBlock { Text = label, FontWeight = FontWeight.SemiBold } },
            },
            Padding = new Thickness(10, 5), VerticalAlignment = VerticalAlignment.Center,
        };
        // text() is evaluated on each click, so the current value is copied. The icon turns back
        // after 1500 ms, and each click schedules its own turn-back.
        b.Click += async (_, _) =>
        {
            await Dialogs.Copy(from, text());
            icon.Child = Icons.Get("check", 14, Pal.Emerald);
            await Task.Delay(1500);
            icon.Child = Icons.Get("copy", 14, Pal.Gray600);
        };
        return b;
    }
    /// <summary>
    /// 只读的链接框：用户可以选中后自己复制。
    /// </summary>
    private static TextBox LinkBox(string url) => new()
    {
        Text = url, IsReadOnly = true, FontSize = 13, VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Returns at once, showing nothing, when from is not hosted in a Window or the store says the
    /// user cannot invite. Otherwise the task completes when the dialog closes.
    /// </summary>
    public static async Task Show(Control from, Store store)
    {
        if (TopLevel.GetTopLevel(from) is not Window owner || !store.CanInvite) return;
        // Admin status is read once when the dialog opens and is used by every later render.
        bool admin = store.IsAdmin;
        var win = new Window
        {
            Title = L.T("app.invite.titleTo",("workspace", store.Workspace?.Name ?? "Nook")), Width = 580, Height = 640, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Pal.Surface,
        };

        // Admins start on the member role and everyone else on guest, because the member button is
        // disabled for non-admins.
        string role = admin ? "member" : "guest";
        // Ids of the channels toggled on as chips. They are sent with every created invite,
        // whatever the role.
        var picked = new System.Collections.Generic.HashSet<int>();
        // Stays empty until the first loadInvites finishes. It keeps its previous contents if a
        // reload fails.
        List<Invite> invites = new();
        // The invite from the last successful create. It stays shown until a newer one replaces
        // it.
        Invite? made = null;
        TextBlock err = new() { Foreground = Pal.Red, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        // The error stays visible until regenerate or the create button hides it again. Revoke and
        // turn-off do not hide it first.
        void fail(Exception x) { err.Text = x.Message; err.IsVisible = true; }

        // With no current user, -1 is used as the id for the membership check below.
        int me = store.Me?.Id ?? -1;
        // Computed once when the dialog opens: direct messages and archived channels are dropped.
        // Admins see every other channel, non-admins only channels whose member ids include them.
        // Names are sorted without regard to case.
        var channels = store.Channels.Values
            .Where(c => !c.IsDM && (c.Archived != true) && (admin || c.MemberIds.Contains(me)))
            .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();

        StackPanel joinBox = new();   // 管理员专用，列表到了再填
        // Two equal columns with an 8-pixel gap column between them. The role buttons go in
        // columns 0 and 2.
        Grid roles = new() { ColumnDefinitions = new ColumnDefinitions("*,8,*") };
        TextBox email = new() { PlaceholderText = "name@example.com" };
        TextBlock channelsLabel = new() { FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray800 };
        WrapPanel chips = new();
        Button create = new()
        {
            Content = new TextBlock { Text = L.T("modals.invite.create"), FontWeight = FontWeight.SemiBold, Foreground = Brushes.White },
            Background = Pal.Accent, Padding = new Thickness(14, 7), HorizontalAlignment = HorizontalAlignment.Right,
        };
        StackPanel madeBox = new(), openBox = new() { Spacing = 6 };

        /// <summary>管理员的加入链接（长期有效、不限邮箱、成员身份、不限频道）；没有就是 null。</summary>
        Invite? joinLink() => invites.FirstOrDefault(i =>
            i.Permanent && i.Email == null && i.Role == "member" && i.ChannelIds.Count == 0);

        // Any failure in fetching is swallowed. render runs either way, so the dialog always shows
        // the current state.
        async Task loadInvites()
        {
            try { invites = await store.Invites(); } catch { }
            render();
        }

        // The old join link is revoked before the new one is created, so this path keeps at most
        // one link matching joinLink. If creation then fails, the old link is already revoked and
        // the error is shown.
        async Task regenerate()
        {
            err.IsVisible = false;
            try
            {
                // joinLink returns only the first match, so only that one is revoked here.
                var old = joinLink(); if (old != null) await store.RevokeInvite(old.Token);
                await store.CreateInvite("member", null, null, true);
                await loadInvites();
            }
            catch (Exception x) { fail(x); }
        }

        // Rebuilds the join box, role buttons, channel chips, new-invite box and open-invite list
        // from scratch. New controls and handlers are created on every call, so handlers always
        // capture this render's values.
        void render()
        {
            joinBox.Children.Clear();
            // Taken once per render and reused below, so the same invite is left out of the open
            // list by reference.
            var join = joinLink();
            if (admin)
            {
                Control toggle;
                // With no join link, turning it on goes through regenerate, which finds nothing to
                // revoke and just creates one.
                if (join == null)
                {
                    var turnOn = new Button
                    {
                        Content = new TextBlock { Text = L.T("modals.invite.turnOn"), FontWeight = FontWeight.SemiBold, Foreground = Brushes.White },
                        Background = Pal.Accent, Padding = new Thickness(12, 5), VerticalAlignment = VerticalAlignment.Center,
                    };
                    turnOn.Click += async (_, _) => await regenerate();
                    toggle = turnOn;
                }
                else
                {
                    var turnOff = new Button
                    {
                        Content = new TextBlock { Text = L.T("modals.invite.turnOff"), FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray500 },
                        Background = Brushes.Transparent, BorderThickness = new Thickness(0), VerticalAlignment = VerticalAlignment.Center,
                    };
                    turnOff.Click += async (_, _) =>
                    {
                        // Revokes the token of the join link captured in this render, then
                        // reloads.
                        try { await store.RevokeInvite(join.Token); await loadInvites(); } catch (Exception x) { fail(x); }
                    };
                    toggle = turnOff;
                }

                var link = new DockPanel();
                // The toggle is docked right and added first, so the following text panel fills
                // the remaining width.
                DockPanel.SetDock(toggle, Dock.Right);
                link.Children.Add(toggle);
                link.Children.Add(new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = L.T("modals.invite.joinLink"), FontSize = 14, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900 },
                        new TextBlock { Text = L.T("modals.invite.joinLinkHint"), FontSize = 12, Foreground = Pal.Gray500, TextWrapping = TextWrapping.Wrap },
                    },
                });

                var box = new StackPanel { Spacing = 10 };
                box.Children.Add(link);
                if (join != null)
                {
                    // 复制和重置靠在一起：两个都是关于这条链接的动作。
                    // 重置要先确认（modals.invite.resetConfirm）。
                    var reset = new Button
                    {
                        Content = L.T("modals.invite.reset"), Padding = new Thickness(10, 5),
                        VerticalAlignment = VerticalAlignment.Center,
                    };
                    ToolTip.SetTip(reset, L.T("modals.invite.resetHint"));
                    // Regenerates only when the confirm dialog returns true.
                    reset.Click += async (_, _) => { if (await Dialogs.Confirm(win, L.T("modals.invite.resetConfirm"), L.T("modals.invite.reset"), false)) await regenerate(); };
                    var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(8, 0, 0, 0) };
                    tools.Children.Add(CopyButton(win, () => join.Url));
                    tools.Children.Add(reset);
                    var row = new DockPanel();
                    DockPanel.SetDock(tools, Dock.Right);
                    row.Children.Add(tools);
                    row.Children.Add(LinkBox(join.Url));
                    box.Children.Add(row);
                }
                joinBox.Children.Add(new Border
                {
                    Background = Pal.Side, BorderBrush = Pal.Line, BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(12), Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 8), Child = box,
                });
            }

            roles.Children.Clear();
            // Each entry is value, label and hint. Non-admins see a hint asking an admin instead
            // of the member hint.
            var roleDef = new[]
            {
                ("member", L.T("modals.invite.member"), admin ? L.T("modals.invite.memberHint") : L.T("modals.invite.memberAskAdmin")),
                ("guest", L.T("modals.invite.guest"), L.T("modals.invite.guestHint")),
            };
            for (int i = 0; i < roleDef.Length; i++)
            {
                var (value, label, hint) = roleDef[i];
                // The selected role gets the soft accent background and a 2-pixel accent border.
                bool on = role == value;
                Button pick = new()
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(12, 10), CornerRadius = new CornerRadius(10),
                    Background = on ? Pal.AccentSoft : Brushes.Transparent,
                    BorderBrush = on ? Pal.Accent : Pal.Gray200,
                    BorderThickness = new Thickness(on ? 2 : 1),
                    IsEnabled = value != "member" || admin,
                    Content = new StackPanel
                    {
                        Children =
                        {
                            new TextBlock { Text = label, FontSize = 14, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900 },
                            new TextBlock { Text = hint, FontSize = 12, Foreground = Pal.Gray500, TextWrapping = TextWrapping.Wrap },
                        },
                    },
                };
                // Disabled buttons raise no Click, so non-admins cannot switch to member here.
                pick.Click += (_, _) => { role = value; render(); };
                // i * 2 maps the two roles to columns 0 and 2, skipping the gap column.
                Grid.SetColumn(pick, i * 2);
                roles.Children.Add(pick);
            }

            // Guests get the label for their required channels. Members get the label for optional
            // extra channels.
            channelsLabel.Text = role == "guest" ? L.T("modals.invite.guestChannels") : L.T("modals.invite.alsoAdd");
            chips.Children.Clear();
            foreach (var c in channels)
            {
                bool on = picked.Contains(c.Id);
                Button chip = new()
                {
                    Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(10, 4), CornerRadius = new CornerRadius(14),
                    Background = on ? Pal.Accent : Brushes.Transparent,
                    BorderBrush = on ? Pal.Accent : Pal.Gray300, BorderThickness = new Thickness(1),
                    Content = new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 4,
                        Children =
                            {
                                Icons.Get(c.Kind == "private" ? "lock" : "hash", 12, on ? Brushes.White : Pal.Gray600),
                                new TextBlock { Text = c.Name, FontSize = 13, Foreground = on ? Brushes.White : Pal.Gray800 },
                            },
                    },
                };
                var id = c.Id;
                // Remove returns false when the id was absent, and then it is added, so each click
                // toggles it. For example, clicking channel 5 twice adds it and then removes it.
                chip.Click += (_, _) => { if (!picked.Remove(id)) picked.Add(id); render(); };
                chips.Children.Add(chip);
            }
            // A guest invite needs at least one channel. Member invites can be created with none.
            create.IsEnabled = role != "guest" || picked.Count > 0;

            madeBox.Children.Clear();
            if (made != null)
            {
                var row = new DockPanel();
                // The lambda reads made at click time. It is non-null whenever this box is built.
                var copy = CopyButton(win, () => made.Url);
                copy.Margin = new Thickness(8, 0, 0, 0);
                DockPanel.SetDock(copy, Dock.Right);
                row.Children.Add(copy);
                row.Children.Add(LinkBox(made.Url));
                madeBox.Children.Add(new Border
                {
                    Background = Pal.Dark ? new SolidColorBrush(Color.Parse("#0F2E24")) : new SolidColorBrush(Color.Parse("#ECFDF5")),
                    BorderBrush = new SolidColorBrush(Color.Parse("#A7F3D0")), BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10), Padding = new Thickness(12),
                    // 亮底用深绿字，暗底用浅绿字。
                    Child = new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            new TextBlock { Text = L.T("modals.invite.ready"), FontSize = 13, FontWeight = FontWeight.SemiBold,
                                Foreground = Pal.Dark ? new SolidColorBrush(Color.Parse("#A7F3D0")) : new SolidColorBrush(Color.Parse("#064E3B")) },
                            row,
                        },
                    },
                });
            }

            openBox.Children.Clear();
            // Every loaded invite except the join link found above. With no join link, join is
            // null and all invites are listed.
            var open = invites.Where(i => i != join).ToList();
            if (open.Count > 0)
            {
                openBox.Children.Add(new TextBlock
                {
                    Text = L.T("modals.invite.open"), FontWeight = FontWeight.Bold, Foreground = Pal.Gray800,
                });
                var list = new StackPanel();
                foreach (var i in open)
                {
                    // For channel ids [3, 7] where 7 is not in store.Channels, this gives "#name,
                    // #fallback · ". It is empty when the invite has no channel limits.
                    string limits = i.ChannelIds.Count > 0
                        ? string.Join(", ", i.ChannelIds.Select(id => "#" + (store.Channels.GetValueOrDefault(id)?.Name ?? L.T("modals.invite.channelFallback")))) + " · "
                        : "";
                    // ExpiresAt is read as Unix milliseconds and shown as a short local date in
                    // L.Culture.
                    string by = DateTimeOffset.FromUnixTimeMilliseconds(i.ExpiresAt).LocalDateTime.ToString("d", L.Culture);
                    var copyText = new TextBlock { Text = L.T("modals.invite.copyLink"), FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Pal.AccentText };
                    var copy = new Button
                    {
                        Content = copyText,
                        Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                        Padding = new Thickness(6, 2), VerticalAlignment = VerticalAlignment.Center,
                    };
                    // URL and token are copied into per-row locals for the click handlers below.
                    var url = i.Url;
                    copy.Click += async (_, _) =>
                    {
                        await Dialogs.Copy(win, url);
                        copyText.Text = L.T("common.copied");
                        await Task.Delay(1500);
                        copyText.Text = L.T("modals.invite.copyLink");
                    };
                    var revoke = new Button
                    {
                        Content = new TextBlock { Text = L.T("modals.invite.revoke"), FontSize = 12, Foreground = Pal.Gray500 },
                        Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                        Padding = new Thickness(6, 2), VerticalAlignment = VerticalAlignment.Center,
                    };
                    var token = i.Token;
                    revoke.Click += async (_, _) =>
                    {
                        try { await store.RevokeInvite(token); await loadInvites(); }
                        catch (Exception x) { fail(x); }
                    };
                    var tools = new StackPanel { Orientation = Orientation.Horizontal };
                    tools.Children.Add(copy);
                    tools.Children.Add(revoke);
                    var row = new DockPanel { Margin = new Thickness(12, 8) };
                    DockPanel.SetDock(tools, Dock.Right);
                    row.Children.Add(tools);
                    // 先是对象：邮箱或"任何人"和身份，再是限定的频道、用了几次、几时到期。
                    string roleLabel = L.T("modals.role." + i.Role);
                    row.Children.Add(new StackPanel
                    {
                        Children =
                        {
                            new TextBlock
                            {
                                // An invite with no email is shown as open to anyone.
                                Text = (i.Email ?? L.T("modals.invite.anyone")) + " · " + roleLabel,
                                FontSize = 13, FontWeight = FontWeight.Medium, Foreground = Pal.Gray900,
                                TextTrimming = TextTrimming.CharacterEllipsis,
                            },
                            new TextBlock
                            {
                                Text = limits + L.T("modals.invite.usage",("uses", i.Uses),("date", by)),
                                FontSize = 12, Foreground = Pal.Gray500,
                                TextTrimming = TextTrimming.CharacterEllipsis,
                            },
                        },
                    });
                    // Adds a separator only between rows, never before the first one.
                    if (list.Children.Count > 0)
                        list.Children.Add(new Border { Height = 1, Background = Pal.Gray100 });
                    list.Children.Add(row);
                }
                openBox.Children.Add(new Border
                {
                    BorderBrush = Pal.Gray200, BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10), Child = list,
                });
            }
        }

        // The button is disabled before the request to block double submits. On success,
        // loadInvites calls render, which sets the enabled state again from the role and channel
        // rule. On failure, render does the same directly.
        create.Click += async (_, _) =>
        {
            err.IsVisible = false;
            try
            {
                create.IsEnabled = false;
                // The email box text goes through as typed, even when empty. The channel list is
                // sent for either role.
                made = await store.CreateInvite(role, email.Text, picked.ToList());
                // Only the email is cleared, so the role and picked channels carry over to the
                // next invite.
                email.Text = "";
                await loadInvites();
            }
            catch (Exception x) { fail(x); render(); }
        };

        // Renders before any invites arrive, so the dialog opens at once. Admins see the turn-on
        // button until the list loads.
        render();
        // Not awaited. loadInvites swallows its own fetch errors and re-renders when done.
        _ = loadInvites();

        win.Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Margin = new Thickness(22, 20), Spacing = 12,
                Children =
                {
                    joinBox,
                    new TextBlock { Text = L.T("modals.invite.someone"), FontSize = 14, FontWeight = FontWeight.Bold, Foreground = Pal.Gray900 },
                    roles,
                    new StackPanel
                    {
                        Spacing = 4,
                        Children =
                        {
                            new TextBlock { Text = L.T("modals.invite.email"), FontWeight = FontWeight.SemiBold, Foreground = Pal.Gray800 },
                            email,
                            new TextBlock { Text = L.T("modals.invite.emailHint"), FontSize = 12, Foreground = Pal.Gray500, TextWrapping = TextWrapping.Wrap },
                        },
                    },
                    new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            channelsLabel,
                            new ScrollViewer { MaxHeight = 160, Content = chips },
                        },
                    },
                    err, create, madeBox, openBox,
                },
            },
        };
        // Shows modally over the owner. Show finishes when this window closes.
        await win.ShowDialog(owner);
    }
}
