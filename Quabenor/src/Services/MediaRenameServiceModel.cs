/*
 * Two immutable record types hold rename settings, with each collection starting empty so readers
 * can index into it without allocating. Strings default to fixed values, so a fresh instance reads
 * predictably; PresetId is the one string left null.
 */
using System.Collections.Generic;

namespace FusePlayer.Services;

internal sealed record MediaRenamePreferences
{
    public string Context { get; init; } = "files";
    public Dictionary<string, string> Text { get; init; } = new();
    public Dictionary<string, bool> Toggles { get; init; } = new();
    public Dictionary<string, string> TokenOverrides { get; init; } = new();
    /// <summary>
    /// NumberDigits stores a numeric count per key, while NumberDigitText stores a text value per
    /// key; the two are separate dictionaries.
    /// </summary>
    public Dictionary<string, int> NumberDigits { get; init; } = new();
    public Dictionary<string, string> NumberDigitText { get; init; } = new();
    public Dictionary<string, string> NumberPrefixes { get; init; } = new();
    public int Order { get; init; }
    public int DeleteMode { get; init; }
    public MediaRenamePreset Preset { get; init; }
    /// <summary>
    /// No initializer here, so PresetId is null unless set at creation.
    /// </summary>
    public string PresetId { get; init; }
    public string Family { get; init; } = "movie";
    public string LastCommonDestination { get; init; } = "";
    public string FilePattern { get; init; } = "";
    public string FolderPattern { get; init; } = "";
}

internal sealed record MediaRenameTemplatePresentation
{
    public string Pattern { get; init; } = "";
    public string EditorPattern { get; init; } = "";
    /// <summary>
    /// Digits and Prefixes are per-key maps, each starting empty.
    /// </summary>
    public Dictionary<string, int> Digits { get; init; } = new();
    public Dictionary<string, string> Prefixes { get; init; } = new();
}
