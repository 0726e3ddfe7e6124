namespace Nook.Core;

public record FileInfo(string Id, string Name, long Size, string Type)
{
    /// <summary>
    /// The match is case-sensitive, so "Image/png" does not count as an image.
    /// </summary>
    public bool IsImage => Type.StartsWith("image/");
}

/// <summary>
/// An upload as the files page lists it; CreatedAt is in milliseconds.
/// </summary>
public record FileItem(string Id, string Name, long Size, long CreatedAt, int UserId, int ChannelId,
    int? MessageId, int? ParentId, FileInfo Info);

/// <summary>
/// Next, when set, is fed back as "before" to fetch the following page.
/// </summary>
public record FilePage(List<FileItem> Files, string? Next);
