using System.Runtime.CompilerServices;
using Avalonia.Threading;
using Microsoft.AspNetCore.Builder;
using Nook.Core;
using NookServer;
using Xunit;

namespace Nook.Tests;

/// <summary>
/// Starts the stub Nook server in-process on 127.0.0.1 with a free port and points the client at
/// it (NOOK_SERVER), with its own settings folder, once for every test in the "stub" collection.
/// </summary>
public sealed class StubFixture : IAsyncLifetime
{
    public const string Email = "ada@nook.test";
    public const string Password = "nook-demo-1";

    public WebApplication Server { get; private set; } = null!;
    public string Url { get; private set; } = "";

    public async Task InitializeAsync()
    {
        // Before any client type reads its folders: the session file and the language choice
        // then live in a folder of this run's own.
        var home = Directory.CreateTempSubdirectory("nook-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        Server = StubServer.Build(["--urls", "http://127.0.0.1:0"]);
        await Server.StartAsync();
        Url = Server.Urls.First();
        Environment.SetEnvironmentVariable("NOOK_SERVER", Url);
    }

    public async Task DisposeAsync() => await Server.DisposeAsync();

    /// <summary>A client with no stored session.</summary>
    public Store NewStore()
    {
        var store = new Store();
        store.Api.ForgetSession();
        return store;
    }

    /// <summary>A client signed in as the seed account, in its workspace.</summary>
    public async Task<Store> SignedIn(string email = Email, string password = Password)
    {
        var store = NewStore();
        await store.SignIn(email, password);
        return store;
    }

    /// <summary>A fresh account with the seed's password; unless told not to be, a member of the
    /// seed workspace and its #general.</summary>
    public string NewAccount(bool member = true)
    {
        var state = Server.State();
        var email = $"p{Guid.NewGuid():N}@nook.test";
        lock (state.Gate)
        {
            var a = new NookServer.Account { Id = state.Accounts.Max(x => x.Id) + 1, Email = email, Name = "Pat " + email[1..5] };
            State.SetPassword(a, Password);
            state.Accounts.Add(a);
            if (member)
            {
                var w = state.Workspace("w1")!;
                var m = new NookServer.Member { Id = state.NextId(), AccountId = a.Id, Email = email, Name = a.Name };
                w.Members.Add(m);
                w.Channels.First(c => c.Name == "general").MemberIds.Add(m.Id);
            }
        }
        return email;
    }

    /// <summary>Waits up to ten seconds for what the server sends to arrive.</summary>
    public static async Task Until(Func<bool> done)
    {
        for (var end = DateTime.Now.AddSeconds(10); !done(); await Task.Delay(50))
            if (DateTime.Now > end) throw new TimeoutException("The change never arrived.");
    }
}

[CollectionDefinition("stub")]
public sealed class StubCollection : ICollectionFixture<StubFixture> { }

/// <summary>The store posts its socket events' work to the UI thread: give the tests one, as the app has.</summary>
static class UiThread
{
    [ModuleInitializer]
    internal static void Start()
    {
        using var owned = new ManualResetEventSlim();
        new Thread(() => { var ui = Dispatcher.UIThread; owned.Set(); ui.MainLoop(CancellationToken.None); }) { IsBackground = true, Name = "ui" }.Start();
        owned.Wait();
    }
}
