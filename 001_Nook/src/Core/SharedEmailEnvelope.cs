using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Nook.Core
{
    /// <summary>
    /// A shared email: one decoded message with its headers, HTML and text bodies,
    /// producer notes and MIME parts.
    /// </summary>
    public record SharedEmail(string Id, string Subject, MailAddress From, List<MailAddress> To, List<MailAddress> Cc,
        long? Date, string Html, string Text, bool? TextTruncated = null, List<string> Notes = null, List<SharedEmailPart> Parts = null)
    {
        /// <summary>Show as a file row: every part that is not inline.</summary>
        public List<SharedEmailPart> Files => (Parts ?? new List<SharedEmailPart>()).Where(p => p.Inline != true).ToList();

        /// <summary>True when the HTML body references remote (http/https) images.</summary>
        public bool HasRemotePictures => Html != null && Regex.IsMatch(Html, "<img[^>]+src=[\"']?https?:", RegexOptions.IgnoreCase);
    }

    /// <summary>The reply payload carrying one shared email.</summary>
    public record SharedEmailEnvelope(SharedEmail Email);
}
