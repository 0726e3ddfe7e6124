// A stand-in for the Nook server: entry point. Start with --urls http://127.0.0.1:5080
NookServer.StubServer.Build(args).Run();
