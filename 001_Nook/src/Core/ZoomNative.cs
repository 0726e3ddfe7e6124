/*
 * Runs the Zoom meeting SDK inside the process through a native wrapper library that is loaded at
 * run time and bound export by export. Open takes one meeting through these steps: fetch a ticket
 * from the store, initialise the SDK, authenticate with the ticket's signature, then start or
 * join. The SDK reports back through two callbacks that are posted to the UI thread and drive
 * State. State and Current are static and shared by every caller, so only one meeting is tracked
 * at a time. Changed fires on each state change, while Failed carries a localized reason.
 */
using System.Runtime.InteropServices;
using Avalonia.Threading;

namespace Nook.Core;

/// Zoom's own meeting client, run in process through the meeting SDK.
public static class ZoomNative
{
    /// <summary>
    /// Idle becomes Connecting when Open accepts a meeting, becomes InMeeting once the SDK reports
    /// an in-meeting status, and returns to Idle through Finished.
    /// </summary>
    public enum Phase { Idle, Connecting, InMeeting }

    public static Phase State { get; private set; }
    public static ZoomJoin? Current { get; private set; }
    /// <summary>
    /// Raised on every SetState call, even when the phase is unchanged.
    /// </summary>
    public static event Action? Changed;
    public static event Action<ZoomJoin, string>? Failed;  // meeting, why

    // The SDK's meeting state machine (enum MeetingStatus).
    const int StatusIdle = 0, StatusWaitingForHost = 2, StatusInMeeting = 3,
              StatusFailed = 6, StatusEnded = 7, StatusInWaitingRoom = 11;

    /// <summary>
    /// Loads the native library on the first read and caches the answer, so a failed load is not
    /// retried for the life of the process.
    /// </summary>
    public static bool Included
    {
        get
        {
            if (included is null)
            {
                included = Native.Load();
            }
            return included.Value;
        }
    }
    /// <summary>
    /// Null until Included is first read; Cancel and Shutdown read it with GetValueOrDefault, so
    /// they never trigger a load and treat "not loaded yet" as absent.
    /// </summary>
    static bool? included;

    /// <summary>
    /// Starts the SDK once, writes what came of it to the file and shuts it down again.
    /// </summary>
    public static int SelfTest(string file)
    {
        string line;
        // Stays 1 unless init returns 0, so a missing library or a thrown error also yields 1.
        int status = 1;

        try
        {
            if (!Included) { line = "not included"; }
            else
            {
                var init = Native.Init();
                line = $"init={init} version={Native.Version()}";
                // Only a successful init is cleaned up, which leaves the SDK shut down again after
                // the test.
                if (init == 0) { status = 0; Native.Cleanup(); }
            }
        }
        catch (Exception e) { line = "error " + e; }

        // Write errors are swallowed so the returned status still reflects the SDK result.
        try { File.WriteAllText(file, line + "\n"); } catch { }
        return status;
    }

