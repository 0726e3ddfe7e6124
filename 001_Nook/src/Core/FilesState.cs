/*
 * Immutable positional records holding per-channel file folder totals, custom emoji lists and
 * workspace summaries, compared by value.
 */
namespace Nook.Core;

public record FileFolder(int ChannelId, int Count, long Size, long? LastAt);

public record FolderList(List<FileFolder> Folders);

/// <summary>
/// CreatedBy is optional and is null when a caller omits it.
/// </summary>
public record CustomEmoji(string Name, string Url, int? CreatedBy = null);

public record EmojiList(List<CustomEmoji> Emojis);

public record WorkspaceSummary(string Id, string Name, string LogoUrl, string Accent, int Unread, int Mentions);
