// A stand-in for the update site (NOOK_UPDATES): /downloads/latest-windows.json names a release file,
// with its real size and SHA-256, and /downloads/{file} serves it. The release is a small file made at
// start (not an installer); its version is the "update-version" setting, 1.0.1 unless set.
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace NookServer;

public class Release
{
    public string Version { get; set; } = "1.0.1";
    public string File => $"NookSetup-{Version}.exe";
    /// <summary>What /downloads/{File} serves (the JSON's hash is of these bytes as they are then).</summary>
    public byte[] Bytes { get; set; } = [];
}

public static class UpdatesArea
{
    static readonly ConditionalWeakTable<State, Release> releases = new();

    public static Release Of(State state) => releases.GetValue(state, _ => new Release());

    public static void Map(WebApplication app, State state)
    {
        var release = Of(state);
        if (app.Configuration["update-version"] is { Length: > 0 } v) release.Version = v;
        release.Bytes = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Range(0, 2000).Select(i => $"Nook {release.Version} stand-in release, line {i}\n")));

        app.MapGet("/downloads/latest-windows.json", () =>
        {
            lock (state.Gate)
                return Results.Json(new { release.File, release.Version, Size = release.Bytes.LongLength, Sha256 = Convert.ToHexString(SHA256.HashData(release.Bytes)).ToLowerInvariant() }, State.Json);
        });

        app.MapGet("/downloads/{file}", (string file) =>
        {
            lock (state.Gate) return file == release.File ? Results.Bytes(release.Bytes, "application/octet-stream") : Results.NotFound();
        });
    }
}
