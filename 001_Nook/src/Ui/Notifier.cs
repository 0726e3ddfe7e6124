using System;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Nook.Core;

namespace Nook.Ui;

/// <summary>Shows what the store raises for the person's attention as toasts inside the window:
/// message alerts, activity notices and an incoming call, which stays until the ringing stops.
/// Clicking a toast opens what it is about.</summary>
public class Notifier
{
    readonly Window window;
    readonly Store store;
    readonly WindowNotificationManager toasts;
    Notification? ringing;

    public Notifier(Window window, Store store)
    {
        this.window = window;
        this.store = store;
        toasts = new WindowNotificationManager(window) { Position = NotificationPosition.TopRight, MaxItems = 3 };
        store.Alert += OnAlert;
        store.Notice += OnNotice;
        store.IncomingCall += OnCall;
        store.RingingStopped += OnRingingStopped;
    }

    /// <summary>Toasts drawn inside the window can't be turned off by the system.</summary>
    public static bool? ToastsAllowed() => true;

    void OnAlert(string title, string body, int channelId, int? parentId, bool sound)
        => toasts.Show(new Notification(title, body, NotificationType.Information, TimeSpan.FromSeconds(6), () =>
        {
            MainView.Of(window)?.Open("chats");
            Dialogs.Safe(store, async () =>
            {
                await store.Select(channelId);
                if (parentId != null) await store.OpenThread(parentId);
            });
        }));

    void OnNotice(AppNotification n)
        => toasts.Show(new Notification(n.Title ?? "", n.Body ?? "", NotificationType.Information, TimeSpan.FromSeconds(6),
            () => MainView.Of(window)?.OpenNotification(n)));

    void OnCall(Ringing r)
    {
        var where = store.Channels.GetValueOrDefault(r.ChannelId) is { IsDM: false } c
            ? L.T("workspace.call.inChannel", ("channel", c.Name)) : L.T("workspace.call.direct");
        ringing = new Notification(L.T("workspace.call.started", ("name", store.NameOf(r.UserId, null))), where,
            NotificationType.Information, TimeSpan.Zero, () => store.StartCall(r.ChannelId, false));
        toasts.Show(ringing);
    }

    void OnRingingStopped()
    {
        if (ringing != null) toasts.Close(ringing);
        ringing = null;
    }
}
