/*
 * Checks that every upper-case string literal in the app's source, plus the keys built by
 * Templates, Theme and Cues, exists in the embedded English JSON, and that each language's native
 * name differs from its code.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Tempo.Services;

namespace Tempo.Tests;

public class StringsTests
{
    // Upper-case literals in the code that are not string keys.
    static readonly string[] NotKeys = { "F11", "N0", "MMM", "MMMM", "PRO_ADDON_STOREID", "LIFETIME_ADDON_STOREID" };

    [Fact]
    public void EveryKeyTheCodeLooksUpIsInEnglish()
    {
        using var s = typeof(L).Assembly.GetManifestResourceStream("i18n.en.json")!;
        var en = JsonDocument.Parse(s).RootElement.EnumerateObject().Select(p => p.Name).ToHashSet();
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "src", "Tempo.csproj"))) dir = dir.Parent!;
        var keys = Directory.EnumerateFiles(Path.Combine(dir.FullName, "src"), "*.cs", SearchOption.AllDirectories)
            .Select(f => Regex.Replace(File.ReadAllText(f), "//.*", ""))
            .SelectMany(code => Regex.Matches(code, "\"([A-Z][A-Z0-9_]*[A-Z0-9])\"").Select(m => m.Groups[1].Value))
            .Except(NotKeys)
            .Concat(Templates.Keys.SelectMany(k => new[] { Templates.NameKey(k), Templates.DescriptionKey(k) }))
            .Concat(Theme.AccentNameKeys)
            .Concat(Cues.Packs.Select(Cues.PackNameKey));
        // Comparing against an empty array makes a failure print the missing keys.
        Assert.Equal(Array.Empty<string>(), keys.Distinct().Where(k => !en.Contains(k)).ToArray());
    }

    [Fact]
    public void LanguagesHaveTheirOwnNames()
    {
        L.Init("en");
        Assert.All(L.Languages, code => Assert.NotEqual(code, L.NativeName(code)));
        Assert.Equal("简体中文", L.NativeName("zh-cn"));
    }
}
