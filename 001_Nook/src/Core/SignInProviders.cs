namespace Nook.Core
{
    /// <summary>
    /// Which social sign-in buttons this build offers.
    /// </summary>
    public record SignInProviders(bool Google, bool Apple);
}