    /// <summary>
    /// Joins a meeting in our own client, with our ticket behind it.
    ///
    /// Zoom's client isn't reentrant, so one meeting at a time; another one is turned away.
    /// </summary>
    public static async Task Open(Store store, ZoomJoin meeting)
    {
        // A second Open for the same meeting number is dropped silently; only a different meeting
        // raises Failed, naming the current topic.
        if (State is not Phase.Idle)
        {
            if (Current?.MeetingNumber != meeting.MeetingNumber)
                Failed?.Invoke(meeting, L.T("app.zoom.alreadyInTopic", ("topic", Current?.Topic ?? L.T("zoom.meeting"))));
            return;
        }

        if (!Included)
        {
            // Nothing wrong with the meeting; that build just doesn't have this SDK in it.
            Failed?.Invoke(meeting, L.T("app.zoom.notIncluded"));
            return;
        }

        // Current and Connecting are set before the first await, so an Open arriving meanwhile
        // finds the SDK busy.
        Current = meeting;
        SetState(Phase.Connecting);

        try
        {
            var ticket = await store.ZoomSdkTicket(meeting);
            // Cancel clears Current while the ticket is fetched; in that case this call quits
            // without touching State, which Cancel already reset.
            if (Current != meeting) return;  // they left while it was going

            // Once the SDK is initialised, Init returns 0 without calling it again, so later
            // meetings reuse the same SDK instance.
            int rc = Native.Init();
            if (rc != 0) { Fail(meeting, L.T("app.zoom.startFailedCode", ("code", rc.ToString()))); return; }

            // Authenticate returns 0 on success and -1 on a timeout or when a newer call
            // supersedes it. When the call could not be started, it returns 1000 plus the start
            // code, and AuthMessage turns each result into text.
            int auth = await Native.Authenticate(ticket.Signature);
            if (Current != meeting) return;
            if (auth != 0) { Fail(meeting, AuthMessage(auth)); return; }

            // The number comes from the ticket, not from the meeting, and must parse as an
            // unsigned 64-bit integer.
            if (!ulong.TryParse(ticket.MeetingNumber, out var number))
                { Fail(meeting, L.T("app.zoom.badNumber")); return; }

            // With a zak for the host the meeting starts; otherwise it's joined as a guest
            // with whatever ticket we have.
            var code = ticket.StartsAsHost
                ? Native.Start(number, ticket.Zak!, ticket.DisplayName)
                : Native.Join(number, meeting.Password, ticket.DisplayName, ticket.Zak, ticket.ObfToken);
            // A zero code only means the request was accepted; the move to InMeeting, or a
            // failure, arrives later through StatusChanged.
            if (code != 0) Fail(meeting, L.T("app.zoom.joinFailedCode", ("code", code.ToString())));
        }
        catch (Exception e) { Fail(meeting, e.Message); }
    }

    /// <summary>
    /// Resets to Idle at once instead of waiting for the SDK's Idle or Ended callback, which then
    /// finds State already Idle and does nothing.
    /// </summary>
    public static void Cancel()
    {
        if (included.GetValueOrDefault() && Native.Status() != StatusIdle) Native.Leave();
        Finished();
    }

    public static void Shutdown()
    {
        if (!included.GetValueOrDefault()) return;
        try
        {
            if (Native.Status() != StatusIdle) Native.Leave();
            Native.Cleanup();
        }
        catch { }
    }

    static void SetState(Phase p) { State = p; Changed?.Invoke(); }
    static void Finished() { Current = null; SetState(Phase.Idle); }
    /// <summary>
    /// Finished runs before Failed is raised, so handlers already see Idle and a retry through Open
    /// is not turned away.
    /// </summary>
    static void Fail(ZoomJoin meeting, string message) { Finished(); Failed?.Invoke(meeting, message); }

    /// <summary>
    /// Runs on the UI thread, posted there by the native status callback; status values other than
    /// those listed are ignored.
    /// </summary>
    static void StatusChanged(int status, int result)
    {
        switch (status)
        {
            // Requiring Current keeps a late callback after Cancel from setting InMeeting with no
            // meeting behind it.
            case StatusInMeeting:
            case StatusWaitingForHost:
            case StatusInWaitingRoom:
                // In a meeting it answers with one of these three depending on the host side.
                if (Current is not null && State != Phase.InMeeting)
                    SetState(Phase.InMeeting);
                break;
            case StatusIdle:
            case StatusEnded:
                if (State != Phase.Idle) Finished();
                break;
            case StatusFailed:
                // A failure with result 0 carries no reason, so the meeting just ends without
                // raising Failed.
                if (Current is { } m && result != 0)
                    Fail(m, MeetingMessage(result));
                else Finished();
                break;
        }
    }

