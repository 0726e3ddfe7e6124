/*
 * Reads a JSON manifest from the update site and, when its version is newer than the running
 * assembly, stores it in Available and raises Changed on the UI thread. Start runs one check at
 * once and then another every four hours. Install acts only on what a check has stored in
 * Available. It downloads the chosen file into memory while reporting progress, and checks its
 * SHA-256. It then writes the file to the temp folder, hands cmd.exe a command that runs the
 * installer and relaunches the app, and exits this process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace Nook.Core
{
    /// <summary>
    /// "Is there a new version" + install check, pointed at the
    /// downloads/latest-windows.json manifest.
    /// </summary>
    public class Updater
    {
        /// <summary>One entry of the manifest. <paramref name="Setup"/> is the installer;
        /// when present it is preferred, otherwise the single file is used.</summary>
        public record Latest(string File, string Version, long Size, string Sha256, Download Setup = null);

        /// <summary>
        /// File is a path under /downloads/ on the site. Size is used only when the response has no
        /// Content-Length.
        /// </summary>
        public record Download(string File, long Size, string Sha256);

        public static Updater Shared { get; } = new Updater();

        /// <summary>
        /// One client serves both the manifest check and the download, so the ten-minute timeout
        /// has to cover a whole installer download.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

        private DispatcherTimer timer;

        public Latest Available { get; private set; }

        public event Action Changed;

        /// <summary>The running version, read from the assembly.</summary>
        public static Version Current => typeof(Updater).Assembly.GetName().Version ?? new Version(1, 0, 0);

        /// <summary>`NOOK_UPDATES=http://127.0.0.1:8000` points the client at a local site for testing.</summary>
        private static Uri Site
        {
            get
            {
                string overrideSite = Environment.GetEnvironmentVariable("NOOK_UPDATES");
                // An unset or empty NOOK_UPDATES selects the default site; any other value must be
                // an absolute URI, or the Uri constructor throws.
                return new Uri(string.IsNullOrEmpty(overrideSite) ? "https://updates.example" : overrideSite);
            }
        }

        public void Start()
        {
            Check();
            // A long-running session re-checks every 4 hours, not just at launch.
            timer = new DispatcherTimer { Interval = TimeSpan.FromHours(4) };
            timer.Tick += (_, _) => { Check(); };
            timer.Start();
        }

        public async Task Check()
        {
            try
            {
                // Any failure here, from the network or from bad JSON, falls into the empty catch
                // and leaves Available as it was.
                string json = await Http.GetStringAsync(new Uri(Site, "/downloads/latest-windows.json"));
                Latest latest = JsonSerializer.Deserialize<Latest>(json, Json.Options);
                // Only a strictly greater version counts: a manifest 1.2.0 against Current 1.2.0
                // changes nothing, and an unparsable version string is ignored.
                if (latest != null && Version.TryParse(latest.Version, out Version version) && version > Current)
                {
                    Available = latest;
                    // After the await this code may run off the UI thread, so Changed is posted to
                    // the dispatcher for handlers that touch the UI.
                    Dispatcher.UIThread.Post(() => Changed?.Invoke());
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Download the installer, verify its sha256, then run it silently through cmd.exe,
        /// restart the app afterwards and exit this process. `progress` streams status text,
        /// `fraction` drives a progress bar (0...1) while the download is going.
        /// </summary>
        public async Task<string> Install(Action<string> progress, Action<double> fraction = null)
        {
            Latest latest = Available;
            if (latest == null)
            {
                // Null means nothing was attempted; every other outcome except a successful launch
                // returns a localized message.
                return null;
            }
            try
            {
                progress(L.T("app.updater.downloading"));
                // Setup is used when it names a file; otherwise the manifest's top-level File,
                // Size and Sha256 form the download.
                Download download = latest.Setup != null && !string.IsNullOrEmpty(latest.Setup.File)
                    ? latest.Setup
                    : new Download(latest.File, latest.Size, latest.Sha256);
                string fileName = Path.GetFileName(download.File);
                // The name is placed inside a cmd.exe command line below, so names with characters
                // cmd treats specially are refused.
                if (fileName.IndexOfAny(new[] { '"', '&', '|', '<', '>', '^', '%' }) >= 0)
                {
                    return L.T("app.updater.damaged");
                }
                string path = Path.Combine(Path.GetTempPath(), fileName);

                byte[] bytes;
                using (HttpResponseMessage res = await Http.GetAsync(new Uri(Site, "/downloads/" + download.File), HttpCompletionOption.ResponseHeadersRead))
                {
                    res.EnsureSuccessStatusCode();
                    // Content-Length comes first, then the manifest size; a total of 0 means no
                    // percentage is ever shown.
                    long total = res.Content.Headers.ContentLength ?? (download.Size > 0 ? download.Size : 0);
                    await using (Stream src = await res.Content.ReadAsStreamAsync())
                    using (var buf = new MemoryStream(total > 0 ? (int)Math.Min(total, int.MaxValue) : 0))
                    {
                        byte[] chunk = new byte[81920];
                        long done = 0;
                        int lastShown = -1;
                        int read;
                        while ((read = await src.ReadAsync(chunk)) > 0)
                        {
                            buf.Write(chunk, 0, read);
                            done += read;
                            if (total > 0)
                            {
                                // Progress is posted only when the whole percent changes, so there
                                // are at most 101 posts: 40 MB done of 80 MB gives 50.
                                int pct = (int)(done * 100 / total);
                                if (pct != lastShown)
                                {
                                    lastShown = pct;
                                    double frac = (double)done / total;
                                    string text = L.T("app.updater.downloadingProgress",
                                        ("percent", pct),
                                        ("done", (done / 1048576.0).ToString("0")),
                                        ("total", (total / 1048576.0).ToString("0")));
                                    Dispatcher.UIThread.Post(() =>
                                    {
                                        progress(text);
                                        fraction?.Invoke(frac);
                                    });
                                }
                            }
                        }
                        // The whole file stays in memory, so nothing reaches disk before the hash
                        // matches.
                        bytes = buf.ToArray();
                    }
                }
                // The progress already posted lands before the outcome, so it can't write over it.
                await Dispatcher.UIThread.InvokeAsync(() => { });

                // HashData's hex is uppercase, so the comparison ignores case to accept a
                // lowercase manifest hash.
                if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(download.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    return L.T("app.updater.damaged");
                }
                // The download and its hash check run anywhere; only the installer needs Windows.
                if (!OperatingSystem.IsWindows())
                {
                    return L.T("app.updater.windowsOnly");
                }
                // This overwrites any temp file of the same name.
                await File.WriteAllBytesAsync(path, bytes);

                progress(L.T("app.updater.installing"));
                string appPath = Environment.ProcessPath ?? "";
                string installCommand;
                if (download.File.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    // An app running from under LocalAppData gets a per-user install; any other
                    // location gets an all-users install.
                    string scope = appPath.StartsWith(localAppData, StringComparison.OrdinalIgnoreCase) ? "/CURRENTUSER" : "/ALLUSERS";
                    installCommand = "\"" + path + "\" /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /NOOKUPDATE=1 " + scope;
                }
                else
                {
                    installCommand = "msiexec /i \"" + path + "\" /passive /norestart NOOK_UPDATE=1";
                }
                // With /s, cmd strips only the outer quotes, so the quoted paths inside survive.
                // The & runs start, which relaunches the app, once the installer command has
                // finished.
                Process.Start(new ProcessStartInfo("cmd.exe", $"/s /c \"{installCommand} & start \"\" \"{appPath}\"\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false
                });
                // The process exits right after the launch, so the return below is not reached
                // when the launch succeeds.
                Environment.Exit(0);
                return null;
            }
            catch (Exception error)
            {
                // Any exception from the download, the hash check, the file write or the launch
                // becomes a localized message that includes its text.
                return L.T("app.updater.failed", ("error", error.Message));
            }
        }
    }
}
