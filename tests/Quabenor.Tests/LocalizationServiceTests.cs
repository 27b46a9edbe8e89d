using System.Globalization;
using System.Text.RegularExpressions;
using FusePlayer.Services;
using Xunit;

namespace Quabenor.Tests;

/// <summary>
/// The interface language is process-wide, so these run alone.
/// </summary>
[CollectionDefinition("InterfaceLanguage", DisableParallelization = true)]
public class InterfaceLanguageCollection;

[Collection("InterfaceLanguage")]
public sealed class LocalizationServiceTests
{
    [Fact]
    public void Text_follows_the_interface_language_and_falls_back_to_the_source()
    {
        var raised = 0;
        EventHandler count = (_, _) => raised++;
        LocalizationService.LanguageChanged += count;
        try
        {
            LocalizationService.SetLanguage("fr");
            LocalizationService.SetLanguage("fr");
            Assert.Equal(1, raised);
            Assert.Equal("fr", LocalizationService.CurrentLanguage);
            // Numbers are written the way the interface language writes them.
            Assert.Equal("Durée : 1,5 s", LocalizationService.Format("Durée : {0:0.0} s", 1.5));

            LocalizationService.SetLanguage("en", new Dictionary<string, string> { ["Lire"] = "Play" });
            Assert.Equal(2, raised);
            Assert.Equal("Play", LocalizationService.Get("Lire"));
            // Without a translation the text written in the code is shown, a key by its French text.
            Assert.Equal("Aucun résultat", LocalizationService.Get("Aucun résultat"));
            Assert.Equal("Oui", LocalizationService.GetKey("Common.Yes"));
            Assert.Equal("Durée : 1.5 s", LocalizationService.Format("Durée : {0:0.0} s", 1.5));
        }
        finally
        {
            LocalizationService.LanguageChanged -= count;
            LocalizationService.SetLanguage("en");
        }
    }

    [Fact]
    public void A_key_shows_its_French_text_with_its_arguments_until_a_translation_replaces_it()
    {
        try
        {
            LocalizationService.SetLanguage("fr");
            Assert.Equal("Restauration", LocalizationService.GetKey("Settings.Backup.Notice.RestoreTitle"));
            Assert.Equal("Playlist « Rock » associée à Films", LocalizationService.FormatKey(
                "Settings.Diagnostics.Journal.Description.PlaylistLinked", "Rock", "Films"));

            LocalizationService.SetLanguage("en", new Dictionary<string, string> { ["Settings.Backup.Notice.RestoreTitle"] = "Restore" });
            Assert.Equal("Restore", LocalizationService.GetKey("Settings.Backup.Notice.RestoreTitle"));
        }
        finally
        {
            LocalizationService.SetLanguage("en");
        }
    }

    [Fact]
    public void Every_key_the_code_names_has_a_French_text()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Quabenor.slnx"))) root = Path.GetDirectoryName(root)!;
        // A key given whole to GetKey or FormatKey, or kept in a table or a switch for them.
        var named = new Regex(@"LocalizationService\.(?:GetKey|FormatKey)\(\s*""([^""]+)""\s*[,)]|""((?:About|Common|Library|MediaDetail|Playback|Settings)(?:\.[A-Z][A-Za-z0-9]*)+)""");
        var keys = Directory.EnumerateFiles(Path.Combine(root, "Quabenor", "src"), "*.cs", SearchOption.AllDirectories)
            .SelectMany(file => named.Matches(File.ReadAllText(file)))
            .Select(match => match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value)
            // The relay status names its key after the relay's phase.
            .Concat(Enum.GetNames<QuabenorRelayPhase>().Select(phase => "Settings.Phone.Relay." + phase))
            .Distinct()
            .ToArray();

        Assert.Contains("Library.Duplicates.TmdbLine", keys);
        Assert.Empty(keys.Where(key => LocalizationService.GetKey(key) == key));
    }
}
