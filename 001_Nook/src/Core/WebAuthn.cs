/*
 * Drives the Windows WebAuthn API through P/Invoke to sign in with a passkey and to register a new
 * one. Each public flow asks the server for options, builds the clientDataJSON locally, and runs
 * the blocking native call on a thread-pool thread. The result is reshaped into a
 * JSON-serialisable dictionary of base64url fields and posted back along with the server's
 * challengeId. Native memory is allocated per call and released in finally blocks, including the
 * result that webauthn.dll returns.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Nook.Core;

public static class WebAuthn
{
    /// <summary>
    /// Either of these two results is reported as a user cancellation by Failure, not as an error.
    /// </summary>
    const int UserCancelled = unchecked((int)0x8009_0036);
    const int NotAllowed = unchecked((int)0x8007_04C7);

    [DllImport("webauthn.dll")]
    static extern uint WebAuthNGetApiVersionNumber();

    [DllImport("webauthn.dll")]
    static extern int WebAuthNAuthenticatorMakeCredential(
        IntPtr hWnd, ref RpInfo rp, ref UserInfo user,
        ref CoseParams pubKeyCredParams, ref ClientData clientData,
        ref MakeOptions options, out IntPtr attestation);

    [DllImport("webauthn.dll")]
    static extern int WebAuthNAuthenticatorGetAssertion(
        IntPtr hWnd, [MarshalAs(UnmanagedType.LPWStr)] string rpId,
        ref ClientData clientData, ref GetOptions options, out IntPtr assertion);

    [DllImport("webauthn.dll")]
    static extern void WebAuthNFreeCredentialAttestation(IntPtr attestation);

    [DllImport("webauthn.dll")]
    static extern void WebAuthNFreeAssertion(IntPtr assertion);

    [DllImport("webauthn.dll")]
    static extern IntPtr WebAuthNGetErrorName(int hr);

    // ---- host-called API ---------------------------------------------------

    static uint ApiVersion
    {
        // Reports 0 when not on Windows or when the native call throws for any reason, so
        // Available can be read on any platform without throwing.
        get
        {
            if (!OperatingSystem.IsWindows()) return 0;
            try { return WebAuthNGetApiVersionNumber(); } catch { return 0; }
        }
    }

    public static bool Available => ApiVersion >= 1;

    /// <summary>
    /// Base64url without padding: bytes FB FF give "+/8=", which becomes "-_8".
    /// </summary>
    public static string Encode(byte[] d) =>
        Convert.ToBase64String(d).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    /// <summary>
    /// Reverses Encode by restoring the standard alphabet and padding to a multiple of four, so
    /// "-_8" becomes "+/8=". Bad input is reported as an ApiException with code 0 rather than a
    /// FormatException.
    /// </summary>
    public static byte[] Decode(string s)
    {
        var pad = s.Replace('-', '+').Replace('_', '/');
        while (pad.Length % 4 != 0) pad += "=";
        try { return Convert.FromBase64String(pad); }
        catch { throw new ApiException(0, L.T("app.error.badData")); }
    }

    /// <summary>
    /// Copies n bytes from native memory into a new managed array. When n is zero the result is
    /// empty, and a null pointer leaves the array zero-filled.
    /// </summary>
    static byte[] Copy(IntPtr p, uint n)
    {
        var b = new byte[n];
        if (n > 0 && p != IntPtr.Zero) Marshal.Copy(p, b, 0, (int)n);
        return b;
    }

    static string Origin(Uri server, string rpId)
    {
        // The relying party is either this host or its registrable parent; any
        // other relying party is refused. Reconstruct that exact origin so the
        // assertion's clientDataJSON matches what the server expects.
        if (rpId == server.Host || rpId == "localhost") return server.Scheme + "://" + rpId + (server.IsDefaultPort ? "" : ":" + server.Port);
        if (server.HostNameType != UriHostNameType.Dns || !rpId.Contains('.')
            || !server.Host.EndsWith("." + rpId, StringComparison.OrdinalIgnoreCase))
            throw new ApiException(0, L.T("app.error.badData"));
        return "https://" + rpId;
    }

    /// <summary>
    /// The bytes built here are both handed to the authenticator for hashing and returned as
    /// clientDataJSON, so the server sees exactly what was signed.
    /// </summary>
    static byte[] ClientDataJson(string type, string challenge, string origin) =>
        System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["type"] = type,
            ["challenge"] = challenge,
            ["origin"] = origin,
            ["crossOrigin"] = false,
        }));

    /// <summary>
    /// Cancellation yields code -1 so callers can tell it apart from failures, which use code 0.
    /// Any other failure gets the localized fallback text, plus the native error name in
    /// parentheses when that lookup succeeds.
    /// </summary>
    static Exception Failure(int hr, string fallbackKey)
    {
        if (hr == UserCancelled || hr == NotAllowed) return new ApiException(-1, L.T("app.common.cancelled"));
        string? name = null;
        try { name = Marshal.PtrToStringUni(WebAuthNGetErrorName(hr)); } catch { }
        return new ApiException(0, L.T(fallbackKey) + (string.IsNullOrEmpty(name) ? "" : " (" + name + ")"));
    }

    /// <summary>
    /// Carries the values that Add parses on the calling thread into MakeCredential, which runs on
    /// a worker thread.
    /// </summary>
    record MakeRequest(
        string RpId, string RpName, byte[] UserId, string UserName, string DisplayName,
        List<int> Algs, List<byte[]> Exclude);

    // ---- sign in -----------------------------------------------------------

    public static async Task SignIn(Api api, IntPtr window)
    {
        // The "options" object supplies the challenge and an optional rpId, which falls back to
        // the API host. The challengeId from the same response must be echoed to
        // /auth/passkey/verify.
        var options = await api.Post<JsonElement>("/auth/passkey/options", new { })!;
        var data = options.GetProperty("options");
        var challenge = data.GetProperty("challenge").GetString() ?? "";
        var rpId = data.TryGetProperty("rpId", out var rpEl) ? rpEl.GetString() ?? api.Base.Host : api.Base.Host;
        var clientJson = ClientDataJson("webauthn.get", challenge, Origin(api.Base, rpId));

        // The native call blocks while the system dialog is open, so it is moved off the calling
        // thread.
        var response = await Task.Run(() => GetAssertion(window, rpId, clientJson));
        await api.Post<JsonElement>("/auth/passkey/verify", new
        {
            challengeId = options.GetProperty("challengeId").GetString(),
            response,
        })!;
    }

    /// <summary>
    /// Returns the assertion as a dictionary with base64url fields. id and rawId are the same
    /// value, and userHandle is null when the authenticator returned no user id.
    /// </summary>
    static object GetAssertion(IntPtr window, string rpId, byte[] clientJson)
    {
        // clientJson and the hash algorithm name must stay at fixed native addresses for the
        // duration of the call. The outer finally frees both whether or not the call succeeds.
        var pin = Marshal.AllocHGlobal(clientJson.Length);
        var alg = Marshal.StringToHGlobalUni("SHA-256");
        try
        {
            Marshal.Copy(clientJson, 0, pin, clientJson.Length);
            var client = new ClientData { Version = 1, Length = (uint)clientJson.Length, Json = pin, HashAlg = alg };
            // Allow stays at its default, a zero count and a null list.
            var options = new GetOptions { Version = 1, Timeout = 120000, Attachment = 0, UserVerification = 2 };

            int hr = WebAuthNAuthenticatorGetAssertion(window, rpId, ref client, ref options, out var pointer);
            // A success code with a null pointer is also treated as failure, so the struct is
            // never read from address zero.
            if (hr != 0 || pointer == IntPtr.Zero) throw Failure(hr, "app.auth.noPasskeyChosen");
            try
            {
                // Every field is copied into managed arrays before the finally block frees the
                // native assertion that the pointers refer to.
                var a = Marshal.PtrToStructure<Assertion>(pointer);
                var rawId = Encode(Copy(a.Credential.Id, a.Credential.IdLength));
                return new Dictionary<string, object?>
                {
                    ["id"] = rawId,
                    ["rawId"] = rawId,
                    ["type"] = "public-key",
                    ["clientExtensionResults"] = new Dictionary<string, object?>(),
                    ["response"] = new Dictionary<string, object?>
                    {
                        ["clientDataJSON"] = Encode(clientJson),
                        ["authenticatorData"] = Encode(Copy(a.AuthData, a.AuthDataLength)),
                        ["signature"] = Encode(Copy(a.Signature, a.SignatureLength)),
                        ["userHandle"] = a.UserIdLength > 0 ? Encode(Copy(a.UserId, a.UserIdLength)) : null,
                    },
                };
            }
            finally { WebAuthNFreeAssertion(pointer); }
        }
        finally { Marshal.FreeHGlobal(pin); Marshal.FreeHGlobal(alg); }
    }

    // ---- add a passkey -----------------------------------------------------

    public static async Task Add(Api api, IntPtr window)
    {
        // The call fails early unless the options carry a user object. A missing rp or challenge
        // makes GetProperty throw.
        var options = await api.Post<JsonElement>("/account/passkeys/options", new { })!;
        var data = options.GetProperty("options");

        if (!data.TryGetProperty("user", out var userEl)) throw new ApiException(0, L.T("app.auth.passkeyNotAdded"));
        var rp = data.GetProperty("rp");
        string rpId = rp.TryGetProperty("id", out var rpIdEl) ? rpIdEl.GetString() ?? api.Base.Host : api.Base.Host;
        var challenge = data.GetProperty("challenge").GetString() ?? "";

        // If the server lists no algorithms, the call falls back to these two COSE identifiers.
        // Each excluded id arrives as base64url and is decoded to raw bytes.
        var algs = data.TryGetProperty("pubKeyCredParams", out var algsEl)
            ? algsEl.EnumerateArray().Select(x => x.GetProperty("alg").GetInt32()).ToList()
            : [-7, -257];
        var exclude = data.TryGetProperty("excludeCredentials", out var exEl)
            ? exEl.EnumerateArray().Select(x => Decode(x.GetProperty("id").GetString() ?? "")).ToList()
            : [];

        var clientJson = ClientDataJson("webauthn.create", challenge, Origin(api.Base, rpId));
        // The relying-party name falls back to "Nook". An empty display name is replaced by the
        // user name later, in MakeCredential.
        var request = new MakeRequest(
            rpId,
            rp.TryGetProperty("name", out var rpNameEl) ? rpNameEl.GetString() ?? "Nook" : "Nook",
            Decode(userEl.GetProperty("id").GetString() ?? ""),
            userEl.GetProperty("name").GetString() ?? "",
            userEl.TryGetProperty("displayName", out var dnEl) ? dnEl.GetString() ?? "" : "",
            algs, exclude);

        var response = await Task.Run(() => MakeCredential(window, request, clientJson));
        // The passkey is registered under this computer's name.
        await api.Post<JsonElement>("/account/passkeys", new
        {
            challengeId = options.GetProperty("challengeId").GetString(),
            response,
            name = Environment.MachineName,
        })!;
    }

    /// <summary>
    /// Every unmanaged allocation passes through Str, Buf or Arr. These record it in free, and the
    /// outer finally releases the whole list whether the call succeeds or throws.
    /// </summary>
    static object MakeCredential(IntPtr window, MakeRequest q, byte[] clientJson)
    {
        var free = new List<IntPtr>();
        IntPtr Str(string s) { var p = Marshal.StringToHGlobalUni(s); free.Add(p); return p; }
        // At least one byte is allocated, so an empty array still gets a real pointer.
        IntPtr Buf(byte[] b) { var p = Marshal.AllocHGlobal(Math.Max(1, b.Length)); free.Add(p); Marshal.Copy(b, 0, p, b.Length); return p; }
        // Writes the structs back to back at a stride of Marshal.SizeOf, forming a native array.
        // fDeleteOld is false because the memory is fresh.
        IntPtr Arr<T>(IReadOnlyList<T> items) where T : struct
        {
            int size = Marshal.SizeOf<T>();
            var p = Marshal.AllocHGlobal(Math.Max(1, size * items.Count));
            free.Add(p);
            for (int i = 0; i < items.Count; i++) Marshal.StructureToPtr(items[i], p + i * size, false);
            return p;
        }

        try
        {
            // One native "public-key" string is shared by every CoseParam and excluded Credential.
            var publicKey = Str("public-key");

            var rp = new RpInfo { Version = 1, Id = Str(q.RpId), Name = Str(q.RpName) };
            var user = new UserInfo
            {
                Version = 1, IdLength = (uint)q.UserId.Length, Id = Buf(q.UserId),
                Name = Str(q.UserName), DisplayName = Str(q.DisplayName.Length > 0 ? q.DisplayName : q.UserName),
            };

            var algItems = q.Algs.Select(a => new CoseParam { Version = 1, Type = publicKey, Alg = a }).ToList();
            var coseParams = new CoseParams { Count = (uint)algItems.Count, Params = Arr(algItems) };

            var client = new ClientData { Version = 1, Length = (uint)clientJson.Length, Json = Buf(clientJson), HashAlg = Str("SHA-256") };

            var excludeItems = q.Exclude.Select(id => new Credential { Version = 1, IdLength = (uint)id.Length, Id = Buf(id), Type = publicKey }).ToList();

            // Chooses the options struct version from the API version: 3 or higher gives 4, 2
            // gives 3, and anything lower gives 1.
            uint api = ApiVersion;
            var options = new MakeOptions
            {
                Version = api >= 3 ? 4u : api >= 2 ? 3u : 1u,
                Timeout = 120000,
                Exclude = new Credentials { Count = (uint)excludeItems.Count, List = Arr(excludeItems) },
                Attachment = 0,                      // either a platform or a roaming key
                RequireResidentKey = 1,              // TRUE — a discoverable credential
                UserVerification = 2,
                Attestation = 1,
                Flags = 0,
                PreferResidentKey = 1,
            };

            int hr = WebAuthNAuthenticatorMakeCredential(window, ref rp, ref user, ref coseParams, ref client, ref options, out var pointer);
            if (hr != 0 || pointer == IntPtr.Zero) throw Failure(hr, "app.auth.noPasskeyMade");
            try
            {
                // Only the leading fields are read through the base layout. Later fields are read
                // only when Version allows.
                var a = Marshal.PtrToStructure<Attestation>(pointer);
                var rawId = Encode(Copy(a.CredentialId, a.CredentialIdLength));

                var transports = new List<string>();
                if (a.Version >= 3)
                {
                    // UsedTransport is read at its offset in the extended layout, and only when
                    // Version is 3 or more. Example: a mask of 0x21 yields usb and hybrid.
                    int mask = Marshal.ReadInt32(pointer, (int)Marshal.OffsetOf<AttestationV3>("UsedTransport"));
                    if ((mask & 0x1) != 0) transports.Add("usb");
                    if ((mask & 0x2) != 0) transports.Add("nfc");
                    if ((mask & 0x4) != 0) transports.Add("ble");
                    if ((mask & 0x10) != 0) transports.Add("internal");
                    if ((mask & 0x20) != 0) transports.Add("hybrid");
                }
                // When no transport is known, internal and hybrid are reported.
                if (transports.Count == 0) transports.AddRange(["internal", "hybrid"]);

                return new Dictionary<string, object?>
                {
                    ["id"] = rawId,
                    ["rawId"] = rawId,
                    ["type"] = "public-key",
                    ["clientExtensionResults"] = new Dictionary<string, object?>(),
                    ["response"] = new Dictionary<string, object?>
                    {
                        ["clientDataJSON"] = Encode(clientJson),
                        ["attestationObject"] = Encode(Copy(a.Object, a.ObjectLength)),
                        ["transports"] = transports,
                    },
                };
            }
            finally { WebAuthNFreeCredentialAttestation(pointer); }
        }
        finally { foreach (var p in free) Marshal.FreeHGlobal(p); }
    }

    // ---- structs (layout-compatible with webauthn.dll) ---------------------

    [StructLayout(LayoutKind.Sequential)] struct RpInfo { public uint Version; public IntPtr Id, Name, Icon; }
    /// <summary>
    /// Fields are sequential and must match the native order. Icon pointers are left zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct UserInfo { public uint Version; public uint IdLength; public IntPtr Id, Name, Icon, DisplayName; }
    [StructLayout(LayoutKind.Sequential)] struct CoseParam { public uint Version; public IntPtr Type; public int Alg; }
    [StructLayout(LayoutKind.Sequential)] struct CoseParams { public uint Count; public IntPtr Params; }
    [StructLayout(LayoutKind.Sequential)] struct Credential { public uint Version; public uint IdLength; public IntPtr Id, Type; }
    [StructLayout(LayoutKind.Sequential)] struct Credentials { public uint Count; public IntPtr List; }
    [StructLayout(LayoutKind.Sequential)] struct Extensions { public uint Count; public IntPtr List; }
    [StructLayout(LayoutKind.Sequential)] struct ClientData { public uint Version; public uint Length; public IntPtr Json; public IntPtr HashAlg; }

    [StructLayout(LayoutKind.Sequential)]
    struct MakeOptions
    {
        /// <summary>
        /// Exclude and ExcludeList both exist in this layout, and only Exclude is filled in here.
        /// </summary>
        public uint Version; public uint Timeout; public Credentials Exclude; public Extensions Extensions;
        public uint Attachment; public int RequireResidentKey; public uint UserVerification;
        public uint Attestation; public uint Flags; public IntPtr CancellationId; public IntPtr ExcludeList;
        public uint EnterpriseAttestation; public uint LargeBlobSupport; public int PreferResidentKey;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct GetOptions
    {
        public uint Version; public uint Timeout; public Credentials Allow; public Extensions Extensions;
        public uint Attachment; public uint UserVerification; public uint Flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct Assertion
    {
        /// <summary>
        /// Credential is embedded by value, so its Id and IdLength give the credential id directly.
        /// </summary>
        public uint Version; public uint AuthDataLength; public IntPtr AuthData;
        public uint SignatureLength; public IntPtr Signature; public Credential Credential;
        public uint UserIdLength; public IntPtr UserId;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct Attestation
    {
        public uint Version; public IntPtr FormatType;
        public uint AuthDataLength; public IntPtr AuthData;
        public uint AttestationLength; public IntPtr AttestationData;
        public uint DecodeType; public IntPtr Decode;
        public uint ObjectLength; public IntPtr Object;
        public uint CredentialIdLength; public IntPtr CredentialId;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct AttestationV3
    {
        /// <summary>
        /// Extends the base layout with extensions and UsedTransport, and is used only for offset
        /// lookup.
        /// </summary>
        public Attestation V1; public Extensions Extensions; public uint UsedTransport;
    }
}
