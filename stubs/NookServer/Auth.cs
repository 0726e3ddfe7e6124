// A stand-in for the Nook server: session and password sign-in (/api/session, /api/auth/*).
using System.Text.Json.Nodes;

namespace NookServer;

/// <summary>
/// Login checks email and password and sets a 30-day session cookie, the session route returns the
/// account with its open workspaces, and logout removes the session and deletes the cookie.
/// </summary>
public static class AuthArea
{
    public static void Map(WebApplication app, State state)
    {
        app.MapGet("/api/session", (HttpContext ctx) =>
        {
            if (state.AccountOf(ctx) is not { } a) return State.Error(401, "You are signed out.");
            lock (state.Gate)
                return Results.Json(new
                {
                    Account = a.View(),
                    Workspaces = state.Workspaces.Where(w => w.MemberFor(a.Id) != null && !AdminArea.Closed(state, w)).Select(w => w.Ref()).ToList(),
                }, State.Json);
        });

        app.MapPost("/api/auth/login", (HttpContext ctx, JsonObject body) =>
        {
            var email = (string?)body["email"] ?? "";
            var password = (string?)body["password"] ?? "";
            Account? a;
            lock (state.Gate) a = state.AccountByEmail(email);
            if (a == null || !State.CheckPassword(a, password)) return State.Error(401, "Wrong email or password.");
            ctx.Response.Cookies.Append(State.Cookie, state.NewSession(a.Id), new CookieOptions
            {
                HttpOnly = true, Secure = ctx.Request.IsHttps, SameSite = SameSiteMode.Lax, Path = "/",
                Expires = DateTimeOffset.UtcNow.AddDays(30),
            });
            return Results.Json(new { Ok = true, Account = a.View() }, State.Json);
        });

        // No social sign-in in this stand-in.
        app.MapGet("/api/auth/providers", () => Results.Json(AccountArea.Providers(state), State.Json));

        app.MapPost("/api/auth/logout", (HttpContext ctx) =>
        {
            if (ctx.Request.Cookies[State.Cookie] is { } token)
                lock (state.Gate) state.Sessions.Remove(token);
            ctx.Response.Cookies.Delete(State.Cookie, new CookieOptions { Path = "/" });
            return Results.Json(new { Ok = true }, State.Json);
        });
    }
}
