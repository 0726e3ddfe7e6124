// A stand-in for the Nook server: builds the app — seed, state, and every area's routes.
namespace NookServer;

public static class StubServer
{
    /// <summary>Builds the app with all routes mapped; seedPath null = seed.json beside the assembly.</summary>
    public static WebApplication Build(string[] args, string? seedPath = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("http://127.0.0.1:5080");
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var state = Seed.Load(seedPath ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
        builder.Services.AddSingleton(state);
        var app = builder.Build();
        app.UseWebSockets();
        AuthArea.Map(app, state);
        WorkspaceArea.Map(app, state);
        MeArea.Map(app, state);
        SocketArea.Map(app, state);
        CalendarArea.Map(app, state);
        TasksArea.Map(app, state);
        FilesArea.Map(app, state);
        MailArea.Map(app, state);
        ChatArea.Map(app, state);
        AccountArea.Map(app, state);
        WorkspacesArea.Map(app, state);
        StatusArea.Map(app, state);
        CallsArea.Map(app, state);
        GifsArea.Map(app, state);
        UpdatesArea.Map(app, state);
        AdminArea.Map(app, state);
        LarkArea.Map(app, state);
        return app;
    }

    /// <summary>The state behind a built app.</summary>
    public static State State(this WebApplication app) => app.Services.GetRequiredService<State>();
}
