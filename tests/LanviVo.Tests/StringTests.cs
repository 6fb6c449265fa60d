/*
 * Checks the string resources against the sources by scanning the Core and App projects with
 * regexes for every key they read. Each key must be present in the neutral AppStrings.resx and in
 * every other supported language file, with the same numbered placeholders. A second test switches
 * ResxLocalizationService between cultures and checks its fallback for unknown keys.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using LanviVo.App.Services;
using LanviVo.Core;

namespace LanviVo.Tests;

public class StringTests
{
    /// <summary>
    /// Computed once, from the path this source file was compiled at, so the tests do not depend on
    /// the working directory.
    /// </summary>
    private static readonly string Root = FindRoot();

    /// <summary>
    /// Two levels up from the tests project folder gives the folder that holds src.
    /// </summary>
    private static string FindRoot([System.Runtime.CompilerServices.CallerFilePath] string here = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", ".."));

    /// <summary>
    /// Maps each data element's name attribute to its value element; a repeated name makes
    /// ToDictionary throw.
    /// </summary>
    private static Dictionary<string, string> Read(string file) =>
        XDocument.Load(file).Root!.Elements("data").ToDictionary(d => (string)d.Attribute("name")!, d => (string)d.Element("value")!);

    /// <summary>Every key the code and the XAML read, found in their sources.</summary>
    private static HashSet<string> KeysTheCodeReads()
    {
        // Group 1 is the key in each pattern: GetString or L calls with a literal, Translate
        // markup, AppStrings references and static string property declarations.
        var patterns = new[]
        {
            @"(?:GetString|\bL)\(\s*""(\w+)""\s*[,)]",
            @"loc:Translate (\w+)",
            @"strings:AppStrings\.(\w+)",
            @"public static string (\w+) \{",
        };
        var sources = new[] { "src/LanviVo.Core", "src/LanviVo.App" }
            .SelectMany(d => Directory.EnumerateFiles(Path.Combine(Root, d), "*.*", SearchOption.AllDirectories))
            .Where(f => (f.EndsWith(".cs") || f.EndsWith(".xaml")) && !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}"));
        var keys = sources.SelectMany(f => patterns.SelectMany(p => Regex.Matches(File.ReadAllText(f), p).Select(m => m.Groups[1].Value))).ToHashSet();
        // Adds Lang_ plus each supported code, such as Lang_hu, so every language's own entry is
        // required as well.
        keys.UnionWith(SupportedUiLanguages.Codes.Select(c => "Lang_" + c));
        return keys;
    }

    /// <summary>
    /// Sorts the numbered placeholders so that order in the text does not matter but repeats do:
    /// "{1} of {0}" gives "{0},{1}", and "{0} {0}" gives "{0},{0}".
    /// </summary>
    private static string Placeholders(string value) => string.Join(",", Regex.Matches(value, @"\{\d+\}").Select(m => m.Value).Order());

    [Fact]
    public void EveryKeyTheCodeReads_IsInEveryLanguageWithTheSamePlaceholders()
    {
        var folder = Path.Combine(Root, "src/LanviVo.App/Resources/Strings");
        var neutral = Read(Path.Combine(folder, "AppStrings.resx"));
        var keys = KeysTheCodeReads();
        // This floor fails the test if the patterns stop matching, instead of letting an empty key
        // set pass.
        Assert.True(keys.Count > 130);
        Assert.Empty(keys.Except(neutral.Keys));
        // The first code is skipped because its text is the neutral file checked above.
        foreach (var code in SupportedUiLanguages.Codes.Skip(1))
        {
            var language = Read(Path.Combine(folder, $"AppStrings.{code}.resx"));
            Assert.Empty(keys.Except(language.Keys));
            // Indexing is safe here because the assertion above has already shown that every key
            // exists.
            Assert.All(keys, k => Assert.Equal(Placeholders(neutral[k]), Placeholders(language[k])));
        }
    }

    [Fact]
    public void Localization_GivesTheEnglishAndTheHungarianText()
    {
        var localization = new ResxLocalizationService(new UiCultureRefreshNotifier());
        localization.SetCulture("en");
        Assert.Equal("Login failed", localization.GetString("LoginFailed"));

        localization.SetCulture("hu");
        Assert.Equal("hu", localization.CurrentCulture);
        Assert.Equal("Sikertelen bejelentkezés", localization.GetString("LoginFailed"));
        // An unknown key comes back as the key itself, not as null or an exception.
        Assert.Equal("NoSuchKey", localization.GetString("NoSuchKey"));
    }
}
