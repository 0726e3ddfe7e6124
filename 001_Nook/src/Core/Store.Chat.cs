namespace Nook.Core;

public partial class Store
{
    /// <summary>Whether live updates may have been missed: the socket is not connected, so the
    /// periodic poll should reload instead of trusting what it holds.</summary>
    public bool MarkChanged() => !Connected;

    /// <summary>Reloads the workspace from the server, as a reconnect does.</summary>
    public async Task Load()
    {
        try { await LoadBootstrap(); }
        catch (Exception e) { Problem = e.Message; Notify(); }
    }
}
