using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Nook.Core;

namespace Nook.Ui;

public partial class MailView : UserControl
{
    /// Updates the list right away, then tells the server; if that fails the list is reloaded
    /// from the server's state and the error is shown.
    private async Task Flag(List<MailItem> t, bool? seen, bool? flagged)
    {
        if (account is not int a || t.Count == 0) return;

        foreach (var m in t)
        {
            var i = items.FindIndex(x => x.Uid == m.Uid);
            if (i < 0) continue;
            // A null argument keeps that field's current value.
            items[i] = items[i] with
            {
                Seen = seen ?? items[i].Seen,
                Flagged = flagged ?? items[i].Flagged,
            };
        }
        DrawList();

        try
        {
            // The server gets every requested Uid, including ones skipped above because they are
            // no longer in the list.
            await store.MailFlags(a, folder, t.Select(m => m.Uid).ToList(), seen, flagged);
        }
        catch (Exception e)
        {
            // The message is taken before reloading so an exception during LoadList cannot replace
            // it with a later error.
            var error = e.Message;
            await LoadList(false);
            ShowError(error);
        }
    }
}
