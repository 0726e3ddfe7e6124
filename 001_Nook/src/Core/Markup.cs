using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Nook.Core;

public record Span(SpanKind Kind, string Text, string? Url = null);
public record Block(bool IsCode, List<Span> Spans, string Code = "");

public static partial class Markup
{
    private const string Tlds = "com|org|net|co|uk|io|app|dev|ai|pl|de|fr|eu|us|info|shop|store|online|site|tech|xyz|biz|tv|ly|gg|ie|nl|es|ca|au|ch|se|dk|fi|pt|cz|gov|edu|ac|nz|jp|cn|hk|sg|ae|global|agency|studio|design|london|fashion|clothing|me";

    // Groups: 1 user mention, 2 channel/here, 3 group, 4 link, 5 inline code, 7 bold, 8 italic, 9 strike.
    [GeneratedRegex(@"<@(\d+)>|<!(channel|here)>|<!g:(\d+)>|(https?://[^\s<]+[^\s<.,:;""')\]!?]|(?<![\w@./:-])(?:www\.)?(?:[A-Za-z0-9](?:[A-Za-z0-9-]*[A-Za-z0-9])?\.)+(?:" + Tlds + @")(?![\w-])(?:[/?#][^\s<]*[^\s<.,:;""')\]!?])?)|`([^`\n]+)`|(\*\*|\*)(?=\S)(.+?)(?<=\S)\6|(?<![\w])_(?=\S)(.+?)(?<=\S)_(?![\w])|~(?=\S)(.+?)(?<=\S)~")]
    private static partial Regex Token();

    // Fences split: odd index = code block content, unless it is the last fragment (unclosed fence).
    public static List<Block> Blocks(string body, Func<int, string?> name, int? meId)
    {
        var blocks = new List<Block>();
        // Splitting on fences makes even indexes prose; "a```b```c" gives prose "a", code "b",
        // prose "c".
        var parts = body.Split("```");
        for (int i = 0; i < parts.Length; i++)
            if (i % 2 == 1 && i < parts.Length - 1)
            {
                // A short first line without spaces is a language tag and is dropped.
                var code = parts[i];
                var nl = code.IndexOf('\n');
                // Only a first line shorter than 20 characters with no space counts as a tag; a
                // fence with no newline keeps its whole content as code.
                if (nl is >= 0 and < 20 && !code[..nl].Contains(' '))
                    code = code[(nl + 1)..];
                blocks.Add(new Block(true, new(), code.Trim('\n')));
            }
            else if (parts[i].Trim().Length > 0)
                blocks.Add(new Block(false, Inline(Listed(parts[i].Trim('\n')), name, meId)));
        return blocks;
    }

    // Unknown mention ids fall back to a generic name.
    public static List<Span> Inline(string text, Func<int, string?> name, int? meId)
    {
        var spans = new List<Span>();
        int i = 0;
        foreach (Match m in Token().Matches(text))
        {
            if (m.Index > i)
                spans.Add(new(SpanKind.Text, text[i..m.Index]));
            // Groups are tested in pattern order; group 6 only holds the bold or italic marker, so
            // it is never tested itself.
            if (m.Groups[1].Success)
            { var id = int.Parse(m.Groups[1].Value); spans.Add(new(id == meId ? SpanKind.MeMention : SpanKind.Mention, "@" + (name(id) ?? L.T("common.someone")))); }
            else if (m.Groups[2].Success) spans.Add(new(SpanKind.Special, "@" + m.Groups[2].Value));
            else if (m.Groups[3].Success) spans.Add(new(SpanKind.Special, "@" + L.T("format.group"), "g:" + m.Groups[3].Value));
            else if (m.Groups[4].Success) { var u = m.Groups[4].Value; spans.Add(new(SpanKind.Link, u, u.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? u : "https://" + u)); }
            else if (m.Groups[5].Success) spans.Add(new(SpanKind.Code, m.Groups[5].Value));
            else if (m.Groups[7].Success) spans.Add(new(SpanKind.Bold, m.Groups[7].Value));
            else if (m.Groups[8].Success) spans.Add(new(SpanKind.Italic, m.Groups[8].Value));
            else if (m.Groups[9].Success) spans.Add(new(SpanKind.Strike, m.Groups[9].Value));
            // Text between matches becomes plain Text spans, so joining every span's Text rebuilds
            // the visible message.
            i = m.Index + m.Length;
        }
        if (i < text.Length) spans.Add(new(SpanKind.Text, text[i..]));
        return spans;
    }

