/*
 * HTTP client for the server's JSON API. Each typed call builds a path under /api or
 * /api/w/<workspace>. Send then adds the language, turns transport failures and error statuses
 * into ApiException, and deserialises the body. The handler shares Cookies, so the session cookie
 * rides every request. After each successful Send the cookie is written to a per-host file, and
 * the constructor reads it back, so a restart keeps the login.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace Nook.Core;

/** Non-success responses become exceptions carrying the server's human message. */
public class ApiException(int status, string message) : Exception(message)
{
    /// <summary>
    /// This is the HTTP status code, or 0 when no response was received.
    /// </summary>
    public int Status { get; } = status;
}

public class Api
{
    private readonly HttpClient http;
    public Uri Base { get; }
    public CookieContainer Cookies { get; } = new();

    /// <summary>
    /// Each server host gets its own "&lt;host&gt;.session" file in this folder.
    /// </summary>
    private static readonly string Store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Nook");

    public Api()
    {
        // An unset or empty NOOK_SERVER falls back to the built-in address.
        string? custom = Environment.GetEnvironmentVariable("NOOK_SERVER");
        Base = new Uri(string.IsNullOrEmpty(custom) ? "https://app.workspace-server.example" : custom);
        http = new HttpClient(new HttpClientHandler { CookieContainer = Cookies, UseCookies = true })
        {
            BaseAddress = Base,
            Timeout = TimeSpan.FromSeconds(30),
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Nook-Windows/" + (typeof(Api).Assembly.GetName().Version?.ToString(3) ?? "1.0.0"));
        // This runs after the handler is wired to Cookies, so a stored session is sent with the
        // first request.
        LoadCookie();
    }

    /// <summary>
    /// Url("/admin/overview", null) gives "/api/admin/overview", and Url("/files", "w1") gives
    /// "/api/w/w1/files". Both resolve against BaseAddress.
    /// </summary>
    private static string Url(string path, string? workspace) => workspace is null ? "/api" + path : "/api/w/" + workspace + path;

    public async Task<T> Get<T>(string path, string? workspace = null) => await Send<T>(new HttpRequestMessage(HttpMethod.Get, Url(path, workspace)));
    public async Task<T> Post<T>(string path, object body, string? workspace = null) => await Send<T>(new HttpRequestMessage(HttpMethod.Post, Url(path, workspace)) { Content = JsonContent.Create(body, options: Json.Options) });
    public async Task<T> Patch<T>(string path, object body, string? workspace = null) => await Send<T>(new HttpRequestMessage(HttpMethod.Patch, Url(path, workspace)) { Content = JsonContent.Create(body, options: Json.Options) });
    public async Task<T> Delete<T>(string path, string? workspace = null) => await Send<T>(new HttpRequestMessage(HttpMethod.Delete, Url(path, workspace)));

    /// <summary>
    /// The stream goes in as a single multipart part named "file".
    /// </summary>
    public async Task<T> Upload<T>(string path, string workspace, string fileName, Stream data, string contentType)
    {
        var form = new MultipartFormDataContent();
        var file = new StreamContent(data);
        file.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        form.Add(file, "file", fileName);
        return await Send<T>(new HttpRequestMessage(HttpMethod.Post, Url(path, workspace)) { Content = form });
    }

    /** Raw-body upload; the filename rides an escaped header. */
    public async Task<T> UploadRaw<T>(string path, string workspace, string fileName, byte[] data, string contentType)
    {
        var content = new ByteArrayContent(data);
        content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        var req = new HttpRequestMessage(HttpMethod.Post, Url(path, workspace)) { Content = content };
        // The name is percent-encoded so it fits in a header, so "a b.png" is sent as "a%20b.png".
        req.Headers.TryAddWithoutValidation("X-File-Name", Uri.EscapeDataString(fileName));
        return await Send<T>(req);
    }

    public async Task<T> DeleteWith<T>(string path, object body, string? workspace = null) => await Send<T>(new HttpRequestMessage(HttpMethod.Delete, Url(path, workspace)) { Content = JsonContent.Create(body, options: Json.Options) });

    public async Task<T> UploadWith<T>(string path, string workspace, string fileName, Stream data, string contentType, Dictionary<string, string> fields)
    {
        var form = new MultipartFormDataContent();
        // The extra text fields are added before the file part.
        foreach (var (key, value) in fields)
            form.Add(new StringContent(value), key);
        var file = new StreamContent(data);
        file.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        form.Add(file, "file", fileName);
        return await Send<T>(new HttpRequestMessage(HttpMethod.Post, Url(path, workspace)) { Content = form });
    }

    /// <summary>
    /// This bypasses Send, so the path gets no /api prefix, no Accept-Language is set, no cookie is
    /// saved, and failures are not turned into ApiException.
    /// </summary>
    public async Task<byte[]> Bytes(string path) => await http.GetByteArrayAsync(path);

    private async Task<T> Send<T>(HttpRequestMessage req)
    {
        // The server receives the current UI language on every request, so its error messages can
        // match.
        req.Headers.AcceptLanguage.ParseAdd(L.Lang);
        HttpResponseMessage res;
        try
        {
            res = await http.SendAsync(req);
        }
        catch (Exception e)
        {
            // Any send failure, including the 30-second timeout, becomes status 0 with a localized
            // offline message that embeds the original error text.
            throw new ApiException(0, L.T("app.api.offlineDetail", ("error", e.Message)));
        }
        string body = await res.Content.ReadAsStringAsync();
        if (!res.IsSuccessStatusCode)
        {
            string msg;
            try
            {
                // The server's "error" text is used when present. A missing field or a non-JSON
                // body (the catch) falls back to a generic message with the code, such as 502.
                msg = JsonSerializer.Deserialize<ErrorBody>(body, Json.Options)?.Error ?? L.T("lib.api.requestFailed", ("status", ((int)res.StatusCode).ToString()));
            }
            catch
            {
                msg = L.T("lib.api.requestFailed", ("status", ((int)res.StatusCode).ToString()));
            }
            throw new ApiException((int)res.StatusCode, msg);
        }
        // The cookie file is rewritten only after a successful response.
        SaveCookie();
        // With T as bool the body is never parsed, so endpoints with empty or non-JSON bodies can
        // be awaited as bool and yield true.
        if (typeof(T) == typeof(bool)) return (T)(object)true;
        return JsonSerializer.Deserialize<T>(body, Json.Options)!;
    }

    // ---- session persistence ----

    public string? SessionCookie => Cookies.GetCookies(Base).Cast<Cookie>().FirstOrDefault(c => c.Name == "nook_session")?.Value;

    private void SaveCookie()
    {
        string? val = SessionCookie;
        // With no session cookie nothing is written, so any existing file stays.
        if (val is null) return;
        Directory.CreateDirectory(Store);
        byte[] bytes = Encoding.UTF8.GetBytes(val);
        // CurrentUser scope means only the same Windows user can decrypt the file. On other
        // systems the cookie is stored as plain UTF-8.
        if (OperatingSystem.IsWindows()) bytes = System.Security.Cryptography.ProtectedData.Protect(bytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        File.WriteAllBytes(Path.Combine(Store, Base.Host + ".session"), bytes);
    }

    private void LoadCookie()
    {
        // Any failure, such as a missing folder or failed decryption, is swallowed, and the client
        // starts with no session.
        try
        {
            string p = Path.Combine(Store, Base.Host + ".session");
            if (!File.Exists(p)) return;
            byte[] bytes = File.ReadAllBytes(p);
            if (OperatingSystem.IsWindows()) bytes = System.Security.Cryptography.ProtectedData.Unprotect(bytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            // Path "/" makes the restored cookie apply to every path on the host.
            Cookies.Add(Base, new Cookie("nook_session", Encoding.UTF8.GetString(bytes), "/"));
        }
        catch { }
    }

    public void ForgetSession()
    {
        // A failed delete is ignored, and expiring the in-memory cookies still ends the session
        // for this process.
        try { File.Delete(Path.Combine(Store, Base.Host + ".session")); } catch { }
        foreach (Cookie c in Cookies.GetCookies(Base)) c.Expired = true;
    }
}
