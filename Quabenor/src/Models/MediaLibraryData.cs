using System.Text.Json.Serialization;

namespace FusePlayer.Models;

/// <summary>
/// A library as saved in session.json: its settings and its sources (folders, then single files).
/// </summary>
public sealed class MediaLibraryData
{
    /// <summary>
    /// Stable identity used by navigation; NavigationService assigns it when blank.
    /// </summary>
    public string NavigationId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// "movie", "tv" or another library kind such as "other-video".
    /// </summary>
    public string Type { get; set; } = string.Empty;
    public string? Cover { get; set; }
    public string Language { get; set; } = "system";
    public string? Visibility { get; set; }
    public string? CertificationCountry { get; set; }
    public bool UseOriginalTitles { get; set; }
    public string? ArtworkLanguagePreference { get; set; }
    public bool HideSingleSeason { get; set; }
    public bool AutoSynchronize { get; set; }
    public bool IsSynchronized { get; set; }
    public int? SynchronizedElementCount { get; set; }
    public List<string> SynchronizedFiles { get; set; } = [];
    public List<string> Folders { get; set; } = [];
    public List<string> Files { get; set; } = [];
    public bool HasCompletedInitialScan { get; set; }
    public bool IsTemporaryReorderTestLibrary { get; set; }
    public List<LibraryRecentMediaData> RecentlyAdded { get; set; } = [];

    /// <summary>
    /// The library's first folder, where its view is anchored.
    /// </summary>
    [JsonIgnore]
    public string? FolderPath => Folders?.FirstOrDefault(folder => !string.IsNullOrWhiteSpace(folder));

    /// <summary>
    /// Metadata loaded for the library's files during this run, by file path. Not saved.
    /// </summary>
    [JsonIgnore]
    public Dictionary<string, TmdbMediaMetadata> FileMetadataByPath { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}
