/*
 * Immutable records that group the data a client receives at startup, plus a thread page and a
 * file wrapper.
 */
using System.Collections.Generic;

namespace Nook.Core;

public record Bot(int Id, string Name, string Icon);

public record UserGroup(
    int Id,
    string Handle,
    string Name,
    List<int> MemberIds);

public record GifConfig(
    string Key,
    string CustomerId);

/// <summary>
/// The last six parameters default to null when omitted, so consumers must null-check those lists
/// before iterating; NotificationsUnread is nullable too.
/// </summary>
public record Bootstrap(
    User Me,
    WorkspaceInfo Workspace,
    List<User> Users,
    List<Channel> Channels,
    List<int> OnlineIds,
    List<Bot> Bots,
    int? NotificationsUnread,
    GifConfig Gifs,
    List<UserGroup> Groups,
    OnboardingState? Onboarding = null,
    List<CallState>? Calls = null,
    List<int>? SavedIds = null,
    List<CustomEmoji>? CustomEmojis = null,
    List<ScheduledItem>? Scheduled = null,
    List<ReminderItem>? Reminders = null);

public record ThreadPage(Message Parent, List<Message> Replies);

public record FileEnvelope(FileInfo File);