    /// <summary>
    /// Codes come from Authenticate: -1 means no answer within 30 seconds or a superseded wait.
    /// Values from 1000 up fall through to the generic message with their number; for example, a
    /// start code of 5 shows as 1005.
    /// </summary>
    static string AuthMessage(int code) => code switch
    {
        1 or 2 or 11 => L.T("app.zoom.badKey"),
        3 or 4       => L.T("app.zoom.accountNoSdk"),
        6 or 12      => L.T("app.zoom.busy"),
        8 or 9       => L.T("app.zoom.unreachable"),
        10           => L.T("app.zoom.tooOld"),
        -1           => L.T("app.zoom.auth.noAnswer"),
        _            => L.T("app.zoom.auth.otherError", ("code", code.ToString())),
    };

    /// <summary>
    /// Maps the result that comes with a failed status to text; unknown codes are shown by number.
    /// </summary>
    static string MeetingMessage(int code) => code switch
    {
        1 or 2       => L.T("app.zoom.connectFailed"),
        4            => L.T("app.zoom.fail.passcode"),
        6            => L.T("app.zoom.ended"),
        7            => L.T("app.zoom.fail.notStarted"),
        8 or 27      => L.T("app.zoom.noMeeting"),
        9            => L.T("app.zoom.full"),
        10           => L.T("app.zoom.tooOld"),
        12           => L.T("app.zoom.locked"),
        13 or 14     => L.T("app.zoom.beforeHost"),
        16           => L.T("app.zoom.fail.expired"),
        61           => L.T("app.zoom.removed"),
        62 or 63 or 82 or 504 => L.T("app.zoom.fail.notAllowed"),
        64           => L.T("app.zoom.blockedByAdmin"),
        502 or 503 or 505 or 506 => L.T("app.zoom.connectionRejected"),
        _            => L.T("app.zoom.fail.otherError", ("code", code.ToString())),
    };

    static class Native
    {
        /// <summary>
        /// Both DLLs must sit in the application's base directory. A missing export makes GetExport
        /// throw, and that is logged and reported as not loaded.
        /// </summary>
        public static bool Load()
        {
            try
            {
                var dir = AppContext.BaseDirectory;
                var lib = Path.Combine(dir, "nook_zoom.dll");
                if (!File.Exists(lib) || !File.Exists(Path.Combine(dir, "sdk.dll"))) return false;

                var h = NativeLibrary.Load(lib);
                T Get<T>(string name) where T : Delegate =>
                    Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(h, name));
                init = Get<InitFn>("nz_init");
                auth = Get<AuthFn>("nz_auth");
                authResult = Get<IntFn>("nz_auth_result");
                start = Get<StartFn>("nz_start");
                join = Get<JoinFn>("nz_join");
                status = Get<IntFn>("nz_status");
                leave = Get<IntFn>("nz_leave");
                cleanup = Get<IntFn>("nz_cleanup");
                version = Get<VersionFn>("nz_version");
                return true;
            }
            catch (Exception e) { Log($"Zoom SDK didn't load: {e}"); return false; }
        }

        public static int Init()
        {
            // After one success, later calls return 0 without reaching the SDK; a failure leaves
            // the flag clear so the next call tries again.
            if (initialised) return 0;
            var code = init("https://zoom.us", 0, OnAuth, OnStatus);
            if (code == 0) initialised = true;
            else Log($"nz_init failed: {code}");
            return code;
        }

        public static async Task<int> Authenticate(string jwt)
        {
            // A still pending earlier wait is completed with -1, so its caller stops waiting
            // before this call replaces it.
            authWait?.TrySetResult(-1);
            var wait = authWait = new TaskCompletionSource<int>();
            var start = auth(jwt);
            if (start != 0)
            {
                // The callback may still have fired before the call returned.
                authWait = null;
                // A nonzero start can come when the SDK is already authenticated. The stored auth
                // result then reads 0 and counts as success, unless an expiry was reported since.
                if (authResult() == 0 && !authExpired) return 0;
                Log($"SDKAuth failed: {start}");
                return 1000 + start;  // couldn't start the auth call at all
            }
            var done = await Task.WhenAny(wait.Task, Task.Delay(TimeSpan.FromSeconds(30)));
            // Cleared only if no newer Authenticate has replaced the waiter meanwhile.
            if (authWait == wait) authWait = null;
            return done == wait.Task ? wait.Task.Result : -1;
        }

