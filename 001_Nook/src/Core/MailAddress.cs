/*
 * Pairs an optional display name with an email address.
 */
namespace Nook.Core;

public record MailAddress(string Name, string Email)
{
    public string Display => string.IsNullOrEmpty(Name) ? Email : Name;
    /// <summary>
    /// A null or empty Name gives the bare Email; otherwise Name is quoted before the
    /// angle-bracketed Email.
    /// </summary>
    public string Full => string.IsNullOrEmpty(Name) ? Email : $"\"{Name}\" <{Email}>";
}
