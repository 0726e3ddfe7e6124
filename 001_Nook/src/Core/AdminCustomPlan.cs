using System.Text.Json;
using System.Text.Json.Nodes;
namespace Nook.Core;

/** Custom plan override for a workspace. Nullable flags mean "inherit". */
public class AdminCustomPlan
{
    public string Name = "";
    public string? PriceNote;
    public LimitMode MembersMode;
    public int Members = 10;
    public LimitMode HistoryMode;
    public int HistoryDays = 10;
    public bool? GroupCalls, MailCalendar, Import, Bots;
    public long? ExpiresAt;

    /** null JSON ⇒ null (no custom override). */
    public static AdminCustomPlan? From(JsonElement? json)
    {
        // A missing, null or non-object element yields null, which callers read as "no custom
        // override", not an empty plan.
        if (json is not { ValueKind: JsonValueKind.Object } o) return null;
        string? Str(string k) => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        // Only real JSON booleans count; a string "true" or a number stays null and so inherits.
        bool? Bool(string k) => o.TryGetProperty(k, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;
        (LimitMode, int) Limit(string k)
        {
            // An absent key means the standard limit; the 10 is only a placeholder kept for the
            // editor.
            if (!o.TryGetProperty(k, out var v)) return (LimitMode.Standard, 10);
            // An explicit JSON null means unlimited, mirroring how ToJson writes Unlimited back as
            // null.
            if (v.ValueKind == JsonValueKind.Null) return (LimitMode.Unlimited, 10);
            // A non-integer or out-of-range number, such as 2.5 or 3000000000, falls back to
            // Standard rather than throwing.
            return v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? (LimitMode.Number, i) : (LimitMode.Standard, 10);
        }
        var c = new AdminCustomPlan { Name = Str("name") ?? "", PriceNote = Str("priceNote"), GroupCalls = Bool("groupCalls"), MailCalendar = Bool("mailCalendar"), Import = Bool("import"), Bots = Bool("bots") };
        (c.MembersMode, c.Members) = Limit("members");
        (c.HistoryMode, c.HistoryDays) = Limit("historyDays");
        // A malformed or fractional expiry is dropped silently, leaving the plan without an
        // expiry.
        if (o.TryGetProperty("expiresAt", out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var ea)) c.ExpiresAt = ea;
        return c;
    }

    /** Built by hand, not serialised from the C# property names: the wire uses `priceNote`, `import`, which differ. */
    public JsonObject ToJson()
    {
        var o = new JsonObject { ["name"] = Name.Trim() };
        // A blank or whitespace-only note is omitted rather than sent empty.
        if (!string.IsNullOrWhiteSpace(PriceNote)) o["priceNote"] = PriceNote;
        // Standard writes no key at all, so the server applies its default; that is distinct from
        // Unlimited, which writes null.
        void Limit(string k, LimitMode m, int n)
        {
            if (m == LimitMode.Unlimited) o[k] = null;
            else if (m == LimitMode.Number) o[k] = n;
        }
        Limit("members", MembersMode, Members);
        Limit("historyDays", HistoryMode, HistoryDays);
        // A null flag is left out so the workspace inherits the plan's feature; only an explicit
        // true or false overrides.
        if (GroupCalls is { } gc) o["groupCalls"] = gc;
        if (MailCalendar is { } mx) o["mailCalendar"] = mx;
        if (Import is { } im) o["import"] = im;
        if (Bots is { } bt) o["bots"] = bt;
        if (ExpiresAt is { } e) o["expiresAt"] = e;
        return o;
    }
}

/// <summary>How a plan limit is set: the plan's standard value, no limit, or a number. The order
/// matches the editor's three choices.</summary>
public enum LimitMode { Standard, Unlimited, Number }