    // List lines get an indented marker; a numbered line starts a list when it is `1.`, follows a list line,
    // or precedes another numbered line.
    public static string Listed(string text)
    {
        var lines = text.Split('\n');
        bool inCluster = false;
        for (int i = 0; i < lines.Length; i++)
        {
            var next = i + 1 < lines.Length ? lines[i + 1] : "";
            var ol = OlLine.Match(lines[i]);
            var ul = UlLine.Match(lines[i]);
            // A lone "2." between ordinary lines stays plain text, so a sentence starting with a
            // number isn't turned into a list item.
            if (ol.Success && (inCluster || OlLine.IsMatch(next) || ol.Groups[1].Value == "1"))
            {
                lines[i] = "\u2003" + ol.Groups[1].Value + ".\u2002" + ol.Groups[2].Value;
                inCluster = true;
            }
            else if (ul.Success)
            {
                lines[i] = "\u2003•\u2002" + ul.Groups[1].Value;
                inCluster = true;
            }
            else inCluster = false;
        }
        return string.Join('\n', lines);
    }
    static readonly Regex OlLine = new(@"^\s{0,3}(\d{1,3})[.)]\s+(.+)$"), UlLine = new(@"^\s{0,3}[-*•]\s+(.+)$");

    // Plain-text preview: a GIF becomes a label, mentions become names (a group its handle), fences are dropped.
    public static string Plain(string body, Func<int, string?> name, Func<int, string?>? group = null) =>
        IsGif(body) is not null ? "GIF" :
        Regex.Replace(Regex.Replace(Regex.Replace(body, @"<@(\d+)>", m => "@" + (name(int.Parse(m.Groups[1].Value)) ?? L.T("common.someone"))),
            @"<!g:(\d+)>", m => "@" + (group?.Invoke(int.Parse(m.Groups[1].Value)) ?? L.T("format.group"))),
            @"<!(channel|here)>", "@$1").Replace("```", "").Trim();

    // The GIF service: its API and its static CDN. Like NOOK_SERVER, a non-empty NOOK_GIFS points
    // both at another host (the API under /klipy, the files under /klipy-static/).
    static string? GifSite => Environment.GetEnvironmentVariable("NOOK_GIFS") is { Length: > 0 } s ? s.TrimEnd('/') : null;
    public static string GifApi => GifSite is { } s ? s + "/klipy" : "https://api.klipy.com";
    public static string GifMedia => GifSite is { } s ? s + "/klipy-static/" : "https://static.klipy.com/";

    // The GIF service's static CDN only; a GIF beside other text stays plain.
    public static string? IsGif(string body) =>
        Regex.IsMatch(body.Trim(), "^" + Regex.Escape(GifMedia) + @"\S+$") ? body.Trim() : null;

    // Up to six text elements of emoji, symbols and whitespace; joiner and variation selector are allowed.
    public static bool OnlyEmoji(string body)
    {
        var s = body.Trim();
        // The limit counts text elements, so a joined family emoji counts once toward the six.
        if (s.Length == 0 || new StringInfo(s).LengthInTextElements > 6) return false;
        for (int i = 0; i < s.Length;)
        {
            var c = char.ConvertToUtf32(s, i);
            // Code points at or above 0x1F000 or in 0x2190 to 0x2BFF pass; any letter, digit or
            // other symbol fails.
            if (!char.IsWhiteSpace(s, i) && c is not (0x200D or 0xFE0F) && c < 0x1F000 && c is < 0x2190 or > 0x2BFF)
                return false;
            // Surrogate pairs advance by two so the low half is never read as a separate
            // character.
            i += char.IsSurrogatePair(s, i) ? 2 : 1;
        }
        return true;
    }

    // Outbound `@Full Name` → `<@id>`; longest name first so a shorter name doesn't eat a longer one's prefix.
    // Deactivated users are skipped.
    public static string EncodeMentions(string text, IEnumerable<User> users)
    {
        // Broadcast words are encoded first and are not affected by the users list.
        var result = text.Replace("@channel", "<!channel>").Replace("@here", "<!here>");
        // A user named "Ann" would otherwise rewrite the start of "@Ann Lee" before the longer
        // name is tried.
        foreach (var u in users.Where(u => u.Deactivated != true).OrderByDescending(u => u.Name.Length))
            result = result.Replace("@" + u.Name, $"<@{u.Id}>");
        return result;
    }
}

public enum SpanKind { Text, Bold, Italic, Strike, Code, Mention, MeMention, Special, Link }
