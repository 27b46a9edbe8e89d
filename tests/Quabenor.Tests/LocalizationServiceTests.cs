using System.Globalization;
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
            // Without a translation the text written in the code is shown, keys included.
            Assert.Equal("Aucun résultat", LocalizationService.Get("Aucun résultat"));
            Assert.Equal("Common.Yes", LocalizationService.GetKey("Common.Yes"));
            Assert.Equal("Durée : 1.5 s", LocalizationService.Format("Durée : {0:0.0} s", 1.5));
        }
        finally
        {
            LocalizationService.LanguageChanged -= count;
            LocalizationService.SetLanguage("en");
        }
    }
}
