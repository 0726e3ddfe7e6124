using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Nook.Core;

/// Nook's own UI language, separate from the Windows display language — so a Windows-in-Italian
/// user can still read Nook in English. "system" (the default) follows Windows; an explicit
/// en/es/it choice is remembered in <c>%AppData%\Nook\language</c>. Catalogs are flat JSON
/// dictionaries embedded under <c>i18n/</c>.
/// Raise <see cref="Changed"/> after switching; views re-apply their copy in response.
public static partial class L
{
    public static event Action? Changed;

    /// The languages Nook ships catalogs for.
    public static readonly string[] Languages = { "en", "es", "it", "fr", "de", "pl" };

    /// Each language's name **in that language** — the convention for a language picker, and the
    /// only spelling that stays legible to someone who can't yet read the UI.
    public static readonly Dictionary<string, string> Names = new()
    {
        ["en"] = "English",
        ["es"] = "Español",
        ["it"] = "Italiano",
        ["fr"] = "Français",
        ["de"] = "Deutsch",
        ["pl"] = "Polski",
    };

    public static string Lang { get; private set; } = "en";
    public static string Pref { get; private set; } = "system";
    static readonly Dictionary<string, Dictionary<string, string>> catalogs = new();
    static readonly string Saved =
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Nook", "language");

    public static bool Hour24 { get; set; } = true;

    static L()
    {
        // A missing or unreadable preference file is ignored and the default "system" stays.
        try { if (File.Exists(Saved)) Pref = File.ReadAllText(Saved).Trim(); }
        catch { }
        // Resolve runs after the saved value is read, so an unknown or garbled saved value falls
        // back to the system language rather than failing.
        Lang = Resolve(Pref);
        Culture = MakeCulture(Lang);
    }

    /// An explicit preference wins; otherwise Windows wins when Nook ships catalogs for it;
    /// otherwise English.
    public static string Resolve(string? pref)
    {
        if (pref is not null && Languages.Contains(pref)) return pref;
        var os = CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;
        var ui = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // Prefer InstalledUICulture when CurrentUICulture has no matching catalog.
        return Languages.Contains(ui) ? ui : (Languages.Contains(os) ? os : "en");
    }

    /// What `system` currently resolves to — for Settings' "System ({lang})".
    public static string SystemLanguage => Resolve("system");

    /// Store the choice and switch now; `system` clears the saved one. Returns whether the
    /// resolved language changed, so a caller that's rebuilding its window can hold off until
    /// `Changed` has fired.
    public static bool SetPref(string next)
    {
        // Anything outside Languages, including null, is treated as "system".
        var valid = next is not null && Languages.Contains(next) ? next : "system";
        if (valid != Pref)
        {
            Pref = valid;
            try
            {
                // The folder is created first because WriteAllText fails when the directory does
                // not exist.
                Directory.CreateDirectory(Path.GetDirectoryName(Saved)!);
                File.WriteAllText(Saved, valid);
            }
            catch { }
        }
        // Resolving happens even when the preference is unchanged, so switching from "system" to
        // the language it already resolves to returns false and raises no event.
        var resolved = Resolve(valid);
        if (resolved == Lang) return false;
        Lang = resolved;
        // Culture is updated before Changed fires, so handlers that reformat numbers and times see
        // the new culture.
        Culture = MakeCulture(resolved);
        Changed?.Invoke();
        return true;
    }

    /// `en` prefers British English (GB regional conventions — 24-hour, d MMM) while our
    /// <em>source</em> stays American.
    public static CultureInfo Culture { get; private set; }

    static CultureInfo MakeCulture(string lang)
    {
        if (lang == "en") return CultureInfo.GetCultureInfo("en-GB");
        var sys = CultureInfo.CurrentCulture;
        // The user's own regional culture is kept when its language matches, so their number and
        // date settings survive; an unknown name falls back to invariant.
        try { return sys.TwoLetterISOLanguageName == lang ? sys : CultureInfo.GetCultureInfo(lang); }
        catch { return CultureInfo.InvariantCulture; }
    }

    static Dictionary<string, string> Catalog(string lang)
    {
        // A catalog is cached after its first load, including an empty one for a missing resource,
        // so lookups never reparse.
        if (catalogs.TryGetValue(lang, out var c)) return c;
        c = new();
        try
        {
            using var s = typeof(L).Assembly.GetManifestResourceStream($"Nook.i18n.{lang}.json");
            if (s != null)
                foreach (var p in JsonDocument.Parse(s).RootElement.EnumerateObject())
                    // Server- and site-prefixed keys are skipped; only string values are kept.
                    if (!p.Name.StartsWith("server.") && !p.Name.StartsWith("site.")
                        && p.Value.ValueKind == JsonValueKind.String)
                        c[p.Name] = p.Value.GetString()!;
        }
        catch { }
        // A failed parse still caches whatever entries were read before the failure.
        return catalogs[lang] = c;
    }

