namespace FusePlayer;

/// <summary>
/// The rules of a smart playlist: its rules and nested groups joined by "And" or "Or".
/// </summary>
public sealed class SmartPlaylistRuleGroup
{
    public int Version { get; set; } = 1;
    public string Join { get; set; } = "And";
    public List<SmartPlaylistRule> Rules { get; set; } = [];
    public List<SmartPlaylistRuleGroup> Groups { get; set; } = [];
}

public sealed class SmartPlaylistRule
{
    public string Field { get; set; } = string.Empty;
    public string Operator { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public string? SecondValue { get; set; }
}
