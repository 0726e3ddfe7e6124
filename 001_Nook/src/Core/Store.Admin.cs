using Nook.Ui;

namespace Nook.Core;

public partial class Store
{
    // Group edits for the workspace admin panel. Each keeps the whole list the server returns and
    // gives "" or the server's problem (e.g. "taken"), so the editor can show it.
    public Task<string> CreateGroup(string handle, string description, List<int> memberIds)
        => GroupCall(Api.Post<GroupList>("/groups", new { handle, description, memberIds }, WorkspaceId));

    public Task<string> RenameGroup(int id, string handle)
        => GroupCall(Api.Patch<GroupList>($"/groups/{id}", new { handle }, WorkspaceId));

    public Task<string> UpdateGroup(int id, string description, List<int> memberIds)
        => GroupCall(Api.Patch<GroupList>($"/groups/{id}", new { description, memberIds }, WorkspaceId));

    public async Task DeleteGroup(int id) => SetGroups((await Api.Delete<GroupList>($"/groups/{id}", WorkspaceId)).Groups);

    async Task<string> GroupCall(Task<GroupList> call)
    {
        try { SetGroups((await call).Groups); return ""; }
        catch (ApiException e) { return e.Message; }
    }
}
