using System.Text.Json;
using System.Text.RegularExpressions;
using FusePlayer.Services;
using Xunit;

namespace Quabenor.Tests;

/// <summary>
/// The English interface text, set as the app sets it at start (App.Start: SetLanguage with
/// LoadTranslations of the session's language).
/// </summary>
[Collection("InterfaceLanguage")]
public sealed class EnglishTextTests
{
    private static void UseLanguage(string code) => LocalizationService.SetLanguage(code, LocalizationService.LoadTranslations(code));

    [Fact]
    public void Every_key_has_its_English_text_and_every_English_text_keeps_its_placeholders()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Quabenor.slnx"))) root = Path.GetDirectoryName(root)!;
        var keys = JsonSerializer.Deserialize<Dictionary<string, string>>(
            File.ReadAllText(Path.Combine(root, "Quabenor", "src", "Localization", "keys.fr.json")))!;
        var english = LocalizationService.LoadTranslations("en");
        var placeholders = (string text) => string.Join(" ", Regex.Matches(text, @"\{[^}]*\}").Select(match => match.Value).Order());

        Assert.Empty(keys.Keys.Where(key => !english.ContainsKey(key)));
        // A key's French text, or the French text written in the code, is the source of each one.
        Assert.Empty(english.Where(pair => placeholders(pair.Value) != placeholders(keys.GetValueOrDefault(pair.Key, pair.Key))));
        try
        {
            UseLanguage("en");
            Assert.Empty(keys.Keys.Where(key => LocalizationService.GetKey(key) != english[key]));
        }
        finally
        {
            LocalizationService.SetLanguage("en");
        }
    }

    [Fact]
    public void English_replaces_the_French_texts_of_the_code_and_French_keeps_them()
    {
        try
        {
            UseLanguage("en");
            Assert.Equal("Size: 1.5 MB", LocalizationService.Format("Taille : {0:N1} Mo", 1.5));
            Assert.Equal("Shuffle on", LocalizationService.Get("Lecture aléatoire activée"));
            Assert.Equal("3 folder(s) selected", LocalizationService.Format("{0} dossier(s) sélectionné(s)", 3));
            Assert.Equal("Access removed.", LocalizationService.Get("Accès retiré."));
            Assert.Equal("Playlist “Rock” associated with Films", LocalizationService.FormatKey(
                "Settings.Diagnostics.Journal.Description.PlaylistLinked", "Rock", "Films"));

            UseLanguage("fr");
            Assert.Equal("Taille : 1,5 Mo", LocalizationService.Format("Taille : {0:N1} Mo", 1.5));
            Assert.Equal("Lecture aléatoire activée", LocalizationService.Get("Lecture aléatoire activée"));
            Assert.Equal("Oui", LocalizationService.GetKey("Common.Yes"));
        }
        finally
        {
            LocalizationService.SetLanguage("en");
        }
    }
}
