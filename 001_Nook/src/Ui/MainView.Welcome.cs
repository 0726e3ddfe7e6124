namespace Nook.Ui;

using Avalonia;
using Avalonia.Controls;
using Nook.Core;

public partial class MainView
{
	// The welcome tour, once a run, while the workspace's onboarding says it hasn't been seen
	// (or greets a new member). Waits until the view is in its window, since the tour is modal.
	void MaybeWelcome()
	{
		if (welcomeShown || store.Onboarding is not ({ Welcome: false } or { NewMember: true })) return;
		if (TopLevel.GetTopLevel(this) is not Window)
		{
			AttachedToVisualTree -= WelcomeOnAttach;
			AttachedToVisualTree += WelcomeOnAttach;
			return;
		}
		welcomeShown = true;
		Dialogs.Safe(store, () => Onboarding.ShowWelcome(this, store));
	}

	void WelcomeOnAttach(object? sender, VisualTreeAttachmentEventArgs e)
	{
		AttachedToVisualTree -= WelcomeOnAttach;
		MaybeWelcome();
	}
}
