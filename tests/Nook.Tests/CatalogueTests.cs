/*
 * Checks the English string catalogue against the app's source. It scans every .cs file under the
 * src folder for translation lookups whose key is a string literal, and records the placeholder
 * names passed as ("name", value) tuples in that call. One test requires each key, or its ".other"
 * form when a "count" is passed, to exist in en.json. Another requires every existing form of a
 * key to contain each passed placeholder in braces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Nook.Core;
using Xunit;

namespace Nook.Tests;

public class CatalogueTests
{
    // A lookup whose first argument is a whole string literal: L.T("key", ...), L.Plain, the LTrans
    // alias and the bare T( of `using static`.
    static readonly Regex Call = new(@"(?<![\w.])(?:(?:Nook\.Core\.)?(?:L|LTrans)\.)?(?:T|Plain)\(\s*""([\w.-]+)""\s*(?=[,)])");
    /// <summary>
    /// \G anchors the match at the index passed to Match. It only succeeds when a ("name", tuple
    /// opens exactly at that bracket.
    /// </summary>
    static readonly Regex Tuple = new(@"\G\(\s*""(\w+)""\s*,");

    static string Root()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "Nook.slnx"))) d = d.Parent!;
        return d.FullName;
    }

    internal static Dictionary<string, string> English() =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(Root(), "001_Nook", "i18n", "en.json")))!;

    // Each literal key the source looks up, with the ("name", value) placeholders passed at that
    // call; the catalogue skips server. and site. keys.
    static IEnumerable<(string Key, List<string> Names)> Lookups()
    {
        foreach (var file in Directory.EnumerateFiles(Path.Combine(Root(), "001_Nook", "src"), "*.cs", SearchOption.AllDirectories))
        {
            var s = File.ReadAllText(file);
            foreach (Match m in Call.Matches(s))
            {
                if (m.Groups[1].Value.StartsWith("server.") || m.Groups[1].Value.StartsWith("site.")) continue;
                var names = new List<string>();
                // Scans forward from the end of the match, counting bracket depth. It stops once
                // depth drops below zero, at the lookup's own closing paren. String and char
                // literals are skipped whole so brackets inside them are not counted.
                for (int i = m.Index + m.Length, depth = 0; i < s.Length && depth >= 0; i++)
                {
                    char c = s[i];
                    if (c == '"')
                    {
                        // For @"..." and @$"..." a doubled quote continues the string. Otherwise a
                        // backslash steps over the next character. The loop leaves i on the
                        // closing quote, which the outer i++ passes.
                        bool verbatim = s[i - 1] == '@' || s[i - 1] == '$' && s[i - 2] == '@';
                        for (i++; s[i] != '"' || (verbatim && s[i + 1] == '"'); i += !verbatim && s[i] == '\\' || s[i] == '"' ? 2 : 1) { }
                    }
                    else if (c == '\'') i = s.IndexOf('\'', i + (s[i + 1] == '\\' ? 3 : 2));
                    else if (c is '(' or '[' or '{')
                    {
                        // Only tuples opening at depth 0 are direct arguments of this lookup.
                        // Tuples inside nested calls or collections are ignored.
                        if (depth == 0 && Tuple.Match(s, i) is { Success: true } t) names.Add(t.Groups[1].Value);
                        depth++;
                    }
                    else if (c is ')' or ']' or '}') depth--;
                }
                yield return (m.Groups[1].Value, names);
            }
        }
    }

    [Fact]
    public void EveryLiteralKeyHasAnEnglishString()
    {
        var en = English();
        // A lookup passing "count" is plural, so its ".other" form is the key that must exist.
        var missing = Lookups().Select(l => l.Names.Contains("count") ? l.Key + ".other" : l.Key)
            .Where(k => !en.ContainsKey(k)).Distinct().ToList();
        Assert.Empty(missing);
    }

    [Fact]
    public void EveryStringKeepsItsCallersPlaceholders()
    {
        var en = English();
        // Every existing form of the key (plain, ".one", ".other") must contain each placeholder
        // passed at the call. Each miss is reported as "key: {name}".
        var lacking = Lookups()
            .SelectMany(l => new[] { l.Key, l.Key + ".one", l.Key + ".other" }.Where(en.ContainsKey)
                .SelectMany(k => l.Names.Where(n => !en[k].Contains("{" + n + "}")).Select(n => $"{k}: {{{n}}}")))
            .Distinct().ToList();
        Assert.Empty(lacking);
    }

    [Fact]
    public void PluralKeyGivesOneAndOtherForms()
    {
        // A count of 1 selects the ".one" form, and 3 selects ".other".
        Assert.Equal("1 reply", L.T("message.thread.replies", ("count", 1)));
        Assert.Equal("3 replies", L.T("message.thread.replies", ("count", 3)));
    }
}
