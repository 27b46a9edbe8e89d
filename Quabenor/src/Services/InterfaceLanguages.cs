using System.Windows.Controls;

namespace FusePlayer.Services;

/// <summary>
/// Catalogue des codes et libellés de langue de l'interface ; source unique des langues livrées et des libellés affichés.
/// </summary>
internal static class InterfaceLanguages
{
    internal const string DefaultCode = "en";

    private static readonly (string Code, string Label)[] Released =
    [
        ("en", "English"),
        ("fr", "Français")
    ];

    // Ramène un code enregistré (éventuellement régional) à une langue livrée
    // (« fr-CA » → « fr », code inconnu → DefaultCode).
    internal static string Normalize(string? code)
    {
        var value = code?.Trim();
        // Trailing "-" segments are dropped one at a time: "zh-Hant-TW" → "zh-Hant" → "zh" →
        // DefaultCode. Null or blank input skips the loop.
        while (!string.IsNullOrEmpty(value))
        {
            foreach (var (itemCode, _) in Released)
            {
                // Matching ignores case but returns the catalog spelling, so "FR" gives "fr".
                if (string.Equals(itemCode, value, StringComparison.OrdinalIgnoreCase))
                {
                    return itemCode;
                }
            }

            var separator = value.LastIndexOf('-');
            if (separator < 0)
            {
                break;
            }
            value = value[..separator];
        }
        return DefaultCode;
    }

    internal static void Populate(ComboBox picker, string? savedCode)
    {
        var selected = Normalize(savedCode);
        foreach (var (code, label) in Released)
        {
            var item = new ComboBoxItem { Tag = code, Content = label };
            LocalizationService.SetPreserveUserText(item, preserve: true);
            picker.Items.Add(item);

            // Normalize always returns a listed code, so exactly one added item ends up selected.
            if (code == selected)
            {
                picker.SelectedItem = item;
            }
        }
    }
}
