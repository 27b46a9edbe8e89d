/*
 * Supplies the library view's display helpers. They wrap the artwork cache, decide the text and
 * visibility of the detail header (kind, year, secondary line, series status, age-rating tooltip),
 * build each sidebar navigation entry, make independent copies of library, playlist and
 * pending-synchronization records, and open the health center dialog. The header path starts in
 * UpdateLibraryDetailTitleMetadata, which reads _selectedMediaLibrary and calls the kind,
 * secondary-text and status helpers. Navigation entries record their name and count labels in two
 * dictionaries keyed by library. CloneMediaLibrary feeds the health dialog fresh snapshots of
 * _mediaLibraries.
 */
using FusePlayer.Models;
using FusePlayer.Services;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Forwards directly to _artworkCache and passes its out image and result back unchanged.
    /// </summary>
    private bool TryGetCachedLibraryImage(string path, int decodePixelWidth, out BitmapImage image) => _artworkCache.TryGet(path, decodePixelWidth, out image);

    private void ClearLibraryDecodedImageCache() => _artworkCache.Clear();

    private BitmapImage LoadCachedLibraryImage(string path, int decodePixelWidth) => _artworkCache.LoadCached(path, decodePixelWidth);

    /// <summary>
    /// Turns the cache's success flag into a nullable result, so callers test for null instead of
    /// using an out parameter.
    /// </summary>
    private BitmapImage? TryGetCachedLibraryImageWithFallback(string path, string fallbackPath, int decodePixelWidth)
    {
        return _artworkCache.TryGetWithFallback(path, fallbackPath, decodePixelWidth, out var image) ? image : null;
    }

    /// <summary>
    /// True only when the policy reports exactly LibraryContentKinds.Series for the library type;
    /// any other value, including one that merely includes series, counts as not a series library.
    /// </summary>
    private static bool IsSeriesLibrary(string? type) => LibraryMediaTypePolicy.ContentKinds(type) == LibraryContentKinds.Series;

    /// <summary>
    /// The checks run in a fixed order. A library the policy resolves as movie wins first. Then an
    /// exact, case-sensitive metadata type of "episode" or "season" applies, then a series library
    /// or "tv" metadata, and otherwise "Film". For example, a series library with metadata type
    /// "episode" yields "Épisode".
    /// </summary>
    private static string GetLibraryDetailKind(TmdbMediaMetadata? metadata, MediaLibraryData? library)
    {
        if (LibraryMediaTypePolicy.Resolve(library?.Type, metadata).Kind == LibraryMediaKind.Movie)
            return LocalizationService.Get("Film");
        if (metadata?.MediaType == "episode")
            return LocalizationService.Get("Épisode");
        if (metadata?.MediaType == "season")
            return LocalizationService.Get("Saison");
        return IsSeriesLibrary(library?.Type) || metadata?.MediaType == "tv" ? LocalizationService.Get("Série TV") : LocalizationService.Get("Film");
    }

    /// <summary>
    /// The "00" format pads to at least two digits, so season 2 episode 5 gives "S02 · E05" and
    /// episode 123 gives "E123". Any other item shows SecondaryText, or an em dash when that is
    /// blank.
    /// </summary>
    private static string GetLibraryDetailSecondaryText(TmdbMediaMetadata? metadata)
    {
        if (metadata?.MediaType == "episode" && metadata.SeasonNumber is not null && metadata.EpisodeNumber is not null)
            return $"S{metadata.SeasonNumber:00} · E{metadata.EpisodeNumber:00}";
        return string.IsNullOrWhiteSpace(metadata?.SecondaryText) ? "—" : metadata.SecondaryText!;
    }

    private void UpdateLibraryDetailTitleMetadata(TmdbMediaMetadata? metadata)
    {
        // The type is trimmed and compared case-insensitively here, so " TV " counts as a series
        // for the visibility rules below.
        var mediaType = metadata?.MediaType?.Trim();
        var isEpisodeOrSeason = string.Equals(mediaType, "episode", StringComparison.OrdinalIgnoreCase) ||
                                 string.Equals(mediaType, "season", StringComparison.OrdinalIgnoreCase);
        var isMovieOrSeries = string.Equals(mediaType, "movie", StringComparison.OrdinalIgnoreCase) ||
                              string.Equals(mediaType, "tv", StringComparison.OrdinalIgnoreCase);
        // ReleaseYear is preferred; when it is blank, the trimmed SecondaryText stands in as the
        // candidate year.
        var year = string.IsNullOrWhiteSpace(metadata?.ReleaseYear)
            ? metadata?.SecondaryText?.Trim() ?? string.Empty
            : metadata!.ReleaseYear!.Trim();
        // Episodes and seasons never show a year. Movies and series show any non-blank candidate.
        // Other or missing types show it only if it parses as an integer from 1800 to 2200, so a
        // SecondaryText of "1999" appears but "Volume 3" does not.
        var hasYear = !isEpisodeOrSeason &&
                      !string.IsNullOrWhiteSpace(year) &&
                      (isMovieOrSeries || (int.TryParse(year, out var yearNumber) && yearNumber >= 1800 && yearNumber <= 2200));

        LibraryDetailYearText.Text = hasYear ? year : string.Empty;
        LibraryDetailYearText.Visibility = hasYear ? Visibility.Visible : Visibility.Collapsed;
        LibraryDetailOtherSecondaryText.Text = GetLibraryDetailSecondaryText(metadata);
        // The secondary line is shown for episodes, seasons and any type that is not movie or tv,
        // including null metadata. It is hidden for movies and series, whose year already fills
        // that slot.
        LibraryDetailOtherSecondaryText.Visibility = isEpisodeOrSeason || !isMovieOrSeries ? Visibility.Visible : Visibility.Collapsed;

        // The kind label and its separator appear only for episodes and seasons.
        var showKind = isEpisodeOrSeason;
        // The kind text is always assigned, even when it is collapsed, so it matches the latest
        // metadata and selected library.
        LibraryDetailKindText.Text = GetLibraryDetailKind(metadata, _selectedMediaLibrary);
        LibraryDetailKindText.Visibility = showKind ? Visibility.Visible : Visibility.Collapsed;
        LibraryDetailKindSeparator.Visibility = showKind ? Visibility.Visible : Visibility.Collapsed;

        var statusText = GetLibrarySeriesStatusText(metadata?.SeriesStatus);
        // GetLibrarySeriesStatusText returns text only for a non-blank status, so this effectively
        // requires a "tv" item whose SeriesStatus has content.
        var showSeriesStatus = string.Equals(mediaType, "tv", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(statusText);
        LibraryDetailSeriesStatusText.Text = statusText;
        LibraryDetailSeriesStatusText.Visibility = showSeriesStatus ? Visibility.Visible : Visibility.Collapsed;
        LibraryDetailSeriesStatusGenreSeparator.Visibility = showSeriesStatus ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Matching is case-insensitive on the trimmed value, so " Returning Series " gives "Statut :
    /// En cours". An unknown value passes through as written, so "Hiatus" gives "Statut : Hiatus".
    /// A blank value returns an empty string with no prefix.
    /// </summary>
    private static string GetLibrarySeriesStatusText(string? status)
    {
        var normalized = status?.Trim();
        if (string.IsNullOrWhiteSpace(normalized)) return string.Empty;
        var label = normalized.ToLowerInvariant() switch
        {
            "ended" => "Terminée",
            "returning series" => "En cours",
            "in production" => "En production",
            "canceled" or "cancelled" => "Annulée",
            "planned" => "Prévue",
            "pilot" => "Pilote",
            "rumored" => "En projet",
            _ => normalized
        };
        return "Statut : " + label;
    }

    /// <summary>
    /// The filter keys are the same prefixed labels that GetLibrarySeriesStatusText builds. Only
    /// the three listed keys can match, so any other key, such as "Statut : En production", always
    /// yields false. The status is trimmed and compared case-insensitively.
    /// </summary>
    private static bool MatchesLibrarySeriesStatus(string? tmdbStatus, string filterKey)
    {
        var normalized = tmdbStatus?.Trim();
        return filterKey switch
        {
            "Statut : En cours" => string.Equals(normalized, "Returning Series", StringComparison.OrdinalIgnoreCase),
            "Statut : Terminée" => string.Equals(normalized, "Ended", StringComparison.OrdinalIgnoreCase),
            "Statut : Annulée" => string.Equals(normalized, "Canceled", StringComparison.OrdinalIgnoreCase) ||
                                  string.Equals(normalized, "Cancelled", StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }

    private static string GetContentRatingToolTip(string? rating)
    {
        // Upper-casing lets "pg-13" and "tv-ma" match the table. A null rating becomes empty and
        // takes the generic branch below.
        var normalized = rating?.Trim().ToUpperInvariant() ?? string.Empty;
        var frenchExplanation = normalized switch
        {
            "TV-G" or "TV-Y" or "G" or "U" => "Convient à tous les publics",
            "PG" or "TV-PG" => "Supervision parentale suggérée",
            "PG-13" => "Déconseillé aux moins de 13 ans",
            "14A" => "Les moins de 14 ans doivent être accompagnés d’un adulte",
            "18A" => "Les moins de 18 ans doivent être accompagnés d’un adulte",
            "R" => "Déconseillé aux moins de 17 ans sans adulte",
            "NC-17" or "TV-MA" => "Réservé à un public adulte",
            "TV-Y7" => "Destiné aux enfants de 7 ans et plus",
            "-10" => "Déconseillé aux moins de 10 ans",
            "-12" => "Déconseillé aux moins de 12 ans",
            "-16" => "Déconseillé aux moins de 16 ans",
            "-18" => "Réservé à un public adulte",
            _ => "Classification d’âge fournie par TMDB"
        };
        // An unrecognised but non-blank code such as "12" still appears in the tooltip, paired
        // with the generic explanation. The explanation is localized before it is inserted into
        // the formatted sentence.
        return string.IsNullOrWhiteSpace(normalized)
            ? LocalizationService.Get("Classification d’âge fournie par TMDB")
            : LocalizationService.Format("Classification d’âge : {0} — {1}", normalized, LocalizationService.Get(frenchExplanation));
    }

    /// <summary>
    /// Builds a 38-pixel-high entry. When the sidebar is collapsed, it is a 38-pixel square holding
    /// only the icon column. When expanded, it adds a star column with name and element count and a
    /// 33-pixel column for the options button. Layout and hover wiring depend on
    /// _isLibrarySidebarCollapsed at creation time, so a change of that flag takes effect only on
    /// entries built afterwards.
    /// </summary>
    private Grid CreateLibraryNavigationItem(MediaLibraryData library, int? elementCount = null)
    {
        // Le nom est une donnée de médiathèque : il ne doit jamais être
        // réinterprété comme un libellé d’interface, même s’il colle à un mot
        // ou à un nom de page connu de l’application.
        var name = library.Name;
        var icon = GetLibraryCoverIcon(library);
        // TryFindResource on the window is reached only when LibraryHome is null or its resource
        // is not a Style, because FindResource throws when the key is missing.
        var definitionButtonStyle = LibraryHome?.FindResource("LibraryNavigationButton") as Style
                                   ?? TryFindResource("LibraryNavigationButton") as Style;

        // A NaN width means automatic sizing, so the expanded entry stretches to the sidebar
        // width.
        var content = new Grid
        {
            Width = _isLibrarySidebarCollapsed ? 38 : double.NaN
        };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
        if (!_isLibrarySidebarCollapsed)
        {
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(33) });
        }

        var poster = new TextBlock
        {
            Text = icon,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI Emoji"),
            FontSize = 18,
            Foreground = ThemeService.Brush("IconAccentBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        var title = new TextBlock
        {
            Text = name,
            Foreground = ThemeService.Brush("TextPrimaryShade023"),
            FontSize = 15,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        LocalizationService.SetPreserveUserText(title, true);
        // The dictionary is keyed by the library object, so rebuilding an entry for the same
        // library replaces the stored label with the newest one.
        _libraryNavigationNameLabels[library] = title;
        // Despite its name, this block shows the element count. It stays empty when the caller
        // passes no count.
        var year = new TextBlock
        {
            Text = elementCount is { } count
                ? LocalizationService.Format("{0} éléments", count)
                : string.Empty,
            Foreground = ThemeService.Brush("TextSecondaryShade032"),
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Stored like the name label so the count text can be changed later without rebuilding the
        // entry.
        _libraryElementCountLabels[library] = year;
        var detailsPanel = new StackPanel
        {
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = _isLibrarySidebarCollapsed ? Visibility.Collapsed : Visibility.Visible
        };
        detailsPanel.Children.Add(title);
        detailsPanel.Children.Add(year);
        Grid.SetColumn(detailsPanel, 1);

        content.Children.Add(poster);
        content.Children.Add(detailsPanel);

        // The button starts collapsed. Its Tag carries the library so the shared click handler can
        // tell which entry was used.
        var optionsButton = new Button
        {
            Style = LibraryHome?.FindResource("LibraryMediaLibraryOptionsButton") as Style
                    ?? TryFindResource("LibraryMediaLibraryOptionsButton") as Style,
            Width = 30,
            Height = 30,
            Tag = library,
            Content = "⋮",
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI Symbol"),
            FontSize = 18,
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 3, 0),
            Visibility = Visibility.Collapsed
        };
        optionsButton.Click += LibraryOptionsButton_OnClick;
        Grid.SetColumn(optionsButton, 2);
        content.Children.Add(optionsButton);

        // The outer button also tags the library, and its content is the whole grid, so a click
        // anywhere outside the options button selects the library.
        var button = new Button
        {
            Style = definitionButtonStyle,
            Height = 38,
            Width = _isLibrarySidebarCollapsed ? 38 : double.NaN,
            Tag = library,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(0),
            Content = content
        };
        button.Click += LibraryDefinition_OnClick;

        // Press, release, leave and capture-loss events keep the pressed-state visuals and pointer
        // tracking in step. Capture loss covers a drag that ends outside the button.
        button.PreviewMouseLeftButtonDown += (_, _) => MarkLibraryPointerInsideNavigation();
        button.PreviewMouseLeftButtonUp += (_, _) => UpdateLibraryPressedVisuals();
        button.MouseLeave += (_, _) => MarkLibraryPointerOutsideNavigation();
        button.LostMouseCapture += (_, _) => UpdateLibraryPressedVisuals();
        // Hover handlers are attached only in expanded mode; collapsed icon-only entries get none.
        if (!_isLibrarySidebarCollapsed)
        {
            button.MouseEnter += (_, _) => OnLibraryButtonMouseEnter();
            button.MouseLeave += (_, _) => OnLibraryButtonMouseLeave();
        }

        // The outer grid carries the same fixed size as the button, giving a fixed-height item for
        // the sidebar panel.
        var item = new Grid
        {
            Height = 38,
            Width = _isLibrarySidebarCollapsed ? 38 : double.NaN,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        item.Children.Add(button);

        return item;
    }

    /// <summary>
    /// Collection properties are copied into new lists, and null ones become empty, so adding or
    /// removing entries on the copy leaves the source untouched. Recently-added entries are rebuilt
    /// as new objects, and null ones are dropped.
    /// </summary>
    private static MediaLibraryData CloneMediaLibrary(MediaLibraryData library) => new()
    {
        NavigationId = NavigationService.EnsureLibraryIdentity(library),
        Name = library.Name,
        Type = library.Type,
        Cover = library.Cover,
        Language = library.Language,
        Visibility = library.Visibility,
        CertificationCountry = library.CertificationCountry,
        UseOriginalTitles = library.UseOriginalTitles,
        ArtworkLanguagePreference = library.ArtworkLanguagePreference,
        HideSingleSeason = library.HideSingleSeason,
        AutoSynchronize = library.AutoSynchronize,
        IsSynchronized = library.IsSynchronized,
        SynchronizedElementCount = library.SynchronizedElementCount,
        SynchronizedFiles = [.. library.SynchronizedFiles ?? []],
        Folders = [.. library.Folders ?? []],
        Files = [.. library.Files ?? []],
        HasCompletedInitialScan = library.HasCompletedInitialScan,
        IsTemporaryReorderTestLibrary = library.IsTemporaryReorderTestLibrary,
        RecentlyAdded = [.. (library.RecentlyAdded ?? []).Where(item => item is not null).Select(item => new LibraryRecentMediaData
        {
            Path = item.Path,
            AddedUtc = item.AddedUtc
        })]
    };

    private static CustomPlaylistData CloneCustomPlaylist(CustomPlaylistData playlist)
    {
        // A blank Id is replaced by a new GUID in "N" form (32 hex digits, no hyphens). SmartRules
        // are deep-copied through a JSON round trip, so the clone's rule tree holds its own
        // objects.
        var clone = new CustomPlaylistData
        {
            Id = string.IsNullOrWhiteSpace(playlist.Id) ? Guid.NewGuid().ToString("N") : playlist.Id,
            Name = playlist.Name?.Trim() ?? string.Empty,
            LibraryName = playlist.LibraryName?.Trim() ?? string.Empty,
            ShowInLibrary = playlist.ShowInLibrary,
            Kind = playlist.Kind,
            SmartRules = playlist.SmartRules is null
                ? null
                : JsonSerializer.Deserialize<SmartPlaylistRuleGroup>(JsonSerializer.Serialize(playlist.SmartRules)),
            SmartSortCriterion = playlist.SmartSortCriterion,
            SmartSortDescending = playlist.SmartSortDescending,
            IsTemporaryTestPlaylist = playlist.IsTemporaryTestPlaylist,
            CustomImagePath = playlist.CustomImagePath?.Trim() ?? string.Empty
        };
        // Blank paths are dropped, the rest are normalized, and any that are not persistable are
        // removed. Duplicates are then removed case-insensitively, keeping the first occurrence
        // and its position.
        clone.MediaPaths = (playlist.MediaPaths ?? [])
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => NormalizeMediaLocationArgument(path))
            .Where(IsPersistablePlaylistLocation)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // With no MediaItems, items are built from the raw MediaPaths, timestamped at CreatedUtc
        // (or now) plus one tick per index. Three paths created at time T thus get T, T+1 and T+2
        // ticks, so their order survives time-based sorting. Filtering happens in the next step.
        var items = (playlist.MediaItems?.Count ?? 0) > 0
            ? playlist.MediaItems!
            : (playlist.MediaPaths ?? []).Select((path, index) => new CustomPlaylistMediaData
            {
                Path = path,
                AddedUtc = (playlist.CreatedUtc == default ? DateTime.UtcNow : playlist.CreatedUtc.ToUniversalTime()).AddTicks(index)
            });
        // After normalization and filtering, entries sharing a path (ignoring case) collapse into
        // one, keeping the latest AddedUtc. A file added at 10:00 and again at 11:00 keeps the
        // 11:00 entry. Groups stay in order of first appearance.
        clone.MediaItems = items
            .Where(item => item is not null && !string.IsNullOrWhiteSpace(item.Path))
            .Select(item => new CustomPlaylistMediaData
            {
                Path = NormalizeMediaLocationArgument(item.Path),
                AddedUtc = item.AddedUtc == default ? DateTime.UtcNow : item.AddedUtc.ToUniversalTime()
            })
            .Where(item => IsPersistablePlaylistLocation(item.Path))
            .GroupBy(item => item.Path, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderBy(item => item.AddedUtc).Last())
            .ToList();
        // A default CreatedUtc becomes the current time. ModifiedUtc falls back to the creation
        // time, or to a separate read of the current time, so the two may differ slightly.
        clone.CreatedUtc = playlist.CreatedUtc == default ? DateTime.UtcNow : playlist.CreatedUtc.ToUniversalTime();
        clone.ModifiedUtc = playlist.ModifiedUtc == default
            ? (playlist.CreatedUtc == default ? DateTime.UtcNow : playlist.CreatedUtc.ToUniversalTime())
            : playlist.ModifiedUtc.ToUniversalTime();
        return clone;
    }

    /// <summary>
    /// Accepte les chemins locaux complets et les URI absolues qui ne désignent
    /// pas un fichier.
    /// </summary>
    private static bool IsPersistablePlaylistLocation(string? location)
    {
        // Null, empty or whitespace-only locations are never persisted.
        if (string.IsNullOrWhiteSpace(location))
            return false;
        try
        {
            // A fully qualified local path such as "C:\Music\a.mp3" is accepted at once. Any
            // ArgumentException from this check rejects the location.
            if (Path.IsPathFullyQualified(location))
                return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
        if (Uri.TryCreate(location, UriKind.Absolute, out var uniformResourceIdentifier))
            return !uniformResourceIdentifier.IsFile;
        return false;
    }

    private static FusePlayer.Models.PendingLibrarySynchronizationData? ClonePendingLibrarySynchronization(FusePlayer.Models.PendingLibrarySynchronizationData? pending)
    {
        // A null pending record stays null, so callers can keep "no pending synchronization"
        // distinct from an empty one.
        if (pending is null)
        {
            return null;
        }

        // Null Folders and Files become empty lists, but TargetFiles keeps null distinct from an
        // empty list.
        return new FusePlayer.Models.PendingLibrarySynchronizationData
        {
            AllLibraries = pending.AllLibraries,
            ResumeAfterRestart = pending.ResumeAfterRestart,
            LibraryName = pending.LibraryName,
            Type = pending.Type,
            Language = pending.Language,
            Folders = (pending.Folders ?? []).ToList(),
            Files = (pending.Files ?? []).ToList(),
            TargetFiles = pending.TargetFiles?.ToList(),
            ForceTargetFiles = pending.ForceTargetFiles,
            StartedUtc = pending.StartedUtc
        };
    }
    private void LibraryFullscreenButton_OnClick(object sender, RoutedEventArgs e) => ToggleFullscreen();

    private void LibraryHealthButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Only one health center stays open. An existing instance is shown again if it was hidden
        // and then activated, instead of a second one being created.
        if (_healthCenterDialog is { } openDialog)
        {
            if (!openDialog.IsVisible)
                SecondaryWindowService.Show(openDialog, this);
            openDialog.Activate();
            return;
        }

        // The library delegate clones the current list on each call, so the dialog sees fresh
        // copies rather than the live records. The playlists-navigation flag is likewise read when
        // the dialog asks.
        var dialog = new HealthCenterDialog(
            _healthCenterService,
            () => _mediaLibraries.Select(CloneMediaLibrary).ToArray(),
            () => _hideLibraryPlaylistsNavigation,
            RepairHealthIssueAsync,
            OpenHealthAssociationAsync,
            (groupId, returnToHealth) => OpenDuplicateAssistant(groupId, returnToHealth),
            ConfirmHealthFilesDeletedAsync,
            ConfirmHealthEntriesRemovedAsync,
            ConfirmHealthFileRelocationAsync,
            ConfirmHealthMetadataRemovedAsync);
        _healthCenterDialog = dialog;
        // The field is cleared only if it still refers to this dialog, so the close of an older
        // instance cannot erase a newer reference.
        dialog.Closed += (_, _) =>
        {
            if (ReferenceEquals(_healthCenterDialog, dialog))
                _healthCenterDialog = null;
        };
        // This runs on both Loaded and Activated, so the dialog is raised above the video each
        // time it gains focus, not only on first display.
        dialog.Loaded += (_, _) => BringAuxiliaryDialogAboveVideo(dialog);
        dialog.Activated += (_, _) => BringAuxiliaryDialogAboveVideo(dialog);
        SecondaryWindowService.Show(dialog, this);
    }
}
