/*
 * Lets a workspace admin add and remove custom emojis, and leave or delete the workspace.
 * EmojiForm keeps the picked image file and shares the page's name box. Add uploads both through
 * the store's API, replaces the store's emoji list with the server's reply, resets the form and
 * redraws the grid; Remove deletes by name and refreshes the same way. Leave and Delete close the
 * window and reload the session once the server call returns, each call running through page.Run
 * with a note block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia.Controls;
using Nook.Core;

namespace Nook.Ui
{
    public static partial class WorkspaceAdmin
    {
        private sealed partial class Page
        {
            sealed partial class EmojiForm
            {
                readonly Page page;
                readonly TextBox name;
                readonly Button choose = Btn(L.T("app.workspace.choosePicture"), "secondary");
                internal readonly TextBlock note = Note();
                /// <summary>
                /// Set by PickImage and cleared after a successful upload; Add does nothing while
                /// it is null.
                /// </summary>
                Avalonia.Platform.Storage.IStorageFile? file;

                public EmojiForm(Page page)
                {
                    this.page = page;
                    // The page's name box keeps the name to the allowed characters (onNameTyped).
                    name = page.emojiName;
                    choose.Click += (_, _) => PickImage();
                }

                internal Control Bar()
                {
                    var add = Btn(L.T("common.add"));
                    add.Click += (_, _) => Add();
                    return new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12, Children = { choose, name, add } };
                }

                void Load() => page.RefreshGrid();

                async void PickImage()
                {
                    var file = await page.PickFile(L.T("app.workspace.choosePicture"), "*.png", "*.jpg", "*.jpeg", "*.gif", "*.webp");
                    if (file is null) return;
                    this.file = file;
                    ((TextBlock)this.choose.Content!).Text = file.Name;
                    // Only an empty name is filled in, so a typed name survives a new pick;
                    // "party.gif" gives "party".
                    if ((this.name.Text ?? "").Length == 0) this.name.Text = Path.GetFileNameWithoutExtension(file.Name);
                }

                async void Add()
                {
                    // A missing file or a name under two characters returns silently, with no
                    // note.
                    if (this.file is null || (this.name.Text ?? "").Length < 2) return;
                    // Captured before awaiting, so the upload and the success message use the name
                    // as it was when Add was clicked.
                    var n = this.name.Text;
                    await page.Run(note, async () =>
                    {
                        await using var stream = await this.file.OpenReadAsync();
                        // The reply is the full emoji list, which replaces the store's copy rather
                        // than being merged into it.
                        var e = await page.store.Api.UploadWith<EmojiList>("/emojis", page.Wid, file.Name, stream, Mime(file.Name), new Dictionary<string, string> { ["name"] = n });
                        page.store.SetEmojis(e.Emojis);
                        // The reset runs only after the upload returns, so a failed upload keeps
                        // the file and name.
                        this.file = null;
                        this.name.Text = "";
                        ((TextBlock)this.choose.Content!).Text = L.T("app.workspace.choosePicture");
                        Load();
                    }, L.T("app.workspace.emojiAdded", ("name", n)));
                }

                internal async void Remove(string emojiName)
                {
                    await page.Run(note, async () =>
                    {
                        // Escaping keeps a name with spaces or slashes as one path segment.
                        page.store.SetEmojis((await page.store.Api.Delete<EmojiList>("/emojis/" + Uri.EscapeDataString(emojiName), page.Wid)).Emojis);
                        Load();
                    }, null);
                }
            }

            async void Leave(string wsName, TextBlock note)
            {
                if (!await Dialogs.Confirm(win, L.T("modals.leave.title", ("name", wsName)), L.T("app.channelSettings.leave"), true)) return;
                await Run(note, async () =>
                {
                    await store.Api.Post<JsonElement>($"/workspaces/{Wid}/leave", new { }, null);
                    win.Close();
                    await store.ReloadSession(null);
                }, null);
            }

            /// <summary>
            /// Only wires the handlers; nothing is deleted until the close button is clicked.
            /// </summary>
            void Delete(string wsName, TextBlock note, TextBox confirm, Button close)
            {
                // The close button is enabled only while the typed text exactly matches the
                // workspace name, and that text is sent as confirmName.
                confirm.TextChanged += (_, _) => On(close, confirm.Text == wsName);
                close.Click += async (_, _) => await Run(note, async () =>
                {
                    await store.Api.DeleteWith<JsonElement>($"/workspaces/{Wid}", new { confirmName = confirm.Text }, null);
                    win.Close();
                    await store.ReloadSession(null);
                }, null);
            }
        }
    }
}
