// A stand-in for the Nook server: reads the seed file (accounts, workspaces, members, channels) into a State.
using System.Text.Json;

namespace NookServer;

public static class Seed
{
    record SeedAccount(string Email, string Name, string? Password, bool? PlatformAdmin);
    record SeedMember(string Email, string? Role, string? Title, string? TimeZone);
    record SeedChannel(string Name, string? Kind, string? Topic, bool? IsDefault, List<string>? Members);
    record SeedWorkspace(string Id, string Name, string Slug, string? Accent, List<SeedMember>? Members, List<SeedChannel>? Channels);
    record SeedFile(List<SeedAccount>? Accounts, List<SeedWorkspace>? Workspaces);

    public static State Load(string path)
    {
        var seed = JsonSerializer.Deserialize<SeedFile>(File.ReadAllText(path), State.Json)
            ?? throw new InvalidDataException("Empty seed file: " + path);
        var state = new State();
        foreach (var s in seed.Accounts ?? [])
        {
            var a = new Account { Id = state.Accounts.Count + 1, Email = s.Email, Name = s.Name, PlatformAdmin = s.PlatformAdmin };
            if (s.Password != null) State.SetPassword(a, s.Password);
            state.Accounts.Add(a);
        }
        foreach (var sw in seed.Workspaces ?? [])
        {
            var w = new Workspace { Id = sw.Id, Name = sw.Name, Slug = sw.Slug, Accent = sw.Accent ?? "#4f6bed" };
            foreach (var sm in sw.Members ?? [])
            {
                var a = state.AccountByEmail(sm.Email) ?? throw new InvalidDataException("Seed member without account: " + sm.Email);
                w.Members.Add(new Member
                {
                    Id = state.NextId(), AccountId = a.Id, Email = a.Email, Name = a.Name,
                    Role = sm.Role ?? "member", Title = sm.Title ?? "", TimeZone = sm.TimeZone,
                });
            }
            foreach (var sc in sw.Channels ?? [])
                w.Channels.Add(new Channel
                {
                    Id = state.NextId(), Name = sc.Name, Kind = sc.Kind ?? "public", Topic = sc.Topic, IsDefault = sc.IsDefault,
                    CreatedAt = State.Now, CreatedBy = w.Members.FirstOrDefault()?.Id,
                    MemberIds = (sc.Members ?? []).Select(e => w.Members.First(m => string.Equals(m.Email, e, StringComparison.OrdinalIgnoreCase)).Id).ToList(),
                });
            state.Workspaces.Add(w);
        }
        return state;
    }
}
