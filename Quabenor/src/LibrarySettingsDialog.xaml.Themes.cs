/*
 * Exposes the theme draft as validated settings and detects whether any non-theme setting has
 * changed since a baseline. NonThemeFingerprint serializes the listed properties and the sort and
 * display options into one JSON string. CaptureThemeEditorBaseline stores that string, and
 * HasNonPresentationChanges compares a fresh fingerprint against it.
 */
using System.Text.Json;
using System.Windows;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class LibrarySettingsDialog
{
    public ThemeSettings ThemeSettings => _themeDraft.ValidatedCopy();
    public bool HasNonPresentationChanges => _nonThemeBaseline != NonThemeFingerprint();

    /// <summary>
    /// This must run once the dialog holds its starting values, because every later comparison uses
    /// the string it stores.
    /// </summary>
    private void CaptureThemeEditorBaseline() => _nonThemeBaseline = NonThemeFingerprint();

    /// <summary>
    /// A change in any listed value changes the string. Properties left out of this list, such as
    /// the theme draft, do not affect HasNonPresentationChanges. The member order is fixed by this
    /// initializer, so unchanged values serialize to the same string.
    /// </summary>
    private string NonThemeFingerprint() => JsonSerializer.Serialize(new
    {
        KeepLibraryHardDrivesActive,
        HideUnownedSeasons,
        HideLibrarySidebarScrollbar,
        HideLibraryHomeNavigation,
        HideLibraryPlaylistsNavigation,
        WatchedThresholdMode,
        WatchedThresholdValue,
        StartedThresholdMode,
        StartedThresholdValue,
        MarkEpisodeWatchedOnNextEpisode,
        NextEpisodeWatchedThresholdMode,
        NextEpisodeWatchedThresholdValue,
        InterfaceLanguage,
        TopmostBehavior,
        AutoAnalyzeLibraries,
        DisableApplicationToolTips,
        DisablePlayerToolTips,
        ShowMediaCast,
        ShowOtherMedia,
        ShowOtherMediaSameGenre,
        ShowRelatedMedia,
        ShowMediaTrailer,
        PreferredCertificationCountry,
        FileAssociationsEnabled,
        FileAssociationExtensions,
        CustomFileAssociationTypes,
        RememberMediaSettings,
        RecentMediaRetentionDays,
        DiagnosticLoggingEnabled,
        AutoSelectPreferredAudio,
        PreferredAudioProfile,
        AutoSelectPreferredSubtitle,
        PreferredSubtitleProfile,
        AlwaysPrioritizeForcedSubtitles,
        PreferredForcedSubtitleProfile,
        HomeSections,
        SubtitleAutoAlignmentEnabled,
        AudioAutoAlignmentEnabled,
        DisplayRefresh = RefreshSettingsFingerprint(),
        DisplayOptions = _displayOptions,
        LibrarySortOptions = _librarySortOptions,
        PlaylistSortOptions = _playlistSortOptions
    });
}
