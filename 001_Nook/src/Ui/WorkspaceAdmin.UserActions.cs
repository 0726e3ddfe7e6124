/*
 * Per-user admin actions for a workspace page. The rename, email, disable and role actions send a
 * PATCH for the user, scoped by Wid, inside Run along with the page's note block. Each then stores
 * the returned user through PutUser, so the local copy matches the server's. Rename, email and
 * disable also call redraw; delete hands off to DeletePerson, and merge goes through a dialog.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Nook.Core;

namespace Nook.Ui;

public static partial class WorkspaceAdmin
{
    sealed partial class Page
    {
        public async Task RenameUser(object? s,RoutedEventArgs e,User u,TextBlock note,Action redraw)
        {
            var n=await MessageActions.Prompt(win,$"{L.T("mail.view.renameFolder",("name",u.Name))}\n{L.T("app.admin.renameHint")}",u.Name);
            // A cancelled prompt (null) or a blank or whitespace-only answer sends no request;
            // otherwise the trimmed name is sent.
            if (n is not null && n.Trim().Length>0)
                await Run(note,async()=>
                {
                    var env=await store.Api.Patch<UserEnvelope>($"/users/{u.Id}",new{name=n.Trim()},Wid);
                    store.PutUser(env.User); redraw();
                });
        }

        public async Task ToggleDisabled(object? s,RoutedEventArgs e,User u,bool off,TextBlock note,Action redraw)
        {
            await Run(note,async()=>
            {
                var st=store;
                // The flag sent is the negation of off, so off true sends disabled false and off
                // false sends disabled true.
                var env=await store.Api.Patch<UserEnvelope>($"/users/{u.Id}",new{disabled=!off},Wid);
                st.PutUser(env.User); redraw();
            });
        }

        public async Task SetEmail(object? s,RoutedEventArgs e,User u,TextBlock note,Action redraw)
        {
            var em=await MessageActions.Prompt(win,L.T("modals.keptEmail.title",("name",u.Name)),u.Email??"");
            // The prompt starts from the current email, or empty when none is set; a blank answer
            // skips the request.
            if (em is not null && em.Trim().Length>0)
                await Run(note,async()=>
                {
                    var env=await store.Api.Patch<UserEnvelope>($"/users/{u.Id}/email",new{email=em.Trim()},Wid);
                    store.PutUser(env.User); redraw();
                },L.T("app.workspace.emailSaved"));
        }

        public async Task ChangeRole(ComboBox role,string[] roles,User u,TextBlock note)
        {
            // Roles must line up with the combo box items by index; no selection (-1) or the same
            // role as now sends nothing.
            if (role.SelectedIndex<0 || roles[role.SelectedIndex]==u.Role) return;
            await Run(note,async()=>
            {
                var env=await store.Api.Patch<UserEnvelope>($"/users/{u.Id}",new{role=roles[role.SelectedIndex]},Wid);
                // Unlike the other actions, no redraw follows here.
                store.PutUser(env.User);
            });
        }

        public async Task DeleteUser(object? s,RoutedEventArgs e,User u,TextBlock note,Action redraw)
        {
            await DeletePerson(u,note,redraw);
        }

        public async Task Merge(object? s,RoutedEventArgs e,User u,Action redraw)
        {
            // The list refreshes only when the dialog reports true, without the merged-away person.
            if (await MergePerson.Show(win,store,u)) { store.ForgetUser(u.Id); redraw(); }
        }
    }
}
