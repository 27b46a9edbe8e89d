using System.Windows.Input;

namespace FusePlayer.Models;

/// <summary>
/// One player command that a keyboard shortcut can start. Default is the binding a new profile
/// gets, in the encoded form read by ShortcutCatalog.TryDecode.
/// </summary>
internal sealed record ShortcutDefinition(string Id, string Label, string Default);

/// <summary>
/// The player's shortcut commands in matching order (the first definition bound to a key wins)
/// and the text form of a binding: modifiers then the key name, joined by "+", for example
/// "Ctrl+Shift+O" or "Space". Key names are those of System.Windows.Input.Key, without regard
/// to case.
/// </summary>
internal static class ShortcutCatalog
{
    internal static IReadOnlyList<ShortcutDefinition> Definitions { get; } =
    [
        new("open-file", "Ouvrir un fichier", "Ctrl+O"),
        new("open-multiple", "Ouvrir plusieurs fichiers", "Ctrl+Shift+O"),
        new("open-settings", "Paramètres", "Ctrl+P"),
        new("play-pause", "Lecture / pause", "Space"),
        new("play-pause-secondary", "Lecture / pause (second raccourci)", "MediaPlayPause"),
        new("seek-back", "Reculer", "Left"),
        new("seek-back-secondary", "Reculer (second raccourci)", "J"),
        new("seek-back-fast", "Retour rapide", "Shift+Left"),
        new("seek-forward", "Avancer", "Right"),
        new("seek-forward-secondary", "Avancer (second raccourci)", "L"),
        new("seek-forward-fast", "Avance rapide", "Shift+Right"),
        new("volume-up", "Monter le volume", "Up"),
        new("volume-down", "Baisser le volume", "Down"),
        new("mute", "Couper le son", "M"),
        new("fullscreen", "Plein écran", "F"),
        new("playlist", "Liste de lecture", "Ctrl+L"),
        new("shuffle", "Lecture aléatoire", "Ctrl+H"),
        new("repeat", "Répéter", "Ctrl+R"),
        new("audio-track", "Piste audio suivante", "B"),
        new("subtitle-track", "Sous-titres suivants", "V"),
        new("speed-menu", "Vitesse de lecture", "Ctrl+S"),
        new("track-sync", "Synchronisation des pistes", "Ctrl+K"),
        new("video-pan", "Recadrage de la vidéo", "Ctrl+G"),
        new("options-bar", "Barre d’options", "Ctrl+B"),
        new("next", "Média suivant", "N"),
        new("previous", "Média précédent", "P"),
        new("snapshot", "Capture d’image", "Ctrl+Shift+S"),
        new("speed-down", "Ralentir", "OemMinus"),
        new("speed-up", "Accélérer", "OemPlus")
    ];

    /// <summary>
    /// The stored bindings, with its Default for every command the store does not name; a stored
    /// binding, blank included, is kept.
    /// </summary>
    internal static Dictionary<string, string> WithDefaults(Dictionary<string, string>? stored)
    {
        var bindings = new Dictionary<string, string>(stored ?? [], StringComparer.Ordinal);
        foreach (var definition in Definitions)
            bindings.TryAdd(definition.Id, definition.Default);
        return bindings;
    }

    /// <summary>
    /// False for blank text, an unknown or repeated modifier, a missing key, or a key that is
    /// itself a modifier.
    /// </summary>
    internal static bool TryDecode(string? encoded, out Key key, out ModifierKeys modifiers)
    {
        key = Key.None;
        modifiers = ModifierKeys.None;
        if (string.IsNullOrWhiteSpace(encoded))
            return false;
        var parts = encoded.Split('+', StringSplitOptions.TrimEntries);
        for (var index = 0; index < parts.Length - 1; index++)
        {
            var modifier = parts[index].ToLowerInvariant() switch
            {
                "ctrl" or "control" => ModifierKeys.Control,
                "shift" => ModifierKeys.Shift,
                "alt" => ModifierKeys.Alt,
                "win" or "windows" => ModifierKeys.Windows,
                _ => ModifierKeys.None
            };
            if (modifier == ModifierKeys.None || modifiers.HasFlag(modifier))
                return false;
            modifiers |= modifier;
        }
        var name = parts[^1];
        if (name.Length == 0 || char.IsDigit(name[0]) || !Enum.TryParse(name, true, out Key parsed) ||
            !Enum.IsDefined(parsed) || parsed is Key.None or Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or
                Key.RightShift or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin or Key.System)
        {
            modifiers = ModifierKeys.None;
            return false;
        }
        key = parsed;
        return true;
    }
}