        static TaskCompletionSource<int>? authWait;
        static bool authExpired;

        static void AuthReturned(int result)
        {
            // An expiry result of -2 only marks the session expired and leaves the waiter pending,
            // so the wait ends with a later result or the 30-second timeout.
            if (result == -2) { authExpired = true; return; }
            if (result == 0) authExpired = false;
            authWait?.TrySetResult(result);
        }

        /// <summary>
        /// Kept in static fields so the delegates stay reachable as long as native code holds their
        /// pointers. Each one posts to the UI thread, so the handlers run on the UI thread and
        /// never on the SDK's calling thread.
        /// </summary>
        static readonly AuthCb OnAuth = r => Dispatcher.UIThread.Post(() => AuthReturned(r));
        static readonly MeetingStatusCb OnStatus = (s, r) => Dispatcher.UIThread.Post(() => StatusChanged(s, r));

        public static int Start(ulong number, string zak, string name) => start(number, zak, name);

        /// <summary>
        /// Empty strings are passed as null pointers, so the native side sees an absent password,
        /// zak or token rather than an empty one.
        /// </summary>
        public static int Join(ulong number, string? password, string name, string? zak, string? onBehalfToken)
            => join(number, string.IsNullOrEmpty(password) ? null : password, name,
                   string.IsNullOrEmpty(zak) ? null : zak, string.IsNullOrEmpty(onBehalfToken) ? null : onBehalfToken);

        /// <summary>
        /// The export returns a pointer to a UTF-16 string; a null pointer gives an empty string.
        /// </summary>
        public static string Version() => Marshal.PtrToStringUni(version()) ?? "";

        /// <summary>
        /// Without initialisation the SDK is not asked and Idle is reported.
        /// </summary>
        public static int Status() => initialised ? status() : StatusIdle;

        public static void Leave() { if (initialised) leave(); }

        public static void Cleanup()
        {
            if (!initialised) return;
            // The flag is cleared afterwards so a later Init starts the SDK afresh.
            cleanup();
            initialised = false;
        }

        /// <summary>
        /// Appends a line stamped in universal sortable form to zoom.log in a Nook folder under
        /// local application data; any I/O error is ignored.
        /// </summary>
        static void Log(string text)
        {
            try
            {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Nook");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "zoom.log"), $"{DateTime.Now:u} {text}\n");
            }
            catch { }
        }

        /// <summary>
        /// Assigned by Load; until a successful Load they hold null.
        /// </summary>
        static InitFn init = null!;
        static AuthFn auth = null!;
        static IntFn authResult = null!, status = null!, leave = null!, cleanup = null!;
        static VersionFn version = null!;
        static StartFn start = null!;
        static JoinFn join = null!;
        static bool initialised;

        /// <summary>
        /// All callbacks and exports use the C calling convention and pass strings as UTF-16 wide
        /// strings.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void AuthCb(int result);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void MeetingStatusCb(int status, int result);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int InitFn([MarshalAs(UnmanagedType.LPWStr)] string domain, int enableLog,
            AuthCb onAuth, MeetingStatusCb onStatus);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int AuthFn([MarshalAs(UnmanagedType.LPWStr)] string jwt);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int IntFn();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate nint VersionFn();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int StartFn(ulong meetingNumber,
            [MarshalAs(UnmanagedType.LPWStr)] string zak, [MarshalAs(UnmanagedType.LPWStr)] string userName);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int JoinFn(ulong meetingNumber,
            [MarshalAs(UnmanagedType.LPWStr)] string? password,
            [MarshalAs(UnmanagedType.LPWStr)] string userName,
            [MarshalAs(UnmanagedType.LPWStr)] string? zak,
            [MarshalAs(UnmanagedType.LPWStr)] string? onBehalfToken);

    }

}
