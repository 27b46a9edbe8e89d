/*
 * Builds a person's details view in the library: the portrait, the "known for" cards, the full
 * credit list, and the map of which of their titles exist as local files. Several counters guard
 * the asynchronous and deferred work, namely the view, portrait, credits-render and owned-media
 * generations. Each task captures the counters it needs and drops its result once a counter moves,
 * the window closes or the details panel is hidden. RefreshLibraryPersonOwnedMediaMap first builds
 * the owned map from in-memory library snapshots and renders the cards. When some candidates are
 * still unresolved, it starts a background pass that fetches details in chunks and then rebuilds
 * the map and renders again.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    private async Task LoadLibraryPersonPortraitAsync(string path, int generation, int portraitGeneration)
    {
        // The result is null when nothing could be loaded, and the method then returns without
        // touching the portrait.
        var bitmap = await LoadLibraryImageOnBackgroundAsync(path, null, 400, false);
        // The trace records whether the requested file exists on disk; memoryOnly is true when a
        // bitmap came back for a path that is not physically present.
        UiPerformanceTrace.Event(
            "PERSON_PORTRAIT_DISPLAY_SOURCE",
            $"person={_libraryPersonTmdbId} language={_interfaceLanguage} requestedPath={path} " +
            $"physical={(File.Exists(path) ? "present" : "absent")} " +
            $"displayImage={bitmap?.UriSource} memoryOnly={bitmap is not null && !File.Exists(path)}");
        // While the load was awaited, another person may have been opened or the portrait
        // requested again, so both generation counters must still match the captured values;
        // otherwise a slow earlier load would overwrite the current portrait.
        if (_isClosing
            || generation != _libraryPersonViewGeneration
            || portraitGeneration != _libraryPersonPortraitGeneration
            || LibraryPersonDetailsPanel.Visibility != Visibility.Visible
            || bitmap is null)
        {
            return;
        }

        // The border's previous child is replaced, and UniformToFill crops the image to fill the
        // frame without distorting it.
        LibraryPersonPortraitBorder.Child = new Image { Source = bitmap, Stretch = Stretch.UniformToFill };
    }

    private void RenderLibraryPersonKnownFor()
    {
        // The method can be reached before the panel exists; it then renders nothing.
        if (LibraryPersonKnownForPanel is null)
        {
            return;
        }

        LibraryPersonKnownForPanel.Children.Clear();
        // With no selection, or a tag that is not a string, the filter falls back to the
        // show-everything value.
        var filter = (LibraryPersonKnownForFilter.SelectedItem as ComboBoxItem)?.Tag as string ?? GlobalSearchFilterAll;
        // Only movie and tv entries with a positive id are kept, and duplicates by media key are
        // dropped case-insensitively with the first occurrence winning.
        var knownFor = _libraryPersonKnownFor
            .Where(item => item.TmdbId > 0 && IsLibraryPersonSupportedMediaType(item.MediaType))
            .DistinctBy(GetRelatedMediaKey, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // This key set is shared with the loop below so a credit never repeats a title already
        // listed.
        var knownForKeys = knownFor.Select(GetRelatedMediaKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var credit in _libraryPersonCredits)
        {
            if (credit.TmdbId <= 0
                || string.IsNullOrWhiteSpace(credit.Title)
                || !IsLibraryPersonSupportedMediaType(credit.MediaType))
            {
                continue;
            }

            var mediaKey = GetRelatedMediaKey(credit.TmdbId, credit.MediaType);
            // A credit is added only if the person's title is owned locally and its key is new;
            // Add returns false for a duplicate. For example, a credit for a movie that is both
            // owned and already in the known-for list is skipped.
            if (!_libraryPersonOwnedMediaByTmdbKey.ContainsKey(mediaKey) || !knownForKeys.Add(mediaKey))
            {
                continue;
            }

            // Department joins the distinct non-blank role departments with ", ", e.g. "Acting,
            // Writing"; a missing year becomes an empty string.
            knownFor.Add(new TmdbKnownForMetadata
            {
                TmdbId = credit.TmdbId,
                Title = credit.Title,
                MediaType = credit.MediaType,
                Department = string.Join(
                    ", ",
                    (credit.Roles ?? [])
                        .Select(role => role.Department)
                        .Where(department => !string.IsNullOrWhiteSpace(department))
                        .Distinct(StringComparer.OrdinalIgnoreCase)),
                Year = credit.Year?.ToString() ?? string.Empty
            });
        }

        // The filter is applied only at display time, so the merged list is always built in full
        // before cards are created.
        foreach (var item in knownFor.Where(item => filter == GlobalSearchFilterAll || MatchesLibraryPersonCreditFilter(item, filter)))
        {
            LibraryPersonKnownForPanel.Children.Add(CreateLibraryPersonKnownForCard(item));
        }
    }

    private void RenderLibraryPersonCredits(int personGeneration)
    {
        if (LibraryPersonCreditsPanel is null || LibraryPersonCreditsSection is null)
        {
            return;
        }

        // Bumping the counter makes any batch still queued from a previous call stop at its
        // generation check.
        var renderGeneration = ++_libraryPersonCreditsRenderGeneration;
        LibraryPersonCreditsPanel.Children.Clear();
        // Newest years come first; a missing year counts as 0, so undated credits sort last, and
        // ties are ordered by title ignoring case in the current culture.
        var credits = _libraryPersonCredits
            .Where(credit => credit.TmdbId > 0 && !string.IsNullOrWhiteSpace(credit.Title))
            .OrderByDescending(credit => credit.Year ?? 0)
            .ThenBy(credit => credit.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        LibraryPersonCreditsSection.Visibility = credits.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (credits.Length == 0)
        {
            return;
        }

        var nextIndex = 0;
        // Renders one batch, then queues itself at Background priority so input and layout run
        // between batches instead of one long block.
        void RenderNextCredits()
        {
            // Every queued batch re-checks these conditions, because the panel or person may have
            // changed since it was scheduled.
            if (_isClosing
                || renderGeneration != _libraryPersonCreditsRenderGeneration
                || personGeneration != _libraryPersonViewGeneration
                || LibraryPersonDetailsPanel.Visibility != Visibility.Visible
                || LibraryPersonCreditsPanel is null)
            {
                return;
            }

            // For example, with a batch size of 10 and 25 credits, successive calls cover indexes
            // 0–9, 10–19 and 20–24.
            var endExclusive = Math.Min(
                nextIndex + LibraryPersonCreditsProgressiveBatchSize,
                credits.Length);
            // The finally block ensures EndInit is called even if building a row throws.
            LibraryPersonCreditsPanel.BeginInit();
            try
            {
                for (var index = nextIndex; index < endExclusive; index++)
                {
                    LibraryPersonCreditsPanel.Children.Add(CreateLibraryPersonCreditRow(credits[index]));
                }
            }
            finally
            {
                LibraryPersonCreditsPanel.EndInit();
            }

            nextIndex = endExclusive;
            if (nextIndex < credits.Length)
            {
                Dispatcher.BeginInvoke(RenderNextCredits, System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        // The first batch runs synchronously; only the remaining batches are deferred.
        RenderNextCredits();
    }

    private FrameworkElement CreateLibraryPersonCreditRow(TmdbPersonCreditMetadata credit)
    {
        // The heading reads "year — title", with a dash standing in for a missing year.
        var title = new TextBlock
        {
            Text = (credit.Year?.ToString() ?? "—") + " — " + credit.Title,
            Foreground = ThemeService.Brush("TextPrimaryShade001"),
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        var details = FormatLibraryPersonCreditDetails(credit);
        var column = new StackPanel();
        column.Children.Add(title);
        // The secondary line is added only when the formatter returned text, so a credit without
        // details shows a single line.
        if (!string.IsNullOrWhiteSpace(details))
        {
            column.Children.Add(new TextBlock
            {
                Text = details,
                Margin = new Thickness(0, 3, 0, 0),
                Foreground = ThemeService.Brush("TextSecondaryShade002"),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap
            });
        }

        return new Border
        {
            Margin = new Thickness(0, 0, 0, 6),
            Padding = new Thickness(12, 9, 12, 9),
            Background = ThemeService.Brush("SurfacePrimaryShade039"),
            BorderBrush = ThemeService.Brush("BorderDefaultShade043"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Child = column
        };
    }

    /// <summary>Regroupe les rôles de jeu en épisodes interprétés dans une ligne unique.</summary>
    private static string FormatLibraryPersonCreditDetails(TmdbPersonCreditMetadata credit)
    {
        // Rows are assembled in a fixed order: episodes, characters or the generic acting label,
        // then technical roles.
        var details = new List<string>();
        var roles = credit.Roles ?? [];
        var actingRoles = roles.Where(IsLibraryPersonActingRole).ToArray();

        // The episode count is the largest count across acting roles, not their sum: roles with 3
        // and 8 episodes give 8. DefaultIfEmpty turns the no-episode case into 0 instead of an
        // exception.
        var episodeCount = actingRoles
            .Where(role => role.EpisodeCount is > 0)
            .Select(role => role.EpisodeCount!.Value)
            .DefaultIfEmpty()
            .Max();
        if (episodeCount > 0)
        {
            // The singular key is chosen only for exactly one episode, and the localized label is
            // lowercased in the current culture.
            var episodeLabel = episodeCount == 1 ? "Épisode" : "Épisodes";
            details.Add($"{episodeCount} {LocalizationService.Get(episodeLabel).ToLower(LocalizationService.CurrentCulture)}");
        }

        // Character names are trimmed before deduplication, so " Ann" and "ann" count as one name.
        var characters = actingRoles
            .Select(role => role.Character?.Trim())
            .Where(character => !string.IsNullOrWhiteSpace(character))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (characters.Length > 0)
        {
            details.Add(LocalizationService.Get("incarnant") + " " + string.Join(", ", characters));
        }
        else if (actingRoles.Length > 0 && episodeCount == 0)
        {
            details.Add(LocalizationService.Get("Interprétation"));
        }

        // Each non-acting role is reduced to one localized label, so a director listed twice
        // yields the directing label once.
        var technicalDetails = roles
            .Where(role => !IsLibraryPersonActingRole(role))
            .Select(role => FormatLibraryPersonCreditDepartment(role.Department, role.Job))
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.CurrentCultureIgnoreCase);
        details.AddRange(technicalDetails);

        // For example, an acting role as "Ann" with 8 episodes plus a directing role joins three
        // parts with " · ".
        return string.Join(" · ", details);
    }

    private static bool IsLibraryPersonActingRole(TmdbPersonCreditRoleMetadata role)
    {
        // A role counts as acting when either its department or its job equals "Acting", ignoring
        // case.
        return string.Equals(role.Department, "Acting", StringComparison.OrdinalIgnoreCase)
            || string.Equals(role.Job, "Acting", StringComparison.OrdinalIgnoreCase);
    }

    private static string FormatLibraryPersonCreditDepartment(string? department, string? job)
    {
        // Null values become empty strings, so the comparisons below never see null.
        var normalizedDepartment = department?.Trim() ?? string.Empty;
        var normalizedJob = job?.Trim() ?? string.Empty;
        // Directing is recognized from either the department or the job title.
        if (normalizedDepartment.Equals("Directing", StringComparison.OrdinalIgnoreCase)
            || normalizedJob.Equals("Director", StringComparison.OrdinalIgnoreCase))
        {
            return LocalizationService.Get("Réalisation");
        }

        // Writer, Screenplay and Story jobs all collapse into the single writing label.
        if (normalizedDepartment.Equals("Writing", StringComparison.OrdinalIgnoreCase)
            || normalizedJob.Equals("Writer", StringComparison.OrdinalIgnoreCase)
            || normalizedJob.Equals("Screenplay", StringComparison.OrdinalIgnoreCase)
            || normalizedJob.Equals("Story", StringComparison.OrdinalIgnoreCase))
        {
            return LocalizationService.Get("Scénario");
        }

        // Every other department and job pair is handed to the general localizer.
        return LocalizeLibraryPersonDepartment(normalizedDepartment, normalizedJob);
    }

    private FrameworkElement CreateLibraryPersonKnownForCard(TmdbKnownForMetadata item)
    {
        var mediaKey = GetRelatedMediaKey(item);
        // The owned card is used only when the mapped entry has a path that exists on disk right
        // now; a removed file falls back to the plain card.
        if (_libraryPersonOwnedMediaByTmdbKey.TryGetValue(mediaKey, out var ownedCard)
            && !string.IsNullOrWhiteSpace(ownedCard.LocalPath)
            && File.Exists(ownedCard.LocalPath))
        {
            var ownedButton = CreateLibraryAdditionalMediaCard(ownedCard);
            // The default click handler is swapped for the person-view one, which re-checks the
            // file before delegating.
            ownedButton.Click -= LibraryAdditionalMediaCard_OnClick;
            ownedButton.Click += LibraryPersonKnownForOwnedCard_OnClick;
            return ownedButton;
        }

        // A title that is not owned gets a display-only card with title, year and poster, and no
        // file or click action.
        var card = new LibraryAdditionalMediaCard(
            item.Title,
            item.Year,
            item.PosterLocalPath,
            null,
            null,
            null);
        // The fixed 194×284 frame and the right margin keep unowned cards the same size and
        // spacing as the neighbouring cards.
        return new Border
        {
            Width = 194,
            Height = 284,
            Margin = new Thickness(0, 0, 12, 0),
            Child = CreateLibraryAdditionalMediaCardContent(card)
        };
    }

    private void LibraryPersonKnownForOwnedCard_OnClick(object sender, RoutedEventArgs e)
    {
        // The click is marked handled first so it does not bubble, even when the file has since
        // disappeared.
        e.Handled = true;
        if (sender is Button { Tag: LibraryAdditionalMediaCard { LocalPath: { Length: > 0 } path } } && File.Exists(path))
        {
            LibraryAdditionalMediaCard_OnClick(sender, e);
        }
    }

    private void RefreshLibraryPersonOwnedMediaMap()
    {
        // Nothing is computed while the person panel is hidden.
        if (_isClosing || LibraryPersonDetailsPanel?.Visibility != Visibility.Visible)
        {
            return;
        }

        var timestamp = UiPerformanceTrace.Start();
        // A new owned-media generation invalidates any background load started by an earlier
        // refresh.
        var generation = ++_libraryPersonOwnedMediaGeneration;
        var personGeneration = _libraryPersonViewGeneration;
        var knownFor = GetLibraryPersonMediaCandidates();
        // With no candidates, the stale map is cleared so no earlier person's cards remain marked
        // as owned.
        if (knownFor.Count == 0)
        {
            _libraryPersonOwnedMediaByTmdbKey.Clear();
            RenderLibraryPersonKnownFor();
            UiPerformanceTrace.End("actor.owned.initial", timestamp, "known=0; skipped=true");
            return;
        }

        // The selected library uses its current full file list; the others use their preload
        // snapshot, or else the union of regular and synchronized files with blanks and
        // case-insensitive duplicates removed.
        var librarySnapshots = _mediaLibraries.Select(library =>
        {
            var files = ReferenceEquals(library, _selectedMediaLibrary)
                ? _libraryAllFiles
                : _libraryPreloadSnapshots.TryGetValue(library, out var snapshot)
                    ? snapshot.Files
                    : (library.Files ?? []).Concat(library.SynchronizedFiles ?? []).Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            return (library, files);
        }).ToArray();
        // Preload metadata is merged first and the current metadata second, so for the same path,
        // compared ignoring case, the current entry wins.
        var metadataByFile = new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);
        foreach (var snapshot in _libraryPreloadSnapshots.Values)
        {
            foreach (var entry in snapshot.Metadata)
            {
                metadataByFile[entry.Key] = entry.Value;
            }
        }

        foreach (var entry in _libraryMetadataByFile)
        {
            metadataByFile[entry.Key] = entry.Value;
        }

        _libraryPersonOwnedMediaByTmdbKey = BuildOwnedTmdbMediaMap(librarySnapshots, metadataByFile);
        RenderLibraryPersonKnownFor();
        // This query is lazy and is only evaluated at the check below, against the freshly built
        // map.
        var initialKnownForMedia = knownFor
            .Where(item => item.TmdbId > 0)
            .Select(GetRelatedMediaKey)
            .Distinct(StringComparer.OrdinalIgnoreCase);
        UiPerformanceTrace.End(
            "actor.owned.initial",
            timestamp,
            $"files={librarySnapshots.Sum(snapshot => snapshot.files.Length)}; known={knownFor.Count}");
        // When every candidate key is already in the map, no network pass is needed.
        if (initialKnownForMedia.All(_libraryPersonOwnedMediaByTmdbKey.ContainsKey))
        {
            return;
        }

        // Ids are split by media type because movies and series are fetched through different
        // lookups.
        var movieIds = knownFor.Where(item => string.Equals(item.MediaType, "movie", StringComparison.OrdinalIgnoreCase))
            .Select(item => item.TmdbId)
            .Where(id => id > 0)
            .Distinct()
            .ToArray();
        var seriesIds = knownFor.Where(item => string.Equals(item.MediaType, "tv", StringComparison.OrdinalIgnoreCase))
            .Select(item => item.TmdbId)
            .Where(id => id > 0)
            .Distinct()
            .ToArray();
        if (movieIds.Length > 0 || seriesIds.Length > 0)
        {
            // The load runs without being awaited; the captured generations let it discard itself
            // if the view changes first.
            _ = LoadLibraryPersonOwnedMediaMapAsync(movieIds, seriesIds, personGeneration, generation);
        }
    }

    private async Task LoadLibraryPersonOwnedMediaMapAsync(int[] movieIds, int[] seriesIds, int personGeneration, int generation)
    {
        if (_isClosing
            || generation != _libraryPersonOwnedMediaGeneration
            || personGeneration != _libraryPersonViewGeneration
            || LibraryPersonDetailsPanel?.Visibility != Visibility.Visible)
        {
            return;
        }

        var timestamp = UiPerformanceTrace.Start();
        var movieTitles = new Dictionary<int, TmdbMediaSummary>();
        var seriesTitles = new Dictionary<int, TmdbMediaSummary>();
        // Ids are fetched in chunks of 12 run concurrently, and the guard between chunks stops a
        // stale load before it issues more requests.
        foreach (var chunk in movieIds.Chunk(12))
        {
            if (_isClosing
                || generation != _libraryPersonOwnedMediaGeneration
                || personGeneration != _libraryPersonViewGeneration
                || LibraryPersonDetailsPanel?.Visibility != Visibility.Visible)
            {
                return;
            }

            var summaries = await Task.WhenAll(chunk.Select(GetTmdbMovieDetailsByIdAsync));
            // WhenAll keeps results in chunk order, so index i matches chunk[i]; null results are
            // left out of the dictionary.
            for (var index = 0; index < chunk.Length; index++)
            {
                if (summaries[index] is not null)
                {
                    movieTitles[chunk[index]] = summaries[index]!;
                }
            }
        }

        foreach (var chunk in seriesIds.Chunk(12))
        {
            if (_isClosing
                || generation != _libraryPersonOwnedMediaGeneration
                || personGeneration != _libraryPersonViewGeneration
                || LibraryPersonDetailsPanel?.Visibility != Visibility.Visible)
            {
                return;
            }

            var summaries = await Task.WhenAll(chunk.Select(GetTmdbSeriesDetailsByIdAsync));
            for (var index = 0; index < chunk.Length; index++)
            {
                if (summaries[index] is not null)
                {
                    seriesTitles[chunk[index]] = summaries[index]!;
                }
            }
        }

        if (_isClosing
            || generation != _libraryPersonOwnedMediaGeneration
            || personGeneration != _libraryPersonViewGeneration
            || LibraryPersonDetailsPanel?.Visibility != Visibility.Visible)
        {
            return;
        }

        // Snapshots and metadata are rebuilt after the awaits, so the map reflects the libraries
        // as they are when the fetches finish.
        var librarySnapshots = _mediaLibraries.Select(library =>
        {
            var files = ReferenceEquals(library, _selectedMediaLibrary)
                ? _libraryAllFiles
                : _libraryPreloadSnapshots.TryGetValue(library, out var snapshot)
                    ? snapshot.Files
                    : (library.Files ?? []).Concat(library.SynchronizedFiles ?? []).Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            return (library, files);
        }).ToArray();
        var metadataByFile = new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);
        foreach (var snapshot in _libraryPreloadSnapshots.Values)
        {
            foreach (var entry in snapshot.Metadata)
            {
                metadataByFile[entry.Key] = entry.Value;
            }
        }

        foreach (var entry in _libraryMetadataByFile)
        {
            metadataByFile[entry.Key] = entry.Value;
        }

        var resolvedMap = BuildOwnedTmdbMediaMap(librarySnapshots, metadataByFile);
        // The generations are checked again after the build, right before the shared map is
        // replaced.
        if (generation != _libraryPersonOwnedMediaGeneration
            || personGeneration != _libraryPersonViewGeneration
            || LibraryPersonDetailsPanel?.Visibility != Visibility.Visible)
        {
            return;
        }

        _libraryPersonOwnedMediaByTmdbKey = resolvedMap;
        RenderLibraryPersonKnownFor();
        // The trace reports found over requested counts for movies and series, plus the size of
        // the final map.
        UiPerformanceTrace.End(
            "actor.owned.complete",
            timestamp,
            $"files={librarySnapshots.Sum(snapshot => snapshot.files.Length)}; movies={movieTitles.Count}/{movieIds.Length}; " +
            $"series={seriesTitles.Count}/{seriesIds.Length}; resolved={resolvedMap.Count}");
    }

    /// <summary>
    /// Unlike RenderLibraryPersonKnownFor, credits here are not limited to owned or titled ones:
    /// every movie or tv credit with a positive id becomes a candidate for ownership lookup.
    /// </summary>
    private IReadOnlyList<TmdbKnownForMetadata> GetLibraryPersonMediaCandidates()
    {
        var candidates = new List<TmdbKnownForMetadata>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in _libraryPersonKnownFor
            .Where(item => item.TmdbId > 0 && IsLibraryPersonSupportedMediaType(item.MediaType))
            .DistinctBy(GetRelatedMediaKey, StringComparer.OrdinalIgnoreCase))
        {
            // Known-for keys seed the seen set, so a credit repeating a known-for title is skipped
            // below.
            if (seen.Add(GetRelatedMediaKey(item)))
            {
                candidates.Add(item);
            }
        }

        foreach (var credit in _libraryPersonCredits)
        {
            if (credit.TmdbId <= 0 || !IsLibraryPersonSupportedMediaType(credit.MediaType))
            {
                continue;
            }

            var mediaKey = GetRelatedMediaKey(credit.TmdbId, credit.MediaType);
            if (!seen.Add(mediaKey))
            {
                continue;
            }

            candidates.Add(new TmdbKnownForMetadata
            {
                TmdbId = credit.TmdbId,
                Title = credit.Title,
                MediaType = credit.MediaType,
                Department = string.Join(
                    ", ",
                    (credit.Roles ?? [])
                        .Select(role => role.Department)
                        .Where(department => !string.IsNullOrWhiteSpace(department))
                        .Distinct(StringComparer.OrdinalIgnoreCase)),
                Year = credit.Year?.ToString() ?? string.Empty
            });
        }

        return candidates;
    }

    /// <summary>
    /// Only TMDB's "movie" and "tv" media types are accepted, compared ignoring case; null or any
    /// other value is rejected.
    /// </summary>
    private static bool IsLibraryPersonSupportedMediaType(string? mediaType) =>
        string.Equals(mediaType, "movie", StringComparison.OrdinalIgnoreCase)
        || string.Equals(mediaType, "tv", StringComparison.OrdinalIgnoreCase);
}
