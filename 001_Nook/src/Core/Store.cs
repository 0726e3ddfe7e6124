/*
 * Holds the desktop client's in-memory picture of one signed-in account and its open workspace,
 * and wraps the server endpoints that read or change it. Start, a sign-in or a workspace switch
 * loads the session, and OpenWorkspace fetches the bootstrap snapshot into the dictionaries below
 * and opens a Live connection. Live events flow through OnEvent, which updates state itself or
 * hands them to the call, calendar and chat handlers. Nearly every change ends in Notify, which
 * posts Changed to the Avalonia UI thread with a channel id, a negated thread parent id, or null
 * for everything. Most requests pass WorkspaceId, so they act on whichever workspace OpenWorkspace
 * set last.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Avalonia.Threading;

namespace Nook.Core;

public partial class Store
{
    /// <summary>Where unsent drafts are kept between runs.</summary>
    static readonly string DraftFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Nook", "drafts.json");

    /// <summary>Which workspace this computer was using — so the desktop opens where you
    /// left off instead of always at the first one.</summary>
    static readonly string LastWorkspaceFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Nook", "workspace");

    /// <summary>
    /// Every request goes through this client, and its Base also anchors the links built by
    /// CallPage, Web and SocialStart.
    /// </summary>
    public Api Api { get; } = new();
    /// <summary>
    /// Which top-level screen applies; Start, SwitchWorkspace, ReloadSession, OpenWorkspace and
    /// SignOut set it, and the live event handlers never do.
    /// </summary>
    public Phase Phase { get; private set; }
    public string? Problem { get; private set; }

    public Account? Account { get; private set; }
    public List<WorkspaceRef> Workspaces { get; private set; } = [];
    /// <summary>
    /// Id of the open workspace; nearly every request sends it and it starts every draft key, so it
    /// must change only together with the data loaded for it.
    /// </summary>
    public string? WorkspaceId { get; private set; }
    public WorkspaceInfo? Workspace { get; private set; }
    public User? Me { get; private set; }
    /// <summary>
    /// Parent message id of the thread panel, or null; OpenThread sets it before the replies
    /// arrive, so the panel can open empty for a moment.
    /// </summary>
    public int? OpenThreadId { get; private set; }
    public int? Selected { get; private set; }
    public Dictionary<int, User> Users { get; } = [];
    public Dictionary<int, Bot> Bots { get; } = [];
    public Dictionary<int, Channel> Channels { get; } = [];
    /// <summary>
    /// Top-level messages per channel, kept in ascending id order; replies never land here because
    /// LoadMessages and LoadOlder filter them out and Upsert routes them to Threads.
    /// </summary>
    public Dictionary<int, List<Message>> Messages { get; } = [];
    /// <summary>
    /// Replies keyed by their parent message id, in id order; only threads fetched through
    /// OpenThread have an entry, and Upsert drops replies to any other thread.
    /// </summary>
    public Dictionary<int, List<Message>> Threads { get; } = [];
    /// <summary>
    /// Calls in progress per channel id; an entry exists only while at least one participant is in
    /// it.
    /// </summary>
    public Dictionary<int, CallState> Calls { get; } = [];
    /// <summary>
    /// Whether older history may exist above the loaded page; LoadOlder also sets it false while a
    /// fetch is running so a second scroll returns at once.
    /// </summary>
    public Dictionary<int, bool> HasMore { get; } = [];
    public HashSet<int> Online { get; } = [];
    public HashSet<int> SavedIds { get; } = [];
    public List<ScheduledItem> Scheduled { get; private set; } = [];
    public List<ReminderItem> Reminders { get; private set; } = [];
    public List<AppNotification> Notifications { get; private set; } = [];
    public int NotificationsUnread { get; private set; }
    public event Action<AppNotification>? Notice;
    public Dictionary<string, string> CustomEmojis { get; } = [];
    public List<UserGroup> Groups { get; private set; } = [];
    public GifConfig? Gifs { get; private set; }
    /// <summary>
    /// Channel id, then user id, then the highest message id that user has read; SeenBy compares
    /// message ids against it.
    /// </summary>
    public Dictionary<int, Dictionary<int, int>> Reads { get; } = [];
    /// <summary>
    /// Keyed "channelId:parentId" with 0 for the main column; each typing user maps to the local
    /// time their indicator expires.
    /// </summary>
    readonly Dictionary<string, Dictionary<int, DateTime>> typing = [];
    /// <summary>
    /// Keyed by workspace id, and filled only for the workspaces other than the open one.
    /// </summary>
    public Dictionary<string, WorkspaceSummary> Summaries { get; } = [];
    /// <summary>
    /// Last-read message id captured when a channel with unread messages is selected; FirstUnreadId
    /// puts the "new" divider after it.
    /// </summary>
    public Dictionary<int, int> UnreadFrom { get; } = [];

    /// <summary>
    /// Distinct other people last counted in the active call. Null until the first call event after
    /// StartCall shows us in it, and HandleCallEvent reads that null as a cue to take a baseline
    /// rather than play join or leave sounds.
    /// </summary>
    int? othersInMine;

    public Ringing? Ringing { get; private set; }
    /// <summary>
    /// Channel id of the call whose window this client has open; only StartCall sets it, and
    /// CallClosed or CallOpenedElsewhere clear it.
    /// </summary>
    public int? ActiveCall { get; private set; }
    public event Action<Ringing>? IncomingCall;
    public event Action? RingingStopped;
    /// <summary>
    /// Carries the channel id and whether video was asked for, so the host can open the call
    /// window.
    /// </summary>
    public event Action<int, bool>? CallRequested;
    public event Action<int>? CallWindowClose;

    /// <summary>Do-not-disturb or paused outside working hours — no ringing, no banner.</summary>
    bool Snoozed => Me?.DndUntil is { } until && until > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() || PausedOffWork;

    /// <summary>
    /// The query is added only when a flag is set: video and embed give "?video=1&amp;embed=1",
    /// video alone "?video=1", and neither adds nothing.
    /// </summary>
    public Uri CallPage(int channelId, bool video, bool embed)
        => new(Api.Base, $"/call/{WorkspaceId}/{channelId}"
            + (video | embed ? "?" + string.Join("&", new[] { video ? "video=1" : null, embed ? "embed=1" : null }.Where(x => x != null)) : ""));

    /// <summary>
    /// Rebuilds Calls from the bootstrap list, skipping calls with no participants, and drops a
    /// ring whose call has gone or that we have already joined.
    /// </summary>
    void LoadCalls(List<CallState>? list)
    {
        Calls.Clear();
        // A null list clears every call.
        foreach (var c in list ?? [])
            if (c.Participants.Count > 0) Calls[c.ChannelId] = c;
        var r = Ringing;
        // The clearing is posted to the UI thread and checks the channel again there, so a newer
        // ring set in the meantime is left alone.
        if (r != null && (!Calls.TryGetValue(r.ChannelId, out var call) || call.Participants.Any(p => p.UserId == Me?.Id)))
            Dispatcher.UIThread.Post(() =>
            {
                if (Ringing?.ChannelId == r.ChannelId) SetRinging(null);
            });
    }

    /// <summary>
    /// Distinct so one person joined from two devices counts once; participants me, 5, 5 and 7 give
    /// 2.
    /// </summary>
    int OthersIn(CallState c)
        => c.Participants.Where(p => p.UserId != Me?.Id).Select(p => p.UserId).Distinct().Count();

    /// <summary>
    /// Live events arrive off the UI thread; this moves them onto it and drops any exception, such
    /// as GetProperty finding no "call", so a malformed event is ignored instead of thrown there.
    /// </summary>
    void OnCallEvent(string type, JsonElement e)
        => Dispatcher.UIThread.Post(() =>
        {
            try { HandleCallEvent(type, e); }
            catch { }
        });

    /// <summary>
    /// Applies one call event to Calls, the ringing state and the call sounds. "call" carries a
    /// full snapshot of one call, while "call_ended" and "call_error" refer to a call by channel id
    /// or to the active one.
    /// </summary>
    void HandleCallEvent(string type, JsonElement e)
    {
        switch (type)
        {
            case "call":
                var call = e.GetProperty("call").Deserialize<CallState>(Json.Options);
                if (call == null) return;
                var id = call.ChannelId;
                // Whether the call was already known before this snapshot; only a call seen for
                // the first time can start ringing.
                var known = Calls.ContainsKey(id);
                // An empty participant list means the call is over, so its entry goes.
                if (call.Participants.Count == 0) Calls.Remove(id);
                else Calls[id] = call;
                var me = Me?.Id;
                var imIn = call.Participants.Any(p => p.UserId == me);
                // Join and leave cues follow only the call this client has open.
                if (ActiveCall == id)
                {
                    var others = OthersIn(call);
                    // First snapshot since StartCall: nothing is counted until we appear in it,
                    // then the count becomes the baseline, and if we are alone the ringback plays
                    // until someone joins.
                    if (othersInMine == null)
                    {
                        if (imIn)
                        {
                            othersInMine = others;
                            if (others == 0) CallSounds.StartRingback();
                        }
                    }
                    else CallUpdated(others);
                }
                // The first participant is taken as the caller.
                var first = call.Participants.FirstOrDefault();
                // Rings only for a call seen for the first time, started by someone else, in a
                // channel we know, while we have no call of our own open.
                if (!known && first != null && first.UserId != me && ActiveCall == null && Channels.ContainsKey(id))
                {
                    var ring = new Ringing(id, first.UserId);
                    SetRinging(ring);
                    // The ring is recorded even while snoozed; only the ringtone and the
                    // IncomingCall event are held back, and the ringtone also honours the sound
                    // pref.
                    if (!Snoozed && Me?.Prefs?.Sound != false) CallSounds.StartRingtone();
                    if (!Snoozed) IncomingCall?.Invoke(ring);
                }
                // Then an existing ring for this channel is settled: an ended call or one we
                // joined clears it, and once two or more are in without us only the ringtone stops
                // while the banner stays.
                if (call.Participants.Count == 0)
                {
                    if (Ringing?.ChannelId == id) SetRinging(null);
                }
                else if (imIn)
                {
                    if (Ringing?.ChannelId == id) SetRinging(null);
                }
                else if (call.Participants.Count > 1)
                {
                    if (Ringing?.ChannelId == id) CallSounds.StopRingtone();
                }
                // Called directly because OnCallEvent has already moved this onto the UI thread.
                Changed?.Invoke(null);
                break;
            case "call_ended":
                // An event without a numeric channelId is ignored.
                if (!e.TryGetProperty("channelId", out var ch) || !ch.TryGetInt32(out var ended)) return;
                Calls.Remove(ended);
                if (Ringing?.ChannelId == ended) SetRinging(null);
                // Only the window is asked to close; ActiveCall stays set until CallClosed runs
                // for it.
                if (ActiveCall == ended) CallWindowClose?.Invoke(ended);
                break;
            case "call_error":
                // A missing or empty message shows nothing, but the open call window is still
                // closed.
                if (e.TryGetProperty("message", out var msg) && msg.GetString() is { Length: > 0 } text) Oops?.Invoke(text);
                if (ActiveCall is int active) CallWindowClose?.Invoke(active);
                break;
        }
    }

    /// <summary>
    /// Plays a cue only when the count of others moves between zero and one: 0 to 1 plays joined
    /// and 1 to 0 plays left, while 1 to 2 or 2 to 1 just updates the count. Anyone else present
    /// stops the ringback.
    /// </summary>
    void CallUpdated(int others)
    {
        if (othersInMine is not int before) return;
        if (others > 0) CallSounds.StopRingback();
        if (before == 0 && others == 1) CallSounds.PlayJoined();
        else if (before == 1 && others == 0) CallSounds.PlayLeft();
        othersInMine = others;
    }

    /// <summary>
    /// The only place Ringing changes. Clearing it stops the ringtone, and RingingStopped fires
    /// only when a ring that was showing is replaced or removed.
    /// </summary>
    void SetRinging(Ringing? r)
    {
        var before = Ringing;
        Ringing = r;
        if (r == null) CallSounds.StopRingtone();
        if (before != null && before != r) RingingStopped?.Invoke();
        Changed?.Invoke(null);
    }

    public void DismissRinging() => SetRinging(null);

    /// <summary>
    /// Switching calls first closes the previous window and runs CallClosed for it, so its stop and
    /// leave sounds belong to the old call before ActiveCall moves.
    /// </summary>
    public void StartCall(int channelId, bool video = false)
    {
        if (ActiveCall is int current && current != channelId)
        {
            CallWindowClose?.Invoke(current);
            CallClosed(current);
        }
        // Starting any call dismisses a pending ring, whichever channel it was for.
        if (Ringing != null) SetRinging(null);
        // Reopening the call that is already active keeps othersInMine, so the sound baseline
        // survives the reopen.
        if (ActiveCall != channelId)
        {
            ActiveCall = channelId;
            // Reset so the next snapshot that shows us in the new call sets a fresh baseline.
            othersInMine = null;
        }
        CallRequested?.Invoke(channelId, video);
        Changed?.Invoke(null);
    }

    /// <summary>
    /// Ignored for a channel that isn't the active call. All call sounds stop, then the leave cue
    /// plays only if exactly one other person was in the call.
    /// </summary>
    public void CallClosed(int channelId)
    {
        if (ActiveCall != channelId) return;
        ActiveCall = null;
        var others = othersInMine;
        othersInMine = null;
        CallSounds.StopAll();
        if (others == 1) CallSounds.PlayLeft();
        Changed?.Invoke(null);
    }

    /// <summary>
    /// Drops the active call quietly: no sounds stop or play, unlike CallClosed.
    /// </summary>
    public void CallOpenedElsewhere(int channelId)
    {
        if (ActiveCall != channelId) return;
        ActiveCall = null;
        othersInMine = null;
        Changed?.Invoke(null);
    }

    /// <summary>
    /// Replaces the bootstrap's per-user extras in state rather than merging them; each null list
    /// becomes empty and a null unread count becomes 0.
    /// </summary>
    void ApplyExtras(Bootstrap b)
    {
        SavedIds.Clear();
        foreach (var id in b.SavedIds ?? []) SavedIds.Add(id);
        Scheduled = b.Scheduled ?? [];
        Reminders = b.Reminders ?? [];
        NotificationsUnread = b.NotificationsUnread ?? 0;
        CustomEmojis.Clear();
        foreach (var e in b.CustomEmojis ?? []) CustomEmojis[e.Name] = e.Url;
        Reads.Clear();
        // The server keys each channel's reads by user id as text; keys that aren't integers are
        // dropped, so {"4":120,"x":9} becomes {4:120}.
        foreach (var c in b.Channels)
            if (c.Reads != null) Reads[c.Id] = c.Reads
                .Where(kv => int.TryParse(kv.Key, out _))
                .ToDictionary(kv => int.Parse(kv.Key), kv => kv.Value);
    }

    /// <summary>Handles the event types the messaging screens don't track themselves —
    /// saved, reminders, emoji, bots, notifications. <paramref name="e"/> is the envelope.</summary>
    void OnChatEvent(string type, JsonElement e)
    {
        // Null when the property is missing or isn't a JSON number, which makes the case guards
        // below skip the event.
        int? Int(string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : null;
        T? Read<T>(string name) => e.TryGetProperty(name, out var v) ? v.Deserialize<T>(Json.Options) : default;

        switch (type)
        {
            // Our own typing is ignored. Each ping pushes that user's expiry six seconds ahead;
            // TypingNames filters out stale entries, and no timer removes them.
            case "typing" when Int("channelId") is { } cid && Int("userId") is { } uid && uid != Me?.Id:
                var key = $"{cid}:{Int("parentId") ?? 0}";
                if (!typing.TryGetValue(key, out var m)) typing[key] = m = [];
                m[uid] = DateTime.Now.AddSeconds(6);
                Dispatcher.UIThread.Post(() => TypingChanged?.Invoke());
                break;
            // Clears the counts of a known channel; lastReadId keeps the higher value, so local 50
            // and an event carrying 42 stay at 50 and an out-of-order event never moves it back.
            case "read" when Int("channelId") is { } ch && Channels.TryGetValue(ch, out var c):
                Channels[ch] = c with { Unread = 0, Mentions = 0, LastReadId = Math.Max(c.LastReadId ?? 0, Int("lastReadId") ?? 0) };
                Notify();
                break;
            // The same keep-the-higher rule per reader, and Notify with the channel id redraws
            // just that channel.
            case "read_receipt" when Int("channelId") is { } ch && Int("userId") is { } u && Int("lastReadId") is { } lr:
                if (!Reads.TryGetValue(ch, out var map)) Reads[ch] = map = [];
                map[u] = Math.Max(map.GetValueOrDefault(u), lr);
                Notify(ch);
                break;
            // A missing or false "saved" counts as unsaved.
            case "saved" when Int("messageId") is { } mid:
                if (e.TryGetProperty("saved", out var saved) && saved.ValueKind == JsonValueKind.True) SavedIds.Add(mid);
                else SavedIds.Remove(mid);
                Notify();
                break;
            case "scheduled":
                Scheduled = Read<List<ScheduledItem>>("scheduled") ?? [];
                Notify();
                break;
            case "emojis":
                CustomEmojis.Clear();
                foreach (var x in Read<List<CustomEmoji>>("emojis") ?? []) CustomEmojis[x.Name] = x.Url;
                Notify();
                break;
            case "bots":
                Bots.Clear();
                foreach (var b in Read<List<Bot>>("bots") ?? []) Bots[b.Id] = b;
                Notify();
                break;
            // A missing list keeps the current groups, unlike bots and emojis, which are cleared
            // first.
            case "groups":
                Groups = Read<List<UserGroup>>("groups") ?? Groups;
                Notify();
                break;
            case "workspace" when Read<WorkspaceInfo>("workspace") is { } w:
                Workspace = w;
                Notify();
                break;
            // The unread count rises even when the payload doesn't parse; a parsed one goes to the
            // front so Notifications stays newest first, and reminders are refetched without
            // waiting.
            case "notification":
                var n = Read<AppNotification>("notification");
                NotificationsUnread++;
                if (n != null)
                {
                    Notifications.Insert(0, n);
                    Dispatcher.UIThread.Post(() => Notice?.Invoke(n));
                }

                _ = LoadReminders();
                Notify();
                break;
        }
    }

    /// <summary>Pulls the page of history above the oldest loaded message — scroll-up loading.
    /// A no-op once the start of the channel is reached.</summary>
    public async Task LoadOlder(int channelId)
    {
        // Returns at once when no more history is known, or nothing is loaded to page back from; a
        // channel with no HasMore entry counts as having none.
        if (HasMore.GetValueOrDefault(channelId) == false || !Messages.TryGetValue(channelId, out var list) || list.Count == 0) return;
        // Set false before the request so overlapping calls return early; afterwards it comes from
        // the page, or goes back to true on failure so a later scroll can try again.
        HasMore[channelId] = false;
        try
        {
            var page = await Api.Get<MessagePage>($"/channels/{channelId}/messages?before={list[0].Id}", WorkspaceId);
            // Replies and messages already in the list are skipped, and the sort keeps Messages in
            // id order whatever order the page came in.
            list.InsertRange(0, page.Messages.Where(m => m.ParentId == null && list.All(x => x.Id != m.Id)));
            list.Sort((a, b) => a.Id.CompareTo(b.Id));
            HasMore[channelId] = page.HasMore ?? false;
            // Raised on the UI thread only after the list has changed.
            Dispatcher.UIThread.Post(() => OlderLoaded?.Invoke(channelId));
        }
        catch (Exception e) { HasMore[channelId] = true; Report(e); }
    }
    public event Action<int>? OlderLoaded;
    public event Action? TypingChanged;

    /// <summary>
    /// Unknown users show the localized placeholder; expired entries stay in the map and are just
    /// skipped here.
    /// </summary>
    public List<string> TypingNames(int channelId, int? parentId)
    {
        if (!typing.TryGetValue($"{channelId}:{parentId ?? 0}", out var m)) return [];
        var now = DateTime.Now;
        return m.Where(kv => kv.Value > now).Select(kv => Users.GetValueOrDefault(kv.Key)?.Name ?? L.T("composer.typing.someone")).ToList();
    }

    /// <summary>
    /// Goes over the live connection only, and does nothing while none exists.
    /// </summary>
    public void Typing(int channelId, int? parentId)
        => live?.Send(new { type = "typing", channelId, parentId });

    /// <summary>
    /// A posted message ends its author's indicator in that column at once instead of after the six
    /// seconds.
    /// </summary>
    void StoppedTyping(Message m)
    {
        if (typing.TryGetValue($"{m.ChannelId}:{m.ParentId ?? 0}", out var row) && row.Remove(m.UserId))
            Dispatcher.UIThread.Post(() => TypingChanged?.Invoke());
    }

    /// <summary>Who has read through a message — the small detail under the last one.</summary>
    public List<int> SeenBy(Message m)
    {
        // Empty when the channel or its read map isn't known. A member counts once their last-read
        // id reaches this message, and we never count: reads {3:100, 4:98} with message 99 give
        // [3].
        if (!Channels.TryGetValue(m.ChannelId, out var ch) || !Reads.TryGetValue(m.ChannelId, out var map))
            return [];
        return [.. ch.MemberIds.Where(id => id != Me?.Id && map.GetValueOrDefault(id) >= m.Id)];
    }

    /// <summary>The message with this id — the main column first, then any
    /// cached thread replies.</summary>
    public Message? Find(int id)
        => Messages.Values.SelectMany(l => l).FirstOrDefault(m => m.Id == id)
        ?? Threads.Values.SelectMany(l => l).FirstOrDefault(m => m.Id == id);

    /// <summary>
    /// The query is URL-escaped, and the results aren't merged into state.
    /// </summary>
    public async Task<List<Message>> Search(string q)
        => (await Api.Get<MessagePage>("/search?q=" + Uri.EscapeDataString(q), WorkspaceId)).Messages;

    /// <summary>Opens whatever search found — the reply's thread panel for a reply,
    /// the channel itself otherwise, scrolled to the message.</summary>
    public async Task<bool> GoTo(Message m)
    {
        // Selecting loads the channel's newest page. A reply opens its parent's thread and reports
        // true without checking that the reply is present.
        await Select(m.ChannelId);
        if (m.ParentId is int parent) { await OpenThread(parent); return true; }
        // Pages back at most 20 times until the message is loaded or history runs out; LoadOlder
        // turns a failed request back into HasMore true, so failures are also retried up to that
        // cap.
        for (var i = 0; i < 20 && Messages.GetValueOrDefault(m.ChannelId)?.Any(x => x.Id == m.Id) != true && HasMore.GetValueOrDefault(m.ChannelId); i++)
            await LoadOlder(m.ChannelId);
        // A top-level message that has replies opens its thread as well.
        if (m.ReplyCount > 0) await OpenThread(m.Id);
        return Messages.GetValueOrDefault(m.ChannelId)?.Any(x => x.Id == m.Id) == true;
    }

    public async Task<List<BrowseChannel>> BrowseChannels()
        => (await Api.Get<BrowseResult>("/channels/browse", WorkspaceId)).Channels;

    /// <summary>
    /// The new channel is stored through Keep and then selected, which loads its messages and marks
    /// it read.
    /// </summary>
    public async Task CreateChannel(string name, bool isPrivate, string topic, List<int> memberIds)
    {
        var ch = (await Api.Post<ChannelEnvelope>("/channels", new { name, isPrivate, topic, memberIds }, WorkspaceId)).Channel;
        Keep(ch);
        await Select(ch.Id);
    }

    /// <summary>
    /// Keep keeps our unread counts if we were already tracking the channel.
    /// </summary>
    public async Task JoinChannel(int id)
    {
        var ch = (await Api.Post<ChannelEnvelope>($"/channels/{id}/join", new { }, WorkspaceId)).Channel;
        Keep(ch);
        await Select(id);
    }

    /// <summary>
    /// The server returns the updated message, which replaces the local copy.
    /// </summary>
    public async Task SetPinned(Message m, bool pinned)
        => Upsert((await Api.Post<MessageEnvelope>($"/messages/{m.Id}/pin", new { pinned }, WorkspaceId)).Message);

    /// <summary>
    /// The change and redraw happen before the request; on failure the set is put back, everything
    /// redraws and the error is rethrown. A reply announces the change for its thread as the
    /// negated parent id, anything else for its channel.
    /// </summary>
    public async Task SetSaved(Message m, bool saved)
    {
        if (saved) SavedIds.Add(m.Id);
        else SavedIds.Remove(m.Id);
        Notify(m.ParentId is int p ? -p : m.ChannelId);
        try { await Api.Post<JsonElement>($"/messages/{m.Id}/save", new { saved }, WorkspaceId); }
        catch
        {
            if (saved) SavedIds.Remove(m.Id);
            else SavedIds.Add(m.Id);
            Notify();
            throw;
        }
    }

    public async Task<List<Message>> Pins(int channelId)
        => (await Api.Get<MessagePage>($"/channels/{channelId}/pins", WorkspaceId)).Messages;

    /// <summary>
    /// The local time becomes Unix milliseconds through the machine's offset, and the reply's full
    /// reminder list replaces the local one.
    /// </summary>
    public async Task Remind(Message m, DateTime at)
    {
        var r = await Api.Post<RemindersEnvelope>($"/messages/{m.Id}/remind",
            new { at = new DateTimeOffset(at).ToUnixTimeMilliseconds() }, WorkspaceId);
        Reminders = r.Reminders;
        Notify();
    }

    /// <summary>
    /// If the request fails, the reminder is still removed locally and no error is shown, so the
    /// list hides it until the next load.
    /// </summary>
    public async Task CancelReminder(int id)
    {
        try
        {
            var r = await Api.Delete<RemindersEnvelope>($"/reminders/{id}", WorkspaceId);
            Reminders = r.Reminders;
        }
        catch { Reminders = Reminders.Where(r => r.Id != id).ToList(); }
        Notify();
    }

    /// <summary>
    /// On failure the current list and screen are left as they are.
    /// </summary>
    public async Task LoadReminders()
    {
        try
        {
            Reminders = (await Api.Get<RemindersEnvelope>("/reminders", WorkspaceId)).Reminders;
            Notify();
        }
        catch { }
    }

    /// <summary>Sends a copy of a message somewhere else — the same channels you already
    /// talk in, or a new direct message when given a person.</summary>
    public async Task Forward(Message m, int? channelId, int? personId, string note)
    {
        // A channel id wins over a person; with only a person, the DM is opened or created and
        // tracked first, and with neither nothing is sent.
        int? target = channelId;
        if (target == null && personId != null)
        {
            var dm = (await Api.Post<ChannelEnvelope>("/dms", new { userIds = new List<int> { personId.Value } }, WorkspaceId)).Channel;
            Keep(dm);
            target = dm.Id;
        }
        if (target == null) return;
        // A note that is blank after trimming goes out as null, and any other note has its
        // mentions encoded.
        var n = note.Trim();
        var e = await Api.Post<MessageEnvelope>($"/messages/{m.Id}/forward",
            new { channelId = target.Value, note = n.Length == 0 ? null : EncodeMentions(n) }, WorkspaceId);
        Upsert(e.Message);
    }

    /// <summary>
    /// Tasks tied to a message can carry notes, and the file list is sent only when it isn't empty.
    /// </summary>
    public Task CreateTask(string title, int? assigneeId, long? dueAt, string? notes,
        int? messageId, List<string>? fileIds = null, bool? allDay = null)
        => Api.Post<JsonElement>("/tasks", new { title, assigneeId, dueAt, allDay, notes, messageId,
            fileIds = fileIds is { Count: > 0 } ? fileIds : null }, WorkspaceId);

    /// <summary>
    /// JsonIgnoreCondition.Never makes a null DueAt go out as an explicit null instead of being
    /// left out, whatever the serializer options say about nulls.
    /// </summary>
    private record TaskPatch(string Title, int AssigneeId,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] long? DueAt, string? Notes, bool AllDay);

    /// <summary>
    /// Shape of the reply to creating or joining a workspace.
    /// </summary>
    private record WorkspaceRefEnvelope(WorkspaceRef Workspace);

    /// <summary>
    /// Sends every field, so the call needs the task's full current state, not just the part that
    /// changed.
    /// </summary>
    public Task UpdateTask(int id, string title, int assigneeId, long? dueAt, string? notes, bool allDay = true)
        => Api.Patch<JsonElement>($"/tasks/{id}", new TaskPatch(title, assigneeId, dueAt, notes, allDay), WorkspaceId);

    /// <summary>Turns typed @names into the stored form, including groups (the largest
    /// handle goes first, so <c>@design</c> is never eaten by something shorter).</summary>
    public string EncodeMentions(string text)
    {
        // People are encoded by Markup first, then groups longest handle first, and the lookahead
        // refuses a match followed by a word character or hyphen. With groups design and
        // design-team, "@design-team" becomes the design-team token and is never left as the
        // design one plus "-team".
        var s = Markup.EncodeMentions(text, Users.Values);
        foreach (var g in Groups.OrderByDescending(g => g.Handle.Length))
            s = Regex.Replace(s, "@" + Regex.Escape(g.Handle) + @"(?![\w-])", $"<!g:{g.Id}>");
        return s;
    }

    /// <summary>
    /// The announcement flag is sent only when true, otherwise null, and an empty file list is sent
    /// as null.
    /// </summary>
    public async Task SendMessage(int channelId, string text, int? parentId, List<string> fileIds, bool announcement)
    {
        var e = await Api.Post<MessageEnvelope>($"/channels/{channelId}/messages",
            new { body = EncodeMentions(text), parentId, fileIds = fileIds.Count > 0 ? fileIds : null, announcement = announcement ? true : (bool?)null },
            WorkspaceId);
        Upsert(e.Message);
    }

    /// <summary>
    /// The same body as SendMessage plus the send time in Unix milliseconds; a reply without a list
    /// keeps the current Scheduled.
    /// </summary>
    public async Task Schedule(int channelId, string text, int? parentId, List<string> fileIds, bool announcement, DateTime at)
    {
        var r = await Api.Post<ScheduledEnvelope>($"/channels/{channelId}/scheduled",
            new { body = EncodeMentions(text), parentId, fileIds = fileIds.Count > 0 ? fileIds : null, announcement = announcement ? true : (bool?)null,
                at = new DateTimeOffset(at).ToUnixTimeMilliseconds() },
            WorkspaceId);
        if (r.Scheduled != null) Scheduled = r.Scheduled;
        Notify();
    }

    /// <summary>
    /// If the reply has no list, the item is dropped locally; a failed request is reported through
    /// Report and the list is left as it was.
    /// </summary>
    public async Task Unschedule(int id)
    {
        try
        {
            var r = await Api.Delete<ScheduledEnvelope>($"/scheduled/{id}", WorkspaceId);
            Scheduled = r.Scheduled ?? Scheduled.Where(x => x.Id != id).ToList();
        }
        catch (Exception e) { Report(e); }
        Notify();
    }

    /// <summary>
    /// Never in a DM; otherwise channel managers plus the owner, admin and manager roles.
    /// </summary>
    public bool CanAnnounce(Channel c) => !c.IsDM && (CanManage(c) || Me?.Role is "owner" or "admin" or "manager");

    /// <summary>
    /// Loaded from DraftFile on first use, then kept and edited in memory.
    /// </summary>
    Dictionary<string, string>? drafts;
    /// <summary>
    /// Debounce timer for the draft file; each change replaces it.
    /// </summary>
    DispatcherTimer? draftSave;

    public string Draft(int channelId, int? parentId)
        => Drafts().GetValueOrDefault(DraftKey(channelId, parentId)) ?? "";

    /// <summary>
    /// Blank text removes the draft, while unchanged text, or removing a draft that didn't exist,
    /// returns without touching the timer. Each real change schedules one write a second later, so
    /// steady typing writes the file once after it pauses.
    /// </summary>
    public void SetDraft(int channelId, int? parentId, string text)
    {
        var d = Drafts();
        var key = DraftKey(channelId, parentId);
        if (string.IsNullOrWhiteSpace(text)) { if (!d.Remove(key)) return; }
        else if (d.GetValueOrDefault(key) != text) d[key] = text;
        else return;
        draftSave?.Stop();
        // A fresh timer every time, with the old one stopped, so only the last change's write can
        // fire.
        draftSave = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        draftSave.Tick += (_, _) =>
        {
            draftSave?.Stop();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(DraftFile)!);
                // The whole dictionary, covering every workspace, is written; write errors are
                // ignored and the drafts remain in memory.
                File.WriteAllText(DraftFile, JsonSerializer.Serialize(d));
            }
            catch { }
        };
        draftSave.Start();
    }

    /// <summary>
    /// A missing file, unreadable JSON or a JSON null all give an empty dictionary, which is then
    /// kept.
    /// </summary>
    Dictionary<string, string> Drafts()
    {
        if (drafts != null) return drafts;
        try { drafts = File.Exists(DraftFile) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(DraftFile)) : null; }
        catch { }
        return drafts ??= [];
    }

    /// <summary>
    /// Workspace "ab", channel 12 and the main column give "ab.12.0"; a reply box under message 40
    /// gives "ab.12.40".
    /// </summary>
    string DraftKey(int channelId, int? parentId) => $"{WorkspaceId}.{channelId}.{parentId ?? 0}";

    /// <summary>
    /// On failure the current list and count stay.
    /// </summary>
    public async Task LoadNotifications()
    {
        try
        {
            var r = await Api.Get<NotificationList>("/notifications", WorkspaceId);
            Notifications = r.Notifications;
            NotificationsUnread = r.Unread;
            Notify();
        }
        catch { }
    }

    /// <summary>
    /// The count is cleared locally first and a failed request is ignored, so the badge stays
    /// cleared either way.
    /// </summary>
    public async Task MarkNotificationsRead()
    {
        if (NotificationsUnread == 0) return;
        NotificationsUnread = 0;
        Notify();
        try { await Api.Post<JsonElement>("/notifications/read", new { }, WorkspaceId); }
        catch { }
    }

    /// <summary>Saved messages or Later — a plain list, used when its screen opens.</summary>
    public async Task<List<Message>> List(string which)
        => (await Api.Get<MessagePage>("/" + which, WorkspaceId)).Messages;

    /// <summary>Folder names for filing a file.</summary>
    public async Task<List<FileFolder>> FileFolders()
        => (await Api.Get<FolderList>("/files/folders", WorkspaceId)).Folders;

    /// <summary>A page of uploads across channels — kind is "" (all), "image", "video" or
    /// "other", and <paramref name="channelId"/> null covers every channel at once.</summary>
    public Task<FilePage> Files(int? channelId, string kind, string query, string? before)
    {
        // Only the filters given go into the query: channel 3, kind "image" and query "q 1" give
        // "/files?channelId=3&kind=image&q=q%201". With no filters the path ends in a bare "?".
        var q = new List<string>();
        if (channelId is { } c) q.Add($"channelId={c}");
        if (!string.IsNullOrEmpty(kind)) q.Add("kind=" + kind);
        if (query.Length > 0) q.Add("q=" + Uri.EscapeDataString(query));
        if (before != null) q.Add("before=" + Uri.EscapeDataString(before));
        return Api.Get<FilePage>("/files?" + string.Join("&", q), WorkspaceId);
    }

    /// <summary>Full-screen image data comes through the authenticated client like the
    /// bitmap loader, so it works against any base URL.</summary>
    public string FilePath(string id, bool download = false)
        => "/api/w/" + WorkspaceId + "/files/" + id + (download ? "?download" : "");

    /// <summary>
    /// Also renames the matching entry in the switcher list, building a new list of records instead
    /// of editing them.
    /// </summary>
    public void SetWorkspace(WorkspaceInfo w)
    {
        Workspace = w;
        Workspaces = Workspaces.Select(x => x.Id == WorkspaceId ? x with { Name = w.Name } : x).ToList();
        Notify();
    }

    /// <summary>
    /// The slug changes only in the switcher list; Workspace itself is untouched.
    /// </summary>
    public void SetSlug(string slug)
    {
        Workspaces = Workspaces.Select(x => x.Id == WorkspaceId ? x with { Slug = slug } : x).ToList();
        Notify();
    }

    /// <summary>
    /// For our own user, Prefs and Email missing from the incoming record are kept from the current
    /// Me, and Me is replaced too.
    /// </summary>
    public void PutUser(User u)
    {
        if (u.Id == Me?.Id) { u = u with { Prefs = u.Prefs ?? Me.Prefs, Email = u.Email ?? Me.Email }; Me = u; }
        Users[u.Id] = u;
        Notify();
    }

    public void ForgetUser(int id) { Users.Remove(id); Notify(); }

    public void SetGroups(List<UserGroup> g) { Groups = g; Notify(); }

    /// <summary>
    /// Replaces every custom emoji, the same way the "emojis" live event does.
    /// </summary>
    public void SetEmojis(List<CustomEmoji> list)
    {
        CustomEmojis.Clear();
        foreach (var e in list) CustomEmojis[e.Name] = e.Url;
        Notify();
    }

    /// <summary>Unread and mentions for every other workspace on this account.</summary>
    public async Task LoadSummaries()
    {
        // One request per other workspace, one after another; a failure removes that workspace's
        // summary instead of leaving an old one.
        foreach (var w in Workspaces.Where(x => x.Id != WorkspaceId).ToList())
        {
            try { Summaries[w.Id] = await Api.Get<WorkspaceSummary>("/summary", w.Id); }
            catch { Summaries.Remove(w.Id); }
        }
        Notify();
    }

    /// <summary>Mentions waiting in the other workspaces.</summary>
    public int MentionsElsewhere => Summaries.Where(kv => kv.Key != WorkspaceId).Sum(kv => kv.Value.Mentions);

    /// <summary>The workspace this computer last opened.</summary>
    static string? LastWorkspace()
    {
        // The stored id is trimmed; a missing file or a read error gives null.
        try { return File.Exists(LastWorkspaceFile) ? File.ReadAllText(LastWorkspaceFile).Trim() : null; }
        catch { return null; }
    }

    /// <summary>
    /// Write errors are ignored, so the next start simply falls back to the first workspace.
    /// </summary>
    static void RememberWorkspace(string id)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LastWorkspaceFile)!);
            File.WriteAllText(LastWorkspaceFile, id);
        }
        catch { }
    }

    /// <summary>
    /// Asking for the open workspace does nothing. Workspace data is cleared and Loading announced
    /// before the fetch, so the old workspace's channels are never shown under the new one;
    /// WorkspaceId itself changes inside OpenWorkspace.
    /// </summary>
    public async Task SwitchWorkspace(string id)
    {
        if (id == WorkspaceId) return;
        Users.Clear(); Channels.Clear(); Messages.Clear(); Threads.Clear(); HasMore.Clear(); Reads.Clear(); typing.Clear();
        Selected = null; OpenThreadId = null;
        Phase = Phase.Loading; Notify();
        try { await OpenWorkspace(id); }
        catch (Exception e)
        {
            // A failed open leaves Failed with the message in Problem.
            Phase = Phase.Failed; Problem = e.Message; Notify();
        }
    }

    /// <summary>Reads the account's workspaces again, opening <paramref name="open"/> when given.</summary>
    public async Task ReloadSession(string? open = null)
    {
        // Unlike Start, an error here, including a 401, goes to the caller.
        var s = await Api.Get<SessionInfo>("/session");
        Account = s.Account;
        Workspaces = s.Workspaces;
        if (s.Account == null) { Phase = Phase.SignedOut; Notify(); return; }
        // With no workspace left, the live connection stops as well.
        if (Workspaces.Count == 0) { live?.Stop(); Phase = Phase.NoWorkspace; Notify(); return; }
        // The requested workspace, else the current one, else the first: open null with the
        // current one gone picks Workspaces[0].
        var target = Workspaces.FirstOrDefault(w => w.Id == open)
            ?? Workspaces.FirstOrDefault(w => w.Id == WorkspaceId)
            ?? Workspaces[0];
        // Clearing WorkspaceId gets past SwitchWorkspace's same-id check, so the current workspace
        // is reopened whenever it isn't Ready.
        if (target.Id != WorkspaceId || Phase != Phase.Ready)
        {
            WorkspaceId = null;
            await SwitchWorkspace(target.Id);
        }
        else Notify();
    }

    /// <summary>
    /// The end is the chosen day at 23:59:00 as a local date-time string with no offset.
    /// </summary>
    static object LarkSync(DateTime until, string every)
        => new { until = until.ToString("yyyy-MM-dd") + "T23:59:00", every };

    public Task<LarkDmStatus> LarkStatus() => Api.Get<LarkDmStatus>("/lark/dms", WorkspaceId);

    /// <summary>
    /// The sync block is added only when an end date is given; the return is the url from the
    /// reply, or empty when it is null.
    /// </summary>
    public async Task<string> LarkStart(bool groups, bool reactions, DateTime? syncUntil, string every)
    {
        object body = syncUntil is { } until
            ? new { groups, reactions, sync = LarkSync(until, every) }
            : new { groups, reactions };
        var r = await Api.Post<JsonElement>("/lark/dms/start", body, WorkspaceId);
        return r.GetProperty("url").GetString() ?? "";
    }

    public Task<LarkDmStatus> LarkCarryOn(bool groups, bool reactions)
        => Api.Post<LarkDmStatus>("/lark/dms/background", new { groups, reactions }, WorkspaceId);

    public Task<LarkDmStatus> LarkSaveSync(DateTime until, string every)
        => Api.Post<LarkDmStatus>("/lark/dms/sync", LarkSync(until, every), WorkspaceId);

    /// <summary>
    /// The same endpoint as LarkSaveSync, with a stop flag instead of a schedule.
    /// </summary>
    public Task<LarkDmStatus> LarkStopSync()
        => Api.Post<LarkDmStatus>("/lark/dms/sync", new { stop = true }, WorkspaceId);

    public event Action? CalendarChanged;

    /// <summary>
    /// Carries no data; listeners refetch whatever they show.
    /// </summary>
    void OnCalendarEvent() => Dispatcher.UIThread.Post(() => CalendarChanged?.Invoke());

    public Task SyncCalendar(int id) => Api.Post<JsonElement>($"/calendars/{id}/sync", new { }, WorkspaceId);

    /// <summary>
    /// The start is sent in Unix milliseconds or as null, and the request goes without a workspace
    /// id.
    /// </summary>
    public async Task<ZoomMeeting> CreateZoomMeeting(string topic, DateTime? start, int minutes)
        => (await Api.Post<ZoomMeetingEnvelope>("/zoom/meetings",
            new { topic, start = start is { } s ? new DateTimeOffset(s).ToUnixTimeMilliseconds() : (long?)null, minutes }, null)).Meeting;

    public async Task<List<MailTemplate>> MailTemplates()
        => (await Api.Get<MailTemplateList>("/mail/templates", WorkspaceId)).Templates;

    /// <summary>
    /// An id updates that template, no id creates one, and either way the reply's full list comes
    /// back.
    /// </summary>
    public async Task<List<MailTemplate>> SaveMailTemplate(int? id, string name, string body)
    {
        var r = id is int existing
            ? await Api.Patch<MailTemplateList>($"/mail/templates/{existing}", new { name, body }, WorkspaceId)
            : await Api.Post<MailTemplateList>("/mail/templates", new { name, body }, WorkspaceId);
        return r.Templates;
    }

    public async Task<List<MailTemplate>> DeleteMailTemplate(int id)
        => (await Api.Delete<MailTemplateList>($"/mail/templates/{id}", WorkspaceId)).Templates;

    public async Task<List<MailScheduled>> MailScheduled()
        => (await Api.Get<MailScheduledList>("/mail/scheduled", WorkspaceId)).Scheduled;

    public async Task<List<MailScheduled>> CancelMailScheduled(int id)
        => (await Api.Delete<MailScheduledList>($"/mail/scheduled/{id}", WorkspaceId)).Scheduled;

    public async Task<MailFolder> CreateMailFolder(int account, string name)
        => (await Api.Post<MailFolderEnvelope>(MailPath(account, "/folders"), new { name }, WorkspaceId)).Folder;

    public async Task<MailFolder> RenameMailFolder(int account, string path, string name)
        => (await Api.Patch<MailFolderEnvelope>(MailPath(account, "/folders"), new { path, name }, WorkspaceId)).Folder;

    /// <summary>
    /// The folder path goes in the query string, escaped by Q.
    /// </summary>
    public Task DeleteMailFolder(int account, string path)
        => Api.Delete<JsonElement>(MailPath(account, "/folders?path=" + Q(path)), WorkspaceId);

    /// <summary>
    /// A reply without a count gives 0.
    /// </summary>
    public async Task<int> EmptyMailFolder(int account, string folder)
        => (await Api.Post<MailEmptied>(MailPath(account, "/empty"), new { folder }, WorkspaceId)).Deleted ?? 0;

    public Task<MailUnsubscribeResult> MailUnsubscribe(int account, string folder, int uid)
        => Api.Post<MailUnsubscribeResult>(MailPath(account, "/unsubscribe"), new { folder, uid }, WorkspaceId);

    public async Task<List<MailRule>> MailRules(int account)
        => (await Api.Get<MailRuleList>(MailPath(account, "/rules"), WorkspaceId)).Rules;

    /// <summary>
    /// An id updates that rule and no id creates one; both return the account's full rule list.
    /// </summary>
    public async Task<List<MailRule>> SaveMailRule(int account, int? id, string name, List<MailRuleCondition> conditions, MailRuleAction action)
    {
        var r = id is int existing
            ? await Api.Patch<MailRuleList>(MailPath(account, $"/rules/{existing}"), new { name, conditions, action }, WorkspaceId)
            : await Api.Post<MailRuleList>(MailPath(account, "/rules"), new { name, conditions, action }, WorkspaceId);
        return r.Rules;
    }

    public async Task<List<MailRule>> SetMailRuleEnabled(int account, int id, bool enabled)
        => (await Api.Patch<MailRuleList>(MailPath(account, $"/rules/{id}"), new { enabled }, WorkspaceId)).Rules;

    public async Task<List<MailRule>> DeleteMailRule(int account, int id)
        => (await Api.Delete<MailRuleList>(MailPath(account, $"/rules/{id}"), WorkspaceId)).Rules;

    public Task<MailRuleList> RunMailRules(int account)
        => Api.Post<MailRuleList>(MailPath(account, "/rules/run"), new { }, WorkspaceId);

    public Task<SignaturePreview> SignaturePreview(Dictionary<string, object> fields)
        => Api.Post<SignaturePreview>("/mail/signatures/preview", new { fields }, WorkspaceId);

    /// <summary>
    /// Set from the bootstrap and replaced by the onboarding calls below.
    /// </summary>
    public OnboardingState? Onboarding { get; private set; }

    /// <summary>Where "we've seen this one" is remembered — an app the web page hears from
    /// even once is one fewer to tell how to install.</summary>
    static readonly string SeenFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Nook", "seen-app");

    /// <summary>
    /// Reported once per workspace on this computer: a listed id returns early, and an id is added
    /// only after the POST succeeds, so a failure is tried again on the next bootstrap.
    /// </summary>
    async Task ReportAppSeen()
    {
        if (WorkspaceId is not { } wid) return;
        try
        {
            // Read errors fall into the catch below, which skips the report for this bootstrap.
            var seen = File.Exists(SeenFile) ? File.ReadAllLines(SeenFile).ToHashSet() : [];
            if (seen.Contains(wid)) return;
            // One POST is what marks the checklist line done and gives the page its
            // "never mind the link" sentence.
            Onboarding = (await Api.Post<OnboardingEnvelope>("/me/seen-app", new { source = "windows" }, wid)).Onboarding;
            seen.Add(wid);
            Directory.CreateDirectory(Path.GetDirectoryName(SeenFile)!);
            File.WriteAllLines(SeenFile, seen);
            Notify();
        }
        catch { }
    }

    /// <summary>
    /// Errors leave Onboarding as it was.
    /// </summary>
    public async Task RefreshOnboarding()
    {
        try { Onboarding = (await Api.Get<OnboardingEnvelope>("/onboarding", WorkspaceId)).Onboarding; Notify(); }
        catch { }
    }

    /// <summary>
    /// Errors leave Onboarding as it was and the checklist shown.
    /// </summary>
    public async Task HideChecklist()
    {
        try { Onboarding = (await Api.Post<OnboardingEnvelope>("/onboarding", new { hideChecklist = true }, WorkspaceId)).Onboarding; Notify(); }
        catch { }
    }

    public async Task FinishWelcome()
    {
        try { Onboarding = (await Api.Post<OnboardingEnvelope>("/onboarding", new { welcomeDone = true }, WorkspaceId)).Onboarding; Notify(); }
        catch { }
    }

    /// <summary>
    /// Null when we aren't in a channel named "general"; -1 stands in for no user when Me is null,
    /// so nothing matches.
    /// </summary>
    public Channel? General => Channels.Values.FirstOrDefault(c => c.Name == "general" && c.MemberIds.Contains(Me?.Id ?? -1));

    /// <summary>
    /// Sets a status with no end time.
    /// </summary>
    public async Task SetStatus(string emoji, string text)
        => KeepMe((await Api.Post<UserEnvelope>("/me/status", new { emoji, text }, WorkspaceId)).User);

    public async Task UploadAvatar(string fileName, Stream data, string? contentType)
        => KeepMe((await Api.Upload<UserEnvelope>("/me/avatar", WorkspaceId, fileName, data, contentType)).User);

    /// <summary>
    /// Replies from the profile endpoints replace Me. Email always comes from the current Me, Prefs
    /// only when the reply has none, and the Users entry is replaced too.
    /// </summary>
    void KeepMe(User u)
    {
        Me = u with { Email = Me?.Email, Prefs = u.Prefs ?? Me?.Prefs };
        Users[u.Id] = Me;
        Notify();
    }

    /// <summary>
    /// Starts as "light" until ApplyPrefs runs; an account with no theme pref then becomes "system"
    /// and fires ThemeChanged.
    /// </summary>
    public string Theme { get; private set; } = "light";

    /// <summary>Tells the window to repaint its own colours.</summary>
    public event Action<string>? ThemeChanged;

    /// <summary>
    /// Local and unspecified kinds are converted with the machine's offset.
    /// </summary>
    static long Ms(DateTime local) => new DateTimeOffset(local).ToUnixTimeMilliseconds();

    /// <summary>Sets the status text, and with it do-not-disturb and busy — until the status
    /// ends, or a year / the end of today when it has no end.</summary>
    public async Task SetStatus(string emoji, string text, DateTime? until, bool mute, bool busy)
    {
        // Three requests in a row, each replacing Me, so a failure partway keeps the earlier ones.
        long? ms = until is { } u ? Ms(u) : null;
        KeepMe((await Api.Post<UserEnvelope>("/me/status", new { emoji, text, until = ms }, WorkspaceId)).User);
        var yearAway = Ms(DateTime.Now.AddDays(365));
        // Midnight tonight minus one second, so 23:59:59 today.
        var endOfToday = Ms(DateTime.Today.AddDays(1).AddSeconds(-1));
        // Mute with no end lasts a year, and an unticked mute sends null.
        KeepMe((await Api.Post<UserEnvelope>("/me/dnd", new { until = mute ? ms ?? yearAway : (long?)null }, WorkspaceId)).User);
        // Busy with no end lasts until the end of today, and an unticked busy sends null.
        KeepMe((await Api.Post<UserEnvelope>("/me/busy", new { until = busy ? ms ?? endOfToday : (long?)null }, WorkspaceId)).User);
    }

    /// <summary>
    /// Empty status with both do-not-disturb and busy sent as null.
    /// </summary>
    public Task ClearStatus() => SetStatus("", "", null, false, false);

    /// <summary>
    /// Name and title are trimmed before sending.
    /// </summary>
    public async Task UpdateProfile(string name, string title)
        => KeepMe((await Api.Patch<UserEnvelope>("/me", new { name = name.Trim(), title = title.Trim() }, WorkspaceId)).User);

    public async Task RemoveAvatar()
        => KeepMe((await Api.Delete<UserEnvelope>("/me/avatar", WorkspaceId)).User);

    /// <summary>This computer's time zone as an IANA id.</summary>
    public static string DeviceTimeZone
    {
        // An id containing '/' is already IANA and is used as it is; a Windows id is converted and
        // kept unchanged if conversion fails.
        get
        {
            var id = TimeZoneInfo.Local.Id;
            if (id.Contains('/')) return id;
            return TimeZoneInfo.TryConvertWindowsIdToIanaId(id, out var iana) ? iana : id;
        }
    }

    public static List<string> TimeZones()
    {
        // Ordinal sorted set, so Windows zones mapping to the same IANA id appear once, and the
        // device zone is added even when it didn't convert.
        var zones = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var z in TimeZoneInfo.GetSystemTimeZones())
        {
            if (z.Id.Contains('/')) zones.Add(z.Id);
            else if (TimeZoneInfo.TryConvertWindowsIdToIanaId(z.Id, out var iana)) zones.Add(iana);
        }
        zones.Add(DeviceTimeZone);
        return zones.ToList();
    }

    /// <summary>
    /// The mode is stored as a pref alongside the zone, so ReportTimeZone can tell a manual choice
    /// apart.
    /// </summary>
    public async Task SetTimeZone(string mode, string zone)
        => KeepMe((await Api.Patch<UserEnvelope>("/me",
            new { timeZone = zone, prefs = new Dictionary<string, object> { ["timeZoneMode"] = mode } }, WorkspaceId)).User);

    /// <summary>
    /// Does nothing without a user, when the zone was chosen manually, or when it already matches;
    /// a failed update is ignored.
    /// </summary>
    async Task ReportTimeZone()
    {
        if (Me == null || Me.Prefs?.TimeZoneMode == "manual") return;
        var zone = DeviceTimeZone;
        if (zone == Me.TimeZone) return;
        try { KeepMe((await Api.Patch<UserEnvelope>("/me", new { timeZone = zone }, WorkspaceId)).User); }
        catch { }
    }

    public Task ChangePassword(string current, string next)
        => Api.Post<JsonElement>("/account/password", new { current, next });

    /// <summary>
    /// A missing or non-numeric count counts as 0, which gives the no-other-devices message.
    /// </summary>
    public async Task<string> SignOutOthers()
    {
        var r = await Api.Delete<JsonElement>("/account/sessions/others", null);
        var count = r.TryGetProperty("signedOut", out var n) && n.ValueKind == JsonValueKind.Number ? n.GetInt32() : 0;
        return count == 0 ? L.T("app.auth.noOtherDevices") : L.T("settings.account.signedOutOthers", ("count", count));
    }

    /// <summary>Current linked sign-in methods — null when they can't be read.</summary>
    public async Task<IdentityList?> Identities()
    {
        // Any error gives null.
        try { return await Api.Get<IdentityList>("/account/identities"); }
        catch { return null; }
    }

    public Task Unlink(string provider) => Api.Delete<bool>("/account/identities/" + provider, null);

    /// <summary>
    /// Any error gives an empty list.
    /// </summary>
    public async Task<List<PasskeyInfo>> Passkeys()
    {
        try { return (await Api.Get<PasskeyList>("/account/passkeys")).Passkeys; }
        catch { return []; }
    }

    public Task RemovePasskey(string id) => Api.Delete<bool>("/account/passkeys/" + id, null);

    /// <summary>
    /// Any error gives null.
    /// </summary>
    public async Task<TwoStepStatus?> TwoStepStatus()
    {
        try { return await Api.Get<TwoStepStatus>("/account/2fa"); }
        catch { return null; }
    }

    public Task<TwoStepSetup> TwoStepSetup() => Api.Post<TwoStepSetup>("/account/2fa/setup", new { });

    /// <summary>
    /// The code is trimmed first; the reply's backup codes are returned for display.
    /// </summary>
    public async Task<List<string>> TwoStepEnable(string code)
        => (await Api.Post<BackupCodeList>("/account/2fa/enable", new { code = code.Trim() })).BackupCodes;

    public Task TwoStepDisable(string code)
        => Api.Post<JsonElement>("/account/2fa/disable", new { code = code.Trim() });

    public async Task<List<string>> TwoStepNewBackupCodes(string code)
        => (await Api.Post<BackupCodeList>("/account/2fa/backup-codes", new { code = code.Trim() })).BackupCodes;

    /// <summary>
    /// Refetches first, so the value reflects the server at this moment.
    /// </summary>
    public async Task<ZoomStatus> FreshZoomStatus()
    {
        await LoadZoomStatus();
        return Zoom!;
    }

    /// <summary>
    /// Errors are ignored.
    /// </summary>
    public async Task DisconnectZoom()
    {
        try { await Api.Post<JsonElement>("/zoom/disconnect", new { }, null); } catch { }
    }

    /// <summary>Opens — or creates — the conversation with these people, somewhere to
    /// message a colleague.</summary>
    public async Task OpenDm(IEnumerable<int> userIds)
    {
        // A DM we already track keeps its counts and last-read id, like Keep but without
        // announcing before Select does.
        var ch = (await Api.Post<ChannelEnvelope>("/dms", new { userIds = userIds.ToList() }, WorkspaceId)).Channel;
        Channels[ch.Id] = Channels.TryGetValue(ch.Id, out var old)
            ? ch with { Unread = old.Unread, Mentions = old.Mentions, LastReadId = old.LastReadId }
            : ch;
        await Select(ch.Id);
    }

    /// <summary>
    /// Any server path as an absolute URL on the same base.
    /// </summary>
    public Uri Web(string pathAndQuery) => new(Api.Base, pathAndQuery);

    public async Task<SharedEmail> SharedEmail(string id)
        => (await Api.Get<SharedEmailEnvelope>($"/shared-emails/{id}", WorkspaceId)).Email;

    /// <summary>
    /// Takes the full "/api/w/" path with the workspace id written into it, instead of passing
    /// WorkspaceId as the other calls do.
    /// </summary>
    public Task<byte[]> SharedEmailPart(string id, int n)
        => Api.Bytes($"/api/w/{WorkspaceId}/shared-emails/{id}/parts/{n}");

    /// <summary>Whether the live connection is up.</summary>
    public bool Connected { get; private set; }

    /// <summary>True once the connection has dropped and not yet recovered.</summary>
    public bool Offline { get; private set; }

    /// <summary>
    /// The connection for the open workspace; OpenWorkspace stops it and builds a new one.
    /// </summary>
    Live? live;

    /// <summary>
    /// Title, body, channel id, thread parent id and whether to play a sound, in the order
    /// MaybeAlert raises them.
    /// </summary>
    public event Action<string, string, int, int?, bool>? Alert;
    /// <summary>
    /// DMs count every unread message and channels only their mentions: a DM with 3 unread plus a
    /// channel with 10 unread and 2 mentions gives 5.
    /// </summary>
    public int UnreadEverywhere => Channels.Values.Sum(c => c.IsDM ? c.Unread ?? 0 : c.Mentions ?? 0);
    /// <summary>
    /// Carries an error message to show.
    /// </summary>
    public event Action<string>? Oops;

    /// <summary>
    /// The argument is a channel id, a negated thread parent id, or null meaning redraw everything.
    /// </summary>
    public event Action<int?>? Changed;

    /// <summary>
    /// Always posts, so callers on socket threads can use it, and listeners always run on the UI
    /// thread.
    /// </summary>
    void Notify(int? channelId = null) => Dispatcher.UIThread.Post(() => Changed?.Invoke(channelId));

    /// <summary>
    /// Problem is set at once, while Oops is posted to the UI thread.
    /// </summary>
    public void Report(Exception e)
    {
        Problem = e.Message;
        // Shown once, rather than sitting invisibly in state until the next thing redraws.
        Dispatcher.UIThread.Post(() => Oops?.Invoke(e.Message));
    }

    /// <summary>Asks the server who we are. Draws the right screen.</summary>
    public async Task Start()
    {
        // A 401 means signed out and any other error shows the Failed screen; neither is thrown to
        // the caller.
        try
        {
            var s = await Api.Get<SessionInfo>("/session");
            Account = s.Account;
            Workspaces = s.Workspaces;
            if (Account == null) { Phase = Phase.SignedOut; Notify(); return; }
            if (Workspaces.Count == 0) { Phase = Phase.NoWorkspace; Notify(); return; }
            // Prefers the workspace saved on this computer — falling back to the first one
            // when that's gone or never existed.
            var saved = LastWorkspace();
            await OpenWorkspace((Workspaces.FirstOrDefault(w => w.Id == saved) ?? Workspaces[0]).Id);
        }
        catch (ApiException e) when (e.Status == 401)
        {
            Phase = Phase.SignedOut; Notify();
        }
        catch (Exception e)
        {
            Phase = Phase.Failed; Problem = e.Message; Notify();
        }
    }

    /// <summary>
    /// Returns the two-step ticket when the server asks for a code, for VerifyTwoStep to finish;
    /// otherwise loads the session and returns null.
    /// </summary>
    public async Task<string?> SignIn(string email, string password)
    {
        var r = await Api.Post<JsonElement>("/auth/login", new { email, password });
        if (r.ValueKind == JsonValueKind.Object && r.TryGetProperty("twoFactor", out var tf) && tf.ValueKind == JsonValueKind.True)
            return r.GetProperty("ticket").GetString();
        await Start();
        return null;
    }

    /// <summary>
    /// The code is trimmed; success loads the session just as a direct sign-in does.
    /// </summary>
    public async Task VerifyTwoStep(string ticket, string code)
    {
        await Api.Post<JsonElement>("/auth/2fa/verify", new { ticket, code = code.Trim() });
        await Start();
    }

    /// <summary>Asks the server for the rows of a QR code for this data. Null when it can't
    /// be reached — the caller says so rather than hanging.</summary>
    public async Task<(int Size, List<string> Squares)?> QrSquares(string data)
    {
        // Any error, including a reply missing size or rows, gives null.
        try
        {
            var r = await Api.Get<JsonElement>("/auth/qr?data=" + Uri.EscapeDataString(data));
            return (r.GetProperty("size").GetInt32(),
                r.GetProperty("rows").EnumerateArray().Select(x => x.GetString() ?? "").ToList());
        }
        catch { return null; }
    }

    /// <summary>
    /// Signed in, the code gone (the server answered 410), or the wait ended by timeout or
    /// cancellation.
    /// </summary>
    public enum QrResult { SignedIn, Cancelled, Stopped }

    /// <summary>Waits up to ten minutes for a sign-in finished in the browser. True once signed in.</summary>
    public async Task<bool> SignInWithBrowser(string poll, CancellationToken stop)
    {
        // Polls every two seconds for up to ten minutes. The ContinueWith swallows Task.Delay's
        // cancellation so the token is checked by the loop, a reply with "pending" keeps waiting,
        // and any other reply means signed in.
        var until = DateTime.Now.AddMinutes(10);
        while (DateTime.Now < until && !stop.IsCancellationRequested)
        {
            await Task.Delay(2000, stop).ContinueWith(_ => { });
            if (stop.IsCancellationRequested) break;
            // Only status 0 is retried; any other API error ends the wait and goes to the caller.
            try
            {
                var r = await Api.Post<JsonElement>("/auth/app-code", new { code = "poll-" + poll });
                if (r.ValueKind == JsonValueKind.Object && r.TryGetProperty("pending", out _)) continue;
                await Start();
                return true;
            }
            catch (ApiException e) when (e.Status == 0) { /* the line dropped a moment — keep waiting */ }
        }
        return false;
    }

    /// <summary>
    /// The same polling as SignInWithBrowser, but each pending reply reports whether the code has
    /// been scanned, and a 410 ends with Cancelled.
    /// </summary>
    public async Task<QrResult> WaitForQr(string poll, CancellationToken stop, Action<bool> scanned)
    {
        var until = DateTime.Now.AddMinutes(10);
        while (DateTime.Now < until && !stop.IsCancellationRequested)
        {
            await Task.Delay(2000, stop).ContinueWith(_ => { });
            if (stop.IsCancellationRequested) break;
            try
            {
                var r = await Api.Post<JsonElement>("/auth/app-code", new { code = "poll-" + poll });
                if (r.ValueKind == JsonValueKind.Object && r.TryGetProperty("pending", out _))
                {
                    scanned(r.TryGetProperty("scanned", out var s) && s.ValueKind == JsonValueKind.True);
                    continue;
                }
                await Start();
                return QrResult.SignedIn;
            }
            catch (ApiException e) when (e.Status == 410) { return QrResult.Cancelled; }
            catch (ApiException e) when (e.Status == 0) { /* the line dropped a moment — keep waiting */ }
        }
        return QrResult.Stopped;
    }

    /// <summary>The code shown as two groups of three. Case stops being an issue too.</summary>
    public static string HandoffCode(string poll)
        => (poll[..3] + "-" + poll[3..6]).ToUpperInvariant();

    /// <summary>
    /// Logout errors are ignored so the local sign-out always happens; only users, channels,
    /// messages and the selection are cleared here.
    /// </summary>
    public async Task SignOut()
    {
        try { await Api.Post<bool>("/auth/logout", new { }); } catch { }
        live?.Stop();
        Api.ForgetSession();
        Users.Clear(); Channels.Clear(); Messages.Clear(); Selected = null;
        Phase = Phase.SignedOut; Notify();
    }

    /// <summary>
    /// Order matters: the old connection stops, WorkspaceId is set so the bootstrap targets the new
    /// workspace, and Ready plus the new connection come only after the bootstrap succeeds. If it
    /// throws, no connection starts and the caller sets Failed.
    /// </summary>
    public async Task OpenWorkspace(string id)
    {
        live?.Stop();
        WorkspaceId = id;
        await LoadBootstrap();
        Phase = Phase.Ready;
        live = new Live(Api, id);
        live.Event += OnEvent;
        // Captured so the Connected handler can tell whether this connection is still the current
        // one.
        var socket = live;
        // An older workspace's connection still winding down must not mark this one offline.
        live.Connected += c => { if (live == socket) { Connected = c; Offline = !c; Notify(); } };
        // A reconnect reloads the whole bootstrap to catch up on what was missed while
        // disconnected.
        live.Reconnected += () => LoadBootstrap();
        live.Start();
        // Zoom status and the other workspaces' summaries load in the background and aren't
        // awaited.
        _ = LoadZoomStatus();
        RememberWorkspace(id);
        _ = LoadSummaries();
        Notify();
    }

    /// <summary>
    /// Replaces state from one snapshot. Prefs are applied right after Me, so clock, theme and
    /// language are set before the redraw, and a selected channel has its messages refetched
    /// without waiting.
    /// </summary>
    async Task LoadBootstrap()
    {
        var b = await Api.Get<Bootstrap>("/bootstrap", WorkspaceId);
        Me = b.Me;
        ApplyPrefs(b.Me.Prefs);
        Workspace = b.Workspace;
        Users.Clear();
        foreach (var u in b.Users) Users[u.Id] = u;
        Bots.Clear();
        foreach (var b2 in b.Bots ?? []) Bots[b2.Id] = b2;
        Channels.Clear();
        foreach (var c in b.Channels) Channels[c.Id] = c;
        Online.Clear();
        foreach (var id in b.OnlineIds) Online.Add(id);
        Gifs = b.Gifs;
        Groups = b.Groups ?? [];
        ApplyExtras(b);
        LoadCalls(b.Calls);
        Onboarding = b.Onboarding;
        // Both run in the background, and each catches its own errors.
        _ = ReportAppSeen();
        _ = ReportTimeZone();
        if (Selected is { } sel) _ = LoadMessages(sel);
        Notify();
    }

    /// <summary>
    /// Entry point for every live event; a type not handled here goes to OnChatEvent.
    /// </summary>
    void OnEvent(string type, JsonElement e)
    {
        T? Read<T>(string name) => e.TryGetProperty(name, out var v) ? v.Deserialize<T>(Json.Options) : default;

        switch (type)
        {
            case "message" or "message_update":
                var m = Read<Message>("message");
                if (m == null) return;
                // Already showing it — our own send or an edit — so it doesn't count as new.
                var pending = Messages.TryGetValue(m.ChannelId, out var held) && held.Any(x => x.Id == m.Id)
                    || (m.ParentId is { } threadParent && Threads.TryGetValue(threadParent, out var heldReplies) && heldReplies.Any(x => x.Id == m.Id));
                Upsert(m);
                // Only a new message ends its author's typing indicator; an edit leaves it.
                if (type == "message") StoppedTyping(m);
                // Alerts skip edits, messages already shown, call records and our own messages,
                // except ones a bot posted under our id; the decision runs on the UI thread.
                if (type == "message" && !pending && !m.IsCallRecord && !(m.UserId == Me?.Id && m.BotId == null)
                    && Channels.TryGetValue(m.ChannelId, out var ac))
                    Dispatcher.UIThread.Post(() => MaybeAlert(m, ac));
                // Only new top-level messages change the sidebar's preview and counts; replies
                // don't.
                if (type == "message" && m.ParentId == null && Channels.TryGetValue(m.ChannelId, out var c))
                {
                    var isMine = m.UserId == Me?.Id && m.BotId == null;
                    var isOpen = Selected == m.ChannelId && WindowActive;
                    // A call record previews as localized call or missed-call text, and anything
                    // else as plain text with names and group handles filled in.
                    var preview = m.IsCallRecord
                        ? L.T(m.Call?.Missed == true ? "server.preview.missedCall" : "server.preview.call")
                        : Markup.Plain(m.Body, id => Users.GetValueOrDefault(id)?.Name, GroupHandle);
                    c = c with { LastMessageAt = m.CreatedAt, LastMessage = new LastMessage(m.Id, m.UserId, m.BotId, preview) };
                    // Counts rise only for a message not already shown, not ours, not in the open
                    // focused channel, and not a call record unless the call was missed.
                    if (!pending && !isMine && !isOpen && (!m.IsCallRecord || m.Call?.Missed == true))
                    {
                        c = c with { Unread = (c.Unread ?? 0) + 1 };
                        // Channel-wide pings and announcements count as mentions as well as direct
                        // @-mentions and mentions of a group we belong to.
                        if (Me != null && (m.Body.Contains($"<@{Me.Id}>") || m.Body.Contains("<!channel>") || m.Body.Contains("<!here>")
                                           || m.Kind == "announcement" || Groups.Any(g => g.MemberIds.Contains(Me.Id) && m.Body.Contains($"<!g:{g.Id}>"))))
                            c = c with { Mentions = (c.Mentions ?? 0) + 1 };
                    }
                    Channels[m.ChannelId] = c;
                    // A message arriving in the channel being looked at is read at once.
                    if (isOpen) MarkRead(m.ChannelId);
                }
                Notify();
                break;
            case "channel" when Read<Channel>("channel") is { } ch:
                // The socket's own snapshot carries only who's in it — not what you've read.
                // Accepting it unchanged would wipe that on the next refresh.
                if (Channels.TryGetValue(ch.Id, out var had))
                    ch = ch with { Unread = had.Unread, Mentions = had.Mentions, LastReadId = had.LastReadId };
                Channels[ch.Id] = ch;
                Notify();
                break;
            // Fills our own Prefs and Email the way PutUser does, and also reapplies our prefs.
            case "user" when Read<User>("user") is { } u:
                if (u.Id == Me?.Id) { u = u with { Prefs = u.Prefs ?? Me.Prefs, Email = u.Email ?? Me.Email }; Me = u; ApplyPrefs(u.Prefs); }
                Users[u.Id] = u;
                Notify();
                break;
            // Online follows each presence event.
            case "presence" when e.TryGetProperty("userId", out var uid) && e.TryGetProperty("online", out var on):
                if (on.GetBoolean()) Online.Add(uid.GetInt32()); else Online.Remove(uid.GetInt32());
                Notify();
                break;
            // "signal" goes to the call handler too, which has no case for it and ignores it.
            case "call" or "call_ended" or "call_error" or "signal":
                OnCallEvent(type, e);
                break;
            case "calendar_events" or "calendars_changed":
                OnCalendarEvent();
                break;
            // The server asked for a full reload; it isn't awaited.
            case "resync":
                _ = LoadBootstrap();
                break;
            default:
                OnChatEvent(type, e);
                break;
        }
    }

    /// <summary>
    /// Hour24 is true unless the clock pref is exactly "12", so missing prefs give a 24-hour clock.
    /// The theme event fires only on a change, while a set language is applied every time.
    /// </summary>
    void ApplyPrefs(Prefs? p)
    {
        L.Hour24 = p?.Clock != "12";
        var theme = p?.Theme ?? "system";
        if (theme != Theme)
        {
            Theme = theme;
            Dispatcher.UIThread.Post(() => ThemeChanged?.Invoke(theme));
        }
        var lang = p?.Language;
        if (lang != null) Dispatcher.UIThread.Post(() => L.SetPref(lang));
    }

    /// <summary>
    /// Non-DM channels always pass and DMs only when we're a member; newest activity first, with
    /// never-used channels last.
    /// </summary>
    public IEnumerable<Channel> Sorted(Func<Channel, bool> which)
        => Channels.Values.Where(c => c.MemberIds.Contains(Me?.Id ?? -1) || !c.IsDM)
            .Where(which).OrderByDescending(c => c.LastMessageAt ?? 0);

    /// <summary>A direct message's name is the people in it.</summary>
    public string Title(Channel c)
    {
        // Channels show their name, or empty when it has none.
        if (!c.IsDM) return c.Name ?? "";
        // A DM is shown as the people in it — a bot's name only appears on messages.
        var names = c.MemberIds.Where(id => id != Me?.Id).Select(id => Users.GetValueOrDefault(id)?.Name ?? L.T("lib.store.someone")).ToList();
        // A DM with only us in it gets the self-DM label; otherwise the names are joined with
        // commas.
        return names.Count == 0 ? L.T("lib.store.selfDm", ("name", Me?.Name ?? "")) : string.Join(", ", names);
    }

    /// <summary>The handle of the group with this id, or null when the workspace has no such group.</summary>
    public string? GroupHandle(int id) => Groups.FirstOrDefault(g => g.Id == id)?.Handle;

    /// <summary>
    /// A known bot's name wins over the user's; otherwise the user's name, or the placeholder for
    /// someone unknown.
    /// </summary>
    public string NameOf(int userId, int? botId)
        => botId is int bot && Bots.TryGetValue(bot, out var b) ? b.Name : Users.GetValueOrDefault(userId)?.Name ?? L.T("lib.store.someone");

    public async Task Select(int channelId)
    {
        // Remember where the read finished — once it's marked read below, the channel
        // stops knowing which messages were new, and the divider would be gone by the
        // time the window draws.
        RememberUnread(channelId);
        // Selected is set and announced before the fetch so the view switches at once; marking
        // read waits until messages are loaded.
        Selected = channelId;
        Notify();
        await LoadMessages(channelId);
        MarkRead(channelId);
    }

    /// <summary>
    /// Replaces the channel's list with the newest page, top-level only and sorted by id. Errors
    /// set Problem and redraw without the Oops message that Report raises.
    /// </summary>
    async Task LoadMessages(int channelId)
    {
        try
        {
            var page = await Api.Get<MessagePage>($"/channels/{channelId}/messages", WorkspaceId);
            Messages[channelId] = page.Messages.Where(m => m.ParentId == null).OrderBy(m => m.Id).ToList();
            HasMore[channelId] = page.HasMore ?? false;
            Notify(channelId);
        }
        catch (Exception e) { Problem = e.Message; Notify(); }
    }

    /// <summary>
    /// Counts are cleared locally only when there are some; the request goes out every time and its
    /// result, including failure, is discarded.
    /// </summary>
    public void MarkRead(int channelId)
    {
        if (Channels.TryGetValue(channelId, out var c) && ((c.Unread ?? 0) > 0 || (c.Mentions ?? 0) > 0))
        {
            Channels[channelId] = c with { Unread = 0, Mentions = 0 };
            Notify();
        }
        _ = Api.Post<bool>($"/channels/{channelId}/read", new { }, WorkspaceId).ContinueWith(_ => { });
    }

    /// <summary>
    /// Only people are encoded here, not groups as in EncodeMentions, and no announcement flag is
    /// sent.
    /// </summary>
    public async Task Send(int channelId, string text, int? parentId = null, List<string>? fileIds = null)
    {
        // You type names; the message stores something only this client can resolve.
        var encoded = Markup.EncodeMentions(text, Users.Values);
        var e = await Api.Post<MessageEnvelope>($"/channels/{channelId}/messages",
            new { body = encoded, parentId, fileIds = fileIds is { Count: > 0 } ? fileIds : null }, WorkspaceId);
        Upsert(e.Message);
    }

    /// <summary>
    /// Bytes already in memory, with the type given by the caller.
    /// </summary>
    public async Task<FileInfo> UploadBytes(string name, byte[] data, string type)
        => (await Api.UploadRaw<FileEnvelope>("/files", WorkspaceId, name, data, type)).File;

    /// <summary>
    /// The content type is guessed from the file name by Mime.
    /// </summary>
    public async Task<FileInfo> Upload(string name, Stream data)
    {
        var type = Mime(name);
        return (await Api.Upload<FileEnvelope>("/files", WorkspaceId, name, data, type)).File;
    }

    /// <summary>
    /// Matched by extension, case-insensitively: "Photo.JPG" gives image/jpeg, and an unknown or
    /// missing extension gives application/octet-stream.
    /// </summary>
    static string Mime(string name) => System.IO.Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".heic" => "image/heic",
        ".pdf" => "application/pdf",
        ".txt" => "text/plain",
        ".csv" => "text/csv",
        ".zip" => "application/zip",
        ".doc" => "application/msword",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".xls" => "application/vnd.ms-excel",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ".mp4" => "video/mp4",
        ".mov" => "video/quicktime",
        _ => "application/octet-stream"
    };

    /// <summary>
    /// The server returns the message with its reactions updated.
    /// </summary>
    public async Task React(Message m, string emoji)
    {
        var r = await Api.Post<MessageEnvelope>($"/messages/{m.Id}/reactions", new { emoji }, WorkspaceId);
        Upsert(r.Message);
    }

    /// <summary>
    /// Groups are encoded as well as people, unlike Send.
    /// </summary>
    public async Task Edit(Message m, string text)
    {
        var encoded = EncodeMentions(text);
        var r = await Api.Patch<MessageEnvelope>($"/messages/{m.Id}", new { body = encoded }, WorkspaceId);
        Upsert(r.Message);
    }

    /// <summary>
    /// After the server delete, a copy marked deleted with an empty body replaces the message, so
    /// it keeps its place in the list.
    /// </summary>
    public async Task Delete(Message m)
    {
        await Api.Delete<bool>($"/messages/{m.Id}", WorkspaceId);
        Upsert(m with { Deleted = true, Body = "" });
    }

    public bool IsAdmin => Me?.Role is "owner" or "admin";

    /// <summary>
    /// Never for DMs; owners and admins manage any channel, creators their own, and managers only
    /// channels they are in.
    /// </summary>
    public bool CanManage(Channel c) =>
        !c.IsDM && Me != null && (IsAdmin || c.CreatedBy == Me.Id || (Me.Role == "manager" && c.MemberIds.Contains(Me.Id)));

    /// <summary>Updates a channel we're already tracking — the caller's fields change,
    /// the activity (and what they've read) stay as they were.</summary>
    void Keep(Channel ch)
    {
        if (Channels.TryGetValue(ch.Id, out var had))
            ch = ch with { Unread = had.Unread, Mentions = had.Mentions, LastReadId = had.LastReadId };
        Channels[ch.Id] = ch;
        Notify();
    }

    /// <summary>
    /// The change object is sent as is, and the reply goes through Keep.
    /// </summary>
    public async Task PatchChannel(int id, object change)
        => Keep((await Api.Patch<ChannelEnvelope>($"/channels/{id}", change, WorkspaceId)).Channel);

    public async Task AddMembers(int id, List<int> userIds)
        => Keep((await Api.Post<ChannelEnvelope>($"/channels/{id}/members", new { userIds }, WorkspaceId)).Channel);

    /// <summary>
    /// The member list is trimmed locally instead of refetched.
    /// </summary>
    public async Task RemoveMember(int id, int userId)
    {
        await Api.Delete<bool>($"/channels/{id}/members/{userId}", WorkspaceId);
        if (Channels.TryGetValue(id, out var c))
            Keep(c with { MemberIds = c.MemberIds.Where(x => x != userId).ToList() });
    }

    /// <summary>
    /// The channel is dropped locally only after the server agrees, and the selection clears if it
    /// was that channel.
    /// </summary>
    public async Task Leave(int id)
    {
        await Api.Post<bool>($"/channels/{id}/leave", new { }, WorkspaceId);
        Channels.Remove(id);
        if (Selected == id) Selected = null;
        Notify();
    }

    /// <summary>
    /// Reloads the whole bootstrap afterwards instead of patching one channel.
    /// </summary>
    public async Task MakeGeneral(int id)
    {
        await Api.Post<bool>($"/channels/{id}/make-general", new { }, WorkspaceId);
        await LoadBootstrap();
    }

    /// <summary>Who a DM could swallow into a group.</summary>
    public async Task<(List<int> People, bool OnlyMine)> CombinePeople(int channelId)
    {
        // If the options can't be read, falls back to the channel's own members with OnlyMine
        // false.
        try
        {
            var r = await Api.Get<JsonElement>($"/channels/{channelId}/combine-options", WorkspaceId);
            return (r.GetProperty("people").EnumerateArray().Select(x => x.GetInt32()).ToList(),
                    r.TryGetProperty("onlyMine", out var mine) && mine.ValueKind == JsonValueKind.True);
        }
        catch { return (Channels.GetValueOrDefault(channelId)?.MemberIds ?? [], false); }
    }

    /// <summary>
    /// Duplicate people are removed before sending; afterwards the whole bootstrap reloads and the
    /// resulting channel is selected.
    /// </summary>
    public async Task<int> Combine(int channelId, List<int>? dmWith, int? into)
    {
        var r = await Api.Post<JsonElement>($"/channels/{channelId}/combine",
            new { dmWith = dmWith?.Distinct().ToList(), into }, WorkspaceId);
        var target = r.GetProperty("channelId").GetInt32();
        await LoadBootstrap();
        await Select(target);
        return target;
    }

    /// <summary>
    /// Null closes the panel. The replies replace the cached thread wholesale, and the parent is
    /// upserted so the channel's copy matches the server's.
    /// </summary>
    public async Task OpenThread(int? parentId)
    {
        OpenThreadId = parentId;
        Notify();
        if (parentId is not int id) return;
        try
        {
            var page = await Api.Get<ThreadPage>($"/messages/{id}/thread", WorkspaceId);
            Threads[id] = page.Replies.OrderBy(m => m.Id).ToList();
            Upsert(page.Parent);
            Notify();
        }
        catch (Exception e) { Problem = e.Message; Notify(); }
    }

    /// <summary>
    /// Typing in the main column; the message sent has no parentId.
    /// </summary>
    public void Typing(int channelId) => live?.Send(new { type = "typing", channelId });

    public bool WindowActive { get; private set; } = true;

    /// <summary>Tells the server whether the window is in focus, and marks the open channel
    /// read when it comes back.</summary>
    public void SetWindowActive(bool active)
    {
        // Read by MaybeAlert and by OnEvent's unread counting.
        WindowActive = active;
        live?.Send(new { type = "focus", active });
        // Coming back to the window marks the open channel read.
        if (active && Selected is int id) MarkRead(id);
    }

    /// <summary>Should a new message raise an alert? Decided by the notification settings:
    /// everything, DMs, mentions, channel-wide pings, or threads you're part of.</summary>
    bool WantsAlert(Message m, Channel c)
    {
        // Rules are checked in order and the first that applies decides: notify-all for channels
        // we're in, then DMs, direct or group mentions, channel-wide pings and announcements, and
        // finally threads. Each pref counts as on when unset.
        if (Me == null) return false;
        var p = Me.Prefs;
        if (p?.NotifyAll == true && c.MemberIds.Contains(Me.Id)) return true;
        if (c.IsDM) return p?.NotifyDm != false;
        var body = m.Body;
        if (body.Contains($"<@{Me.Id}>") || Groups.Any(g => g.MemberIds.Contains(Me.Id) && body.Contains($"<!g:{g.Id}>")))
            return p?.NotifyMention != false;
        if (body.Contains("<!channel>") || body.Contains("<!here>") || m.Kind == "announcement")
            return p?.NotifyChannel != false;
        if (m.ParentId is int parent && p?.NotifyThreads != false)
        {
            // Thread interest is judged only from loaded data: a root we wrote in the channel's
            // list, or a reply of ours in a cached thread.
            var root = Messages.GetValueOrDefault(c.Id)?.FirstOrDefault(x => x.Id == parent)?.UserId;
            if ((root == Me.Id) || (Threads.GetValueOrDefault(parent)?.Any(x => x.UserId == Me.Id) == true))
                return true;
        }
        return false;
    }

    void MaybeAlert(Message m, Channel c)
    {
        if (Me == null || !WantsAlert(m, c)) return;
        // No alert for the channel already being looked at.
        if (Selected == c.Id && WindowActive) return;
        if (Me.DndUntil is { } d && d > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) return;
        if (PausedOffWork) return;
        var p = Me.Prefs;
        // The badge style never raises a banner.
        if (p?.AlertStyle == "badge") return;
        // A call is already pulling your attention — two banners for one thing is the
        // kind of noise people turn everything off over.
        if (p?.MuteInCalls != false && ActiveCall != null) return;
        string title, body;
        // With details off, the banner shows only the workspace name and a generic line.
        if (p?.BannerDetails != false)
        {
            title = c.IsDM ? NameOf(m.UserId, m.BotId) : L.T("workspace.alert.inChannel", ("name", NameOf(m.UserId, m.BotId)), ("channel", c.Name));
            body = Markup.Plain(m.Body, id => Users.GetValueOrDefault(id)?.Name, GroupHandle);
            // A message with no text shows a sent-file or new-message line instead.
            if (body.Length == 0) body = m.Files?.Count > 0 ? L.T("workspace.alert.sentFile") : L.T("sidebar.newMessage");
        }
        else { title = Workspace?.Name ?? "Nook"; body = L.T("workspace.alert.newMessage"); }
        Alert?.Invoke(title, body, c.Id, m.ParentId, p?.Sound != false);
    }

    /// <summary>
    /// Replies go only into a thread already cached and are otherwise dropped; top-level messages
    /// create the channel's list when needed. A known id is replaced in place, a new one appended
    /// and the list re-sorted, and thread changes are announced as the negated parent, so a reply
    /// under 40 notifies -40.
    /// </summary>
    void Upsert(Message m)
    {
        if (m.ParentId is int parent)
        {
            if (!Threads.TryGetValue(parent, out var list)) return;
            var i = list.FindIndex(x => x.Id == m.Id);
            if (i >= 0) list[i] = m; else { list.Add(m); list.Sort((a, b) => a.Id.CompareTo(b.Id)); }
            Notify(-parent);
            return;
        }
        if (!Messages.TryGetValue(m.ChannelId, out var ml)) ml = Messages[m.ChannelId] = [];
        var j = ml.FindIndex(x => x.Id == m.Id);
        if (j >= 0) ml[j] = m; else { ml.Add(m); ml.Sort((a, b) => a.Id.CompareTo(b.Id)); }
        Notify(m.ChannelId);
    }

    public async Task SignInWithPasskey(nint window) { await WebAuthn.SignIn(Api, window); await Start(); }
    public Task AddPasskey(nint window) => WebAuthn.Add(Api, window);

    /// <summary>Which sign-in methods the server offers — null when it can't be reached.</summary>
    public async Task<SignInProviders?> SignInProviders()
    {
        try { return await Api.Get<SignInProviders>("/auth/providers"); }
        catch { return null; }
    }

    /// <summary>
    /// The return path carries the same poll code that SignInWithBrowser polls for.
    /// </summary>
    public Uri SocialStart(string provider, string poll)
        => new(Api.Base, "/api/auth/" + provider + "/start?next=" + Uri.EscapeDataString("/api/auth/app-handoff?poll=" + poll));

    public Task MergePerson(int id, int into)
        => Api.Post<JsonElement>($"/users/{id}/merge", new { into }, WorkspaceId);

    /// <summary>People a person could be merged into — same first name first, joined
    /// members before the rest, then by name.</summary>
    public List<User> MergeCandidates(User person)
    {
        // Candidates sharing the first name come first, then joined members before not-joined
        // ones, then by name; deactivated users and bots are left out.
        var mine = FirstName(person);
        return Users.Values
            .Where(u => u.Id != person.Id && u.Deactivated != true && u.Role != "bot")
            .OrderBy(u => FirstName(u) == mine ? 0 : 1)
            .ThenBy(u => u.NotJoined == true ? 1 : 0)
            .ThenBy(u => u.Name.ToLowerInvariant())
            .ToList();
    }

    public static string MergeLabel(User u)
    {
        var label = u.Name;
        if (u.NotJoined == true) label += " " + L.T("modals.merge.notJoinedSuffix");
        if (u.Email is { Length: > 0 } email && !email.EndsWith("@import.invalid")) label += " · " + email;
        return label;
    }

    /// <summary>
    /// The name is trimmed, and the session is reloaded with the new workspace opened.
    /// </summary>
    public async Task CreateWorkspace(string name)
    {
        var r = await Api.Post<WorkspaceRefEnvelope>("/workspaces", new { name = name.Trim() });
        await ReloadSession(r.Workspace.Id);
    }

    /// <summary>The workspace slug and token out of an invite link, or null if it isn't one.</summary>
    public static (string, string)? Invite(string link)
    {
        // ".../invite/team-1/Ab_c" gives ("team-1", "Ab_c"); the slug part must be lowercase
        // letters, digits or hyphens.
        var match = Regex.Match(link.Trim(), @"/invite/([a-z0-9-]+)/([\w-]+)");
        if (!match.Success) return null;
        return (match.Groups[1].Value, match.Groups[2].Value);
    }

    public async Task JoinWorkspace(string link)
    {
        // An unrecognised link throws before any request, as the same ApiException type the server
        // calls raise.
        if (Invite(link) is not { } invite)
            throw new ApiException(400, L.T("auth.invite.invalidTitle"));
        var r = await Api.Post<WorkspaceRefEnvelope>("/workspaces/" + invite.Item1 + "/join/" + invite.Item2, new { });
        await ReloadSession(r.Workspace.Id);
    }

    /// <summary>
    /// Sets the status text with an optional end time, leaving do-not-disturb and busy alone.
    /// </summary>
    public async Task SetOwnStatus(string emoji, string text, DateTime? until)
    {
        long? ms = until is { } u ? new DateTimeOffset(u).ToUnixTimeMilliseconds() : null;
        KeepMe((await Api.Post<UserEnvelope>("/me/status", new { emoji, text, until = ms }, WorkspaceId)).User);
    }

    /// <summary>
    /// Removed when nothing is unread, so no divider shows; a null LastReadId becomes 0, which
    /// treats every message from others as new.
    /// </summary>
    void RememberUnread(int channelId)
    {
        if (Channels.TryGetValue(channelId, out var c) && (c.Unread ?? 0) > 0)
            UnreadFrom[channelId] = c.LastReadId ?? 0;
        else
            UnreadFrom.Remove(channelId);
    }

    /// <summary>The first message someone else sent after where you'd read to — where the
    /// "new" divider goes.</summary>
    public int? FirstUnreadId(int channelId, IEnumerable<Message> list)
    {
        // With an after-id of 100 and messages 99 from someone, 101 ours and 102 from someone, the
        // divider goes at 102.
        if (!UnreadFrom.TryGetValue(channelId, out var after)) return null;
        return list.FirstOrDefault(m => m.Id > after && m.UserId != Me?.Id)?.Id;
    }

    /// <summary>
    /// Null when there's no event, it has already ended, or the request fails.
    /// </summary>
    public async Task<NextMeeting?> NextMeeting()
    {
        try
        {
            var ev = (await Api.Get<NextMeetingEnvelope>("/events/next", WorkspaceId)).Event;
            return ev != null && ev.EndLocal > DateTime.Now ? ev : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// The scope goes into the query as given, unescaped.
    /// </summary>
    public async Task<List<TaskItem>> Tasks(string scope)
        => (await Api.Get<TaskList>("/tasks?scope=" + scope, WorkspaceId)).Tasks;

    /// <summary>
    /// No notes or message link; an empty file list is sent as null.
    /// </summary>
    public Task CreateTask(string title, int? assigneeId, long? dueAt, List<string>? fileIds = null, bool? allDay = null)
        => Api.Post<JsonElement>("/tasks", new { title, assigneeId, dueAt, allDay,
            fileIds = fileIds is { Count: > 0 } ? fileIds : null }, WorkspaceId);

    public async Task<TaskItem> AttachTaskFiles(int id, List<string> fileIds)
        => (await Api.Post<TaskEnvelope>($"/tasks/{id}/files", new { fileIds }, WorkspaceId)).Task;

    public async Task<TaskItem> RemoveTaskFile(int id, string fileId)
        => (await Api.Delete<TaskEnvelope>($"/tasks/{id}/files/{fileId}", WorkspaceId)).Task;

    public Task SetTaskDone(int id, bool done)
        => Api.Patch<JsonElement>($"/tasks/{id}", new { done }, WorkspaceId);

    public Task DeleteTask(int id) => Api.Delete<bool>($"/tasks/{id}", WorkspaceId);

    /// <summary>
    /// Owner and due time are optional and sent as null when absent.
    /// </summary>
    public Task Mark(int messageId, string kind, int? ownerId = null, long? dueAt = null)
        => Api.Post<JsonElement>($"/messages/{messageId}/mark", new { kind, ownerId, dueAt }, WorkspaceId);

    public Task SetMarkOpen(int messageId, bool open)
        => Api.Post<JsonElement>($"/messages/{messageId}/mark/state", new { open }, WorkspaceId);

    public async Task<List<Message>> ChannelDecisions(int channelId)
        => (await Api.Get<MessagePage>($"/channels/{channelId}/decisions", WorkspaceId)).Messages;

    public async Task<List<Message>> NeedsYou()
        => (await Api.Get<MessagePage>("/needs-you", WorkspaceId)).Messages;

    public Task<JsonElement> ZohoCalendarOptions()
        => Api.Get<JsonElement>("/calendars/zoho/options", WorkspaceId);

    public Task AddCalendar(object body) => Api.Post<JsonElement>("/calendars", body, WorkspaceId);

    /// <summary>
    /// Returns the url from the reply, or empty when it is null.
    /// </summary>
    public async Task<string> ConnectedCalendarStart(string kind)
    {
        var r = await Api.Post<JsonElement>("/calendars/" + kind + "/start", new { }, WorkspaceId);
        return r.GetProperty("url").GetString() ?? "";
    }

    public Task<ConnectedOptions> ConnectedCalendarOptions(string kind)
        => Api.Get<ConnectedOptions>("/calendars/" + kind + "/options", WorkspaceId);

    public Task RenameCalendar(int id, string name)
        => Api.Patch<JsonElement>($"/calendars/{id}", new { name = name.Trim() }, WorkspaceId);

    public async Task<string> StartGoogleMeet()
        => (await Api.Post<MeetLink>("/google/meet", new { }, WorkspaceId)).Url;

    public async Task<List<CalendarInfo>> Calendars()
        => (await Api.Get<CalendarList>("/calendars", WorkspaceId)).Calendars;

    /// <summary>
    /// Both ends go out as Unix milliseconds converted with the machine's offset.
    /// </summary>
    public async Task<List<CalEvent>> Events(DateTime from, DateTime to)
        => (await Api.Get<EventList>(
            $"/events?from={new DateTimeOffset(from).ToUnixTimeMilliseconds()}&to={new DateTimeOffset(to).ToUnixTimeMilliseconds()}",
            WorkspaceId)).Events;

    /// <summary>
    /// An id updates that event and no id creates one.
    /// </summary>
    public Task SaveEvent(int? id, object body)
        => id is int existing
            ? Api.Patch<JsonElement>($"/events/{existing}", body, WorkspaceId)
            : Api.Post<JsonElement>("/events", body, WorkspaceId);

    public Task DeleteEvent(int id) => Api.Delete<bool>($"/events/{id}", WorkspaceId);

    public async Task<List<CalendarPerson>> CalendarPeople()
        => (await Api.Get<CalendarPeopleList>("/calendars/people", WorkspaceId)).People;

    public async Task<List<CalendarInfo>> AddCalendarPerson(int userId)
        => (await Api.Post<CalendarList>("/calendars/people", new { userId }, WorkspaceId)).Calendars;

    public Task RemoveCalendarPerson(int userId) => Api.Delete<bool>($"/calendars/people/{userId}", WorkspaceId);

    public Task RemoveCalendar(int id) => Api.Delete<bool>($"/calendars/{id}", WorkspaceId);

    public Task SetCalendarVisible(int id, bool visible)
        => Api.Post<JsonElement>($"/calendars/{id}/prefs", new { visible }, WorkspaceId);

    /// <summary>
    /// Owners, admins and managers.
    /// </summary>
    public bool CanInvite => Me?.Role is "owner" or "admin" or "manager";

    public async Task<List<Invite>> Invites()
        => (await Api.Get<InviteList>("/invites", WorkspaceId)).Invites;

    /// <summary>
    /// A blank email is sent as null and the permanent flag only when true.
    /// </summary>
    public async Task<Invite> CreateInvite(string role, string email, List<int> channelIds, bool permanent = false)
        => (await Api.Post<InviteEnvelope>("/invites",
            new { role, email = string.IsNullOrWhiteSpace(email) ? null : email.Trim(), channelIds, permanent = permanent ? true : (bool?)null },
            WorkspaceId)).Invite;

    public Task RevokeInvite(string token) => Api.Delete<bool>("/invites/" + token, WorkspaceId);

    public async Task<PublicJoin> GetPublicJoin()
        => (await Api.Get<PublicJoinEnvelope>("/workspace/public-join", WorkspaceId)).PublicJoin;

    public async Task<PublicJoin> UpdatePublicJoin(object changes)
        => (await Api.Patch<PublicJoinEnvelope>("/workspace/public-join", changes, WorkspaceId)).PublicJoin;

    public async Task<PublicJoin> ResetPublicJoin()
        => (await Api.Post<PublicJoinEnvelope>("/workspace/public-join/reset", new { }, WorkspaceId)).PublicJoin;

    /// <summary>
    /// Sends one pref key. Unlike KeepMe, Prefs comes only from the reply and only Email falls back
    /// to the current Me.
    /// </summary>
    public async Task SetPref(string key, object? value)
    {
        var u = (await Api.Patch<UserEnvelope>("/me", new { prefs = new Dictionary<string, object?> { [key] = value } }, WorkspaceId)).User;
        Me = u with { Email = u.Email ?? Me?.Email };
        Users[u.Id] = Me;
        ApplyPrefs(u.Prefs);
        Notify();
    }

    static string Q(string s) => Uri.EscapeDataString(s);

    /// <summary>
    /// Account 3 with "/rules" gives "/mail/accounts/3/rules".
    /// </summary>
    static string MailPath(int account, string rest) => $"/mail/accounts/{account}{rest}";

    public async Task<List<MailAccount>> MailAccounts()
        => (await Api.Get<MailAccountList>("/mail/accounts", WorkspaceId)).Accounts;

    public async Task<List<MailFolder>> MailFolders(int account)
        => (await Api.Get<MailFolderList>(MailPath(account, "/folders"), WorkspaceId)).Folders;

    /// <summary>
    /// The folder is escaped, and the search term is added only when non-empty.
    /// </summary>
    public Task<MailListPage> MailMessages(int account, string folder, int page, string search)
        => Api.Get<MailListPage>(MailPath(account, $"/messages?folder={Q(folder)}&page={page}" + (search.Length > 0 ? "&q=" + Q(search) : "")), WorkspaceId);

    public async Task<MailMessage> MailMessage(int account, string folder, int uid)
        => (await Api.Get<MailMessageEnvelope>(MailPath(account, $"/message?folder={Q(folder)}&uid={uid}"), WorkspaceId)).Message;

    /// <summary>
    /// A full path with the "/api/w/" prefix, like FilePath.
    /// </summary>
    public string MailAttachmentUrl(int account, string folder, int uid, int index)
        => "/api/w/" + WorkspaceId + MailPath(account, $"/attachment?folder={Q(folder)}&uid={uid}&index={index}");

    public Task MailFlags(int account, string folder, List<int> uids, bool? seen = null, bool? flagged = null)
        => Api.Post<JsonElement>(MailPath(account, "/flags"), new { folder, uids, seen, flagged }, WorkspaceId);

    public Task MailMove(int account, string folder, List<int> uids, string to)
        => Api.Post<JsonElement>(MailPath(account, "/move"), new { folder, uids, to }, WorkspaceId);

    public Task MailSend(int account, object body)
        => Api.Post<JsonElement>(MailPath(account, "/send"), body, WorkspaceId);

    public Task MailShare(int account, string folder, int uid, int channelId, string note)
        => Api.Post<JsonElement>(MailPath(account, "/share"), new { folder, uid, channelId, note }, WorkspaceId);

    public async Task<List<MailPreset>> MailPresets()
        => (await Api.Get<MailPresetList>("/mail/presets", WorkspaceId)).Presets;

    public Task AddMailAccount(object body) => Api.Post<JsonElement>("/mail/accounts", body, WorkspaceId);

    public Task RemoveMailAccount(int id) => Api.Delete<bool>($"/mail/accounts/{id}", WorkspaceId);

    public Task UpdateMailAccount(int id, object body) => Api.Patch<JsonElement>($"/mail/accounts/{id}", body, WorkspaceId);

    public Task SetMailPassword(int id, string password)
        => Api.Patch<JsonElement>($"/mail/accounts/{id}", new { password }, WorkspaceId);

    public async Task<string> MailOAuthUrl(string provider)
    {
        var r = await Api.Post<JsonElement>("/mail/oauth/" + provider + "/start", new { }, WorkspaceId);
        return r.GetProperty("url").GetString() ?? "";
    }

    /// <summary>
    /// Sums "unseen" over all accounts, counting a missing or non-numeric value as 0; any error
    /// gives 0.
    /// </summary>
    public async Task<int> MailUnread()
    {
        try
        {
            var r = await Api.Get<JsonElement>("/mail/unread", WorkspaceId);
            return r.GetProperty("accounts").EnumerateArray()
                .Sum(x => x.TryGetProperty("unseen", out var n) && n.ValueKind == JsonValueKind.Number ? n.GetInt32() : 0);
        }
        catch { return 0; }
    }

    /// <summary>Falls back to the workspace's when you haven't set your own at
    /// all — not when you've set one that's off, which is how someone opts out.</summary>
    public WorkingHours? MyWorkingHours =>
        Me?.Prefs?.WorkingHours is { } mine ? mine : Workspace?.WorkingHours;

    /// <summary>The time zone working hours are measured in.</summary>
    public TimeZoneInfo MyZone => WorkingHours.Zone(Me?.TimeZone);

    /// <summary>True while outside working hours that are set to pause notifications.</summary>
    public bool PausedOffWork =>
        MyWorkingHours is { Enabled: true, PauseNotifications: true } h
        && h.State(MyZone, DateTimeOffset.UtcNow) is { } state && state.Item1;

    /// <summary>
    /// Null is sent as is; Prefs comes from the reply.
    /// </summary>
    public async Task SaveMyWorkingHours(WorkingHours? h)
    {
        var u = (await Api.Patch<UserEnvelope>("/me", new { prefs = new Dictionary<string, object?> { ["workingHours"] = h } }, WorkspaceId)).User;
        Me = u with { Email = u.Email ?? Me?.Email };
        Users[u.Id] = Me;
        Notify();
    }

    /// <summary>
    /// Hours that aren't enabled are sent as null, and the returned workspace goes through
    /// SetWorkspace so the switcher's name stays in step.
    /// </summary>
    public async Task SaveWorkspaceHours(WorkingHours? h)
    {
        var r = await Api.Patch<Nook.Ui.WorkspaceEnvelope>("/workspace",
            new Dictionary<string, object?> { ["workingHours"] = h is { Enabled: true } ? h : null }, WorkspaceId);
        SetWorkspace(r.Workspace);
    }

    /// <summary>Off-work notes of the people a message would reach — the other side of a DM,
    /// or anyone @named. At most two.</summary>
    public List<(int Id, string Note)> OffWorkNotes(Channel c, string text)
    {
        // For a DM, the other members. Any user whose name follows an "@" is added by plain
        // substring test, so "@Anna" also matches a user named Ann; duplicates and people without
        // a note are skipped, and at most two remain.
        List<int> ids = c.IsDM ? c.MemberIds.Where(id => id != Me?.Id).ToList() : [];
        if (text.Contains('@'))
            ids.AddRange(Users.Values.Where(u => u.Id != Me?.Id && text.Contains("@" + u.Name)).Select(u => u.Id));
        return ids.Distinct()
            .Select(id => Users.GetValueOrDefault(id))
            .Where(u => u != null)
            .Select(u => (u!.Id, Note: u.OffWorkNote))
            .Where(x => x.Note != null)
            .Take(2)
            .Select(x => (x.Id, x.Note!))
            .ToList();
    }

    /// <summary>
    /// Null until loaded, or after a failed load.
    /// </summary>
    public ZoomStatus? Zoom { get; private set; }

    /// <summary>
    /// Any failure sets Zoom to null.
    /// </summary>
    public async Task LoadZoomStatus()
    {
        try { Zoom = await Api.Get<ZoomStatus>("/zoom/status"); }
        catch { Zoom = null; }
    }

    public Task<ZoomSdkTicket> ZoomSdkTicket(ZoomJoin meeting)
        => Api.Post<ZoomSdkTicket>("/zoom/sdk", new { meetingNumber = meeting.MeetingNumber }, null);

    /// <summary>Whether to use the in-app client for this link — null when the link isn't
    /// Zoom's or the client isn't available.</summary>
    public ZoomJoin? ZoomJoinInNook(string link, string service, string topic = "Zoom meeting")
    {
        // An empty service name counts as possibly Zoom; any other name gives null.
        if (!string.IsNullOrEmpty(service) && service != "Zoom") return null;
        if (Zoom?.Available != true || !ZoomNative.Included) return null;
        return ZoomJoin.Parse(link, topic);
    }

    /// <summary>
    /// "  Mary Ann Lee " gives "mary", and a blank name gives an empty string.
    /// </summary>
    internal static string FirstName(User u)
        => u.Name.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
}

/// <summary>
/// Booting is the value before Start sets anything, since it is the enum's default.
/// </summary>
public enum Phase { Booting, SignedOut, NoWorkspace, Loading, Ready, Failed }
