using System.Text.RegularExpressions;

namespace Nook.Ui;

/// <summary>Plain text of an HTML email, for the reader's text view and for quoting.</summary>
public static class EmailText
{
    // Style, script and head blocks hold no readable text, so they go before the tags are dropped.
    public static string FromHtml(string html) =>
        Mailboxes.SignatureText(Regex.Replace(html, "<(style|script|head)\\b[^>]*>.*?</\\1\\s*>", "",
            RegexOptions.IgnoreCase | RegexOptions.Singleline));
}
