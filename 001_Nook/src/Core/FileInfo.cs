namespace Nook.Core;

public record FileInfo(string Id, string Name, long Size, string Type)
{
    /// <summary>
    /// The match is case-sensitive, so "Image/png" does not count as an image.
    /// </summary>
    public bool IsImage => Type.StartsWith("image/");
}