    /// CLDR cardinal category for a number in a language.
    public static string PluralForm(string lang, double n)
    {
        // Fractions count as non-integers, so in Polish 1.5 gives "other" rather than "one".
        bool integer = n == Math.Floor(n);
        long w = (long)Math.Abs(n);
        switch (lang)
        {
            case "pl":
                if (!integer) return "other";
                if (w == 1) return "one";
                long m10 = w % 10, m100 = w % 100;
                // For example 22 gives "few" but 12 gives "many", because the teens are excluded.
                return m10 is >= 2 and <= 4 && m100 is not (>= 12 and <= 14) ? "few" : "many";
            case "fr":
                // French treats 0 and 1, and fractions below 2 like 1.5, as "one", since the whole
                // part is taken.
                if (w == 0 || w == 1) return "one";
                // For example 1000000 and 2000000 give "many"; 0 is excluded so it never reaches
                // this case.
                return integer && w != 0 && w % 1_000_000 == 0 ? "many" : "other";
            case "es" or "it":
                if (integer && w == 1) return "one";
                return integer && w != 0 && w % 1_000_000 == 0 ? "many" : "other";
            default:
                return integer && w == 1 ? "one" : "other";
        }
    }

    /// <summary>
    /// Integers get group separators with no decimals; fractional numbers keep at most two
    /// decimals, so 1234.567 gives "1,234.57" in en-GB.
    /// </summary>
    static string Format(object? v) => v switch
    {
        int or long or short => Convert.ToInt64(v).ToString("N0", Culture),
        double or float or decimal => Convert.ToDouble(v).ToString("#,0.##", Culture),
        null => "",
        _ => v.ToString() ?? "",
    };

    [GeneratedRegex(@"\{(\w+)\}")] private static partial Regex Placeholder();
    [GeneratedRegex(@"</?\w+>")] private static partial Regex Tag();

    /// Look up <paramref name="key"/> in the current language, falling back to English then to
    /// the key itself (so a missing translation degrades to English before a raw key). A
    /// string with a <c>{count}</c> operand resolves its plural branch: <c>key.one</c> /
    /// <c>key.few</c> / <c>key.many</c> / <c>key.other</c>.
    public static string T(string key, params (string, object?)[] vars)
    {
        var cur = Catalog(Lang);
        var en = Catalog("en");
        string? format;
        // Plural lookup only applies when count is numeric; a string or null count uses the plain
        // key.
        if (vars.FirstOrDefault(v => v.Item1 == "count").Item2
            is int or long or double or float or short or decimal)
        {
            // When neither catalog has key.other, the key is looked up unpluralised; otherwise the
            // current language's category wins, then its "other", then English with English rules.
            format = (cur.ContainsKey($"{key}.other") || en.ContainsKey($"{key}.other"))
                ? cur.GetValueOrDefault($"{key}.{PluralForm(Lang, Convert.ToDouble(vars.First(v => v.Item1 == "count").Item2))}")
                  ?? cur.GetValueOrDefault($"{key}.other")
                  ?? en.GetValueOrDefault($"{key}.{PluralForm("en", Convert.ToDouble(vars.First(v => v.Item1 == "count").Item2))}")
                  ?? en.GetValueOrDefault($"{key}.other")
                : cur.GetValueOrDefault(key) ?? en.GetValueOrDefault(key);
        }
        else
        {
            format = cur.GetValueOrDefault(key) ?? en.GetValueOrDefault(key);
        }
        // An unknown key comes back as the key itself.
        if (format is null) return key;
        if (vars.Length == 0) return format;
        return Placeholder().Replace(format, m =>
        {
            foreach (var (k, v) in vars)
                if (k == m.Groups[1].Value && v is not null) return Format(v);
            return m.Value;
        });
    }

    /// <see cref="T"/> with inline markup stripped — for surfaces that take plain text
    /// (notifications, accessibility text, terminal echo).
    public static string Plain(string key, params (string, object?)[] vars) =>
        Tag().Replace(T(key, vars), "");

    /// A clock-time like "09:05" when <see cref="Hour24"/> is set, otherwise the 12-hour form
    /// "9:05 PM", lowercased ("9:05 pm") for English.
    public static string Time(DateTime d)
    {
        // Only English is lowercased; other languages keep the culture's own AM/PM designators.
        return Hour24 ? d.ToString("HH:mm", Culture) : (Lang == "en" ? d.ToString("h:mm tt", Culture).ToLowerInvariant() : d.ToString("h:mm tt", Culture));
    }

    public static string Date(DateTime d, string format) => d.ToString(format, Culture);

    /// A day label — "today" / "yesterday" / "tomorrow" get natural phrasing, every other day falls
    /// back to <paramref name="format"/>.
    public static string Day(DateTime d, string format)
    {
        // Only the calendar day is compared, so any time on the same day counts as today, measured
        // against the local clock.
        var day = d.Date;
        if (day == DateTime.Today) return T("common.today");
        if (day == DateTime.Today.AddDays(-1)) return T("common.yesterday");
        if (day == DateTime.Today.AddDays(1)) return T("common.tomorrow");
        return d.ToString(format, Culture);
    }
}
