/*
 * Loads the English catalogue and every other shipped catalogue from the assembly's embedded
 * resources. It gathers every missing key or missing {placeholder} into one list, so a single
 * failure reports all the gaps at once.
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

public class TranslationTests
{
    // Each shipped catalogue has every English key, with its placeholders, and every plural branch
    // L.PluralForm can pick in that language.
    [Fact]
    public void EveryCatalogueCoversEnglish()
    {
        var en = CatalogueTests.English();
        var gaps = new List<string>();
        foreach (var lang in new[] { "es", "it", "fr", "de", "pl" })
        {
            using var s = typeof(L).Assembly.GetManifestResourceStream($"Nook.i18n.{lang}.json");
            if (s is null) { gaps.Add($"{lang}: no catalogue"); continue; }
            var cat = JsonSerializer.Deserialize<Dictionary<string, string>>(s)!;
            // The sample counts are meant to reach every plural category that L.PluralForm can
            // return for the language, including a fraction. Distinct leaves the set of branch
            // names to look for.
            var forms = new[] { 0, 1, 2, 5, 12, 22, 1_000_000, 1.5 }.Select(n => L.PluralForm(lang, n)).Distinct().ToList();
            foreach (var (key, text) in en)
            {
                // A key such as "x.one" has the stem "x". If English also has "x.other", the key
                // is plural, and the catalogue must hold "x.{form}" for each of this language's
                // forms. Any other key is checked as it stands.
                var stem = key.Contains('.') ? key[..key.LastIndexOf('.')] : key;
                foreach (var k in en.ContainsKey(stem + ".other") ? forms.Select(f => $"{stem}.{f}") : new[] { key })
                    if (!cat.TryGetValue(k, out var t)) gaps.Add($"{lang}: {k}");
                    else gaps.AddRange(Regex.Matches(text, @"\{\w+\}").Select(m => m.Value).Where(p => !t.Contains(p)).Select(p => $"{lang}: {k} lacks {p}"));
            }
        }
        // Distinct is needed because each English branch of a plural key checks the same set of
        // forms again.
        Assert.Empty(gaps.Distinct());
    }
}
