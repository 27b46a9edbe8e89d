using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FusePlayer.Models;
using FusePlayer.Playback;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>Shows the main settings as a modal window over the player.</summary>
    private bool? ShowSetupAwareSettings(LibrarySettingsDialog dialog)
        => ShowModalDialog(() => SecondaryWindowService.ShowDialog(dialog, this));

    /// <summary>Ends a save that setup asked for; the request is spent whatever the outcome.</summary>
    private void FinishSetupSettingsSave(bool saved)
    {
        if (!_setupSettingsSaveRequested) return;
        _setupSettingsSaveRequested = false;
        UiPerformanceTrace.Event("SETUP_SETTINGS_SAVE_FINISHED", "saved=" + saved);
    }

    /// <summary>Validates the display refresh settings and hands them to the refresh service.</summary>
    private void ConfigureDisplayRefresh(DisplayRefreshSettings settings)
    {
        _displayRefreshSettings = settings.ValidatedCopy();
        _displayRefreshService.Configure(_displayRefreshSettings);
    }

    /// <summary>The audio profiles the settings offer; anything else means no preference.</summary>
    private static string NormalizePreferredAudioProfile(string? profile)
        => profile?.Trim().ToLowerInvariant() is "original" or "fr" or "en" ? profile.Trim().ToLowerInvariant() : "disabled";

    /// <summary>The subtitle profiles the settings offer; anything else follows the file.</summary>
    private static string NormalizePreferredSubtitleProfile(string? profile)
        => profile?.Trim().ToLowerInvariant() is "none" or "fr" or "en" ? profile.Trim().ToLowerInvariant() : "default";

    private static string NormalizePreferredForcedSubtitleProfile(string? profile)
        => NormalizePreferredSubtitleProfile(profile);

    /// <summary>
    /// Selects the audio track the profile asks for, once per media. "original" takes a track
    /// named as the original version, else the first one; "fr" and "en" take a track in that
    /// language. Nothing changes when no track matches.
    /// </summary>
    private void TryApplyPreferredAudioTrack()
    {
        if (_currentMedia is null || _preferredAudioAppliedForCurrentMedia || !_autoSelectPreferredAudio || _disableAudioByDefault) return;
        var tracks = _mediaPlayer.AudioTrackDescription.Where(track => track.Id >= 0).ToArray();
        var track = _preferredAudioProfile switch
        {
            "original" => tracks.FirstOrDefault(track => HasTrackWord(track.Name, "VO", "original", "originale")) ?? tracks.FirstOrDefault(),
            "fr" or "en" => tracks.FirstOrDefault(track => IsTrackLanguage(track.Name, _preferredAudioProfile)),
            _ => null
        };
        if (track is not null && _mediaPlayer.SetAudioTrack(track.Id)) _preferredAudioAppliedForCurrentMedia = true;
    }

    /// <summary>
    /// Selects subtitles by profile, once per media. Subtitles disabled by default are turned off;
    /// otherwise, with forced subtitles prioritised, a forced track in the forced profile's
    /// language wins; then "none" turns subtitles off and "fr" or "en" take a full track in that
    /// language.
    /// </summary>
    private void TryApplyPreferredSubtitleTrack()
    {
        if (_currentMedia is null || _preferredSubtitleAppliedForCurrentMedia) return;
        var tracks = _mediaPlayer.SpuDescription.Where(track => track.Id >= 0).ToArray();
        TrackDescription? forced = _alwaysPrioritizeForcedSubtitles && _preferredForcedSubtitleProfile is "fr" or "en"
            ? tracks.FirstOrDefault(track => IsForcedTrack(track.Name) && IsTrackLanguage(track.Name, _preferredForcedSubtitleProfile))
            : null;
        int? target = _disableSubtitlesByDefault ? -1 : forced?.Id;
        if (target is null && _autoSelectPreferredSubtitle)
            target = _preferredSubtitleProfile switch
            {
                "none" => -1,
                "fr" or "en" => tracks.FirstOrDefault(track => !IsForcedTrack(track.Name) && IsTrackLanguage(track.Name, _preferredSubtitleProfile))?.Id,
                _ => null
            };
        if (target is { } id && _mediaPlayer.SetSpu(id)) _preferredSubtitleAppliedForCurrentMedia = true;
    }

    private static bool IsForcedTrack(string name) => HasTrackWord(name, "forced", "forcé", "forcés", "forces");

    /// <summary>
    /// Track names read "title [lang]" or just "lang"; the language matches its two- or
    /// three-letter codes, e.g. "fr" matches "fre", "fra" and "fr".
    /// </summary>
    private static bool IsTrackLanguage(string name, string language)
    {
        var codes = language == "fr" ? new[] { "fr", "fre", "fra", "french", "français", "vf", "vff", "vfq" } : new[] { "en", "eng", "english", "anglais" };
        return HasTrackWord(name, codes);
    }

    private static bool HasTrackWord(string name, params string[] words)
        => name.Split([' ', '[', ']', '(', ')', '-', '_', '.', ','], StringSplitOptions.RemoveEmptyEntries)
            .Any(part => words.Contains(part, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Forgets recent media not opened within the retention; 0 keeps them all, like the
    /// navigation history. Media with no recorded opening are kept.
    /// </summary>
    private void PruneRecentMediaByRetention()
    {
        if (_recentMediaRetentionDays <= 0) return;
        var cutoff = DateTime.UtcNow.AddDays(-_recentMediaRetentionDays);
        var expired = _recentMedia.Where(path => _recentMediaLastOpenedUtc.TryGetValue(path, out var opened) && opened < cutoff)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (expired.Count == 0) return;
        _recentMedia.RemoveAll(expired.Contains);
        foreach (var path in expired) _recentMediaLastOpenedUtc.Remove(path);
    }

    /// <summary>
    /// Forgets the remembered per-media settings saved before the recent-media retention, the
    /// same limit as the recent media list; 0 keeps them all.
    /// </summary>
    private void PruneMediaPlaybackPreferences()
    {
        if (_recentMediaRetentionDays <= 0) return;
        var cutoff = DateTime.UtcNow.AddDays(-_recentMediaRetentionDays);
        foreach (var path in _mediaPlaybackPreferences.Where(pair => pair.Value.SavedUtc < cutoff).Select(pair => pair.Key).ToArray())
            _mediaPlaybackPreferences.Remove(path);
    }

    /// <summary>Rebuilds the "Médias récents" submenu, newest first; a click opens the file.</summary>
    private void RefreshRecentMediaMenu()
    {
        RecentMediaMenuItem.Items.Clear();
        foreach (var path in _recentMedia)
        {
            var item = new MenuItem { Header = Path.GetFileName(path), ToolTip = path };
            item.Click += (_, _) => OpenLocations(new[] { path });
            RecentMediaMenuItem.Items.Add(item);
        }
        RecentMediaMenuItem.IsEnabled = RecentMediaMenuItem.Items.Count > 0;
    }

    /// <summary>
    /// Gives each playlist its destination library in one journaled operation that can be
    /// undone. A failed save puts the previous associations back.
    /// </summary>
    private bool ApplyJournaledPlaylistAssignments(Dictionary<CustomPlaylistData, string> destinations)
    {
        var playlists = destinations.Keys.ToArray();
        var before = playlists.Select(playlist => new QuabenorPlaylistRelation(playlist.Id, playlist.LibraryName ?? string.Empty, playlist.ShowInLibrary)).ToArray();
        var after = playlists.Select(playlist => new QuabenorPlaylistRelation(playlist.Id, destinations[playlist], true)).ToArray();
        void Apply(QuabenorPlaylistRelation[] relations)
        {
            var now = DateTime.UtcNow;
            foreach (var (playlist, relation) in playlists.Zip(relations))
            {
                playlist.LibraryName = relation.LibraryName;
                playlist.ShowInLibrary = relation.ShowInLibrary;
                playlist.ModifiedUtc = now;
            }
        }
        QuabenorJournalEntry? operation = null;
        try
        {
            operation = _operationJournal.Create("PlaylistAssociation", "Playlists associées à une médiathèque",
                "batch:" + Guid.NewGuid().ToString("N"), before, after, null, true);
            _operationJournal.Start(operation.Id);
            Apply(after);
            if (!PersistSession(false, false))
                throw new IOException("Les associations de playlists n’ont pas pu être enregistrées.");
            _operationJournal.Complete(operation.Id, true);
            return true;
        }
        catch (Exception ex)
        {
            Apply(before);
            if (operation != null)
            {
                if (PersistSession(false, false)) _operationJournal.Fail(operation.Id, ex);
                else _operationJournal.RequireRecovery(operation.Id, ex.ToString());
            }
            QuabenorMessageBox.Show(DialogOwnerWindow, ex.Message, LocalizationService.Get("Playlists"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }
}
