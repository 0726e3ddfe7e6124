/*
 * Holds an import's per-kind counts, each null when not reported, and a sync schedule whose times
 * are Unix milliseconds; LarkSyncInfo turns those times into localized sentences through L.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;

namespace Nook.Core
{
    public record LarkCounts(
        int? Messages = null, int? Chats = null, int? Groups = null,
        int? Pins = null, int? Reactions = null, int? Expired = null,
        System.Collections.Generic.List<string>? Skipped = null
    )
    {
    }

    public record LarkSyncInfo(double Until, double Every, double Next, double? LastAt)
    {
        public string KeepingText => L.T("import.sync.keeping",
            ("every", LarkEvery.Label(LarkEvery.Of(Every))),
            ("until", Local(Until).ToString("d MMMM", L.Culture)));

        public string WhenText(bool syncing)
        {
            if (syncing) return L.T("import.sync.copyingNow");
            // When LastAt is set, the last-copy sentence and a space come before the next-time
            // sentence; otherwise only the next-time sentence is returned.
            string last = LastAt.HasValue ? L.T("import.sync.lastCopied", ("time", When(LastAt.Value))) + " " : "";
            return last + L.T("import.sync.next", ("time", When(Next)));
        }

        /// <summary>
        /// The cast drops fractional milliseconds before converting to the machine's local time
        /// zone.
        /// </summary>
        private static DateTime Local(double ms) =>
            System.DateTimeOffset.FromUnixTimeMilliseconds((long)ms).LocalDateTime;
        private static string When(double ms) { var d = Local(ms); return d.ToString("ddd d MMM, ", L.Culture) + L.Time(d); }
    }
}
