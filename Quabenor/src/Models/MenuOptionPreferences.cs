namespace FusePlayer.Models;

/// <summary>
/// The user's order of a menu's options and the ones hidden from it, by option key.
/// </summary>
public sealed class MenuOptionPreferences
{
    public List<string> Order { get; set; } = [];
    public List<string> Hidden { get; set; } = [];
}
