/*
 * Works out series keys and titles from file names and folder layout, builds the list of library
 * files, and creates list-view rows for library media. IndexLibraryFilesAsync gathers paths,
 * preferring the external QuabenorLibrary worker and falling back to enumerating folders
 * in-process. BuildSeriesFilenameAssociationMap links filename keys from GetSeriesFilenameKey to
 * TMDB series ids. GetSeriesAssociationTitle and GetSeriesDirectoryTitle read titles from episode
 * tags or from folders around a season folder. CreateLibraryMediaItem either hands off to the
 * poster layout or builds a list row whose overlay buttons all carry the same tag as the row.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Lowercases the text and turns each run of characters that are neither letters nor digits
    /// into one space. Splitting and rejoining then drops leading, trailing and repeated spaces, so
    /// "Dr. Who!" becomes "dr who".
    /// </summary>
    private static string NormalizeSeriesComparisonTitle(string value)
    {
        var normalized = NormalizeLibraryDuplicateText(value).ToLowerInvariant();
        normalized = Regex.Replace(normalized, @"[^\p{L}\p{N}]+", " ");
        return string.Join(' ', normalized.Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries));
    }

    private static Dictionary<string, int> BuildSeriesFilenameAssociationMap(
        IEnumerable<string> paths,
        IReadOnlyDictionary<string, TmdbMediaMetadata> metadataByFile)
    {
        // A filename tag is valid only when every episode carrying
        // that tag resolves to one unambiguous TMDB series.
        return paths
            .Select(path =>
            {
                // A null key (a file that doesn't look like an episode) or a TMDB id of 0 (no
                // metadata for the path) drops the pair in the Where below.
                var key = GetSeriesFilenameKey(path);
                var tmdbId = metadataByFile.TryGetValue(path, out var metadata)
                    ? GetSeriesTmdbId(metadata)
                    : 0;

                // Example: "show s01e01" and "show s01e02" both resolving to id 100 map "show" to
                // 100. If a third "show" file resolves to 200, the group has two distinct ids and
                // "show" is left out of the map.
                return (Key: key, TmdbId: tmdbId);
            })
            .Where(pair => pair.Key is not null && pair.TmdbId > 0)
            .GroupBy(pair => pair.Key!, StringComparer.OrdinalIgnoreCase)
            .Select(group => (group.Key, TmdbIds: group.Select(pair => pair.TmdbId).Distinct().ToArray()))
            .Where(group => group.TmdbIds.Length == 1)
            .ToDictionary(group => group.Key!, group => group.TmdbIds[0], StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the lowercased, normalized text in front of an SxxEyy token, or null if there is
    /// none. For "Show.Name.S01E02.mkv" the text before the token is "Show.Name.", and trimming
    /// gives "Show.Name". Because of the \b anchors, "ShowS01E02" has no match.
    /// </summary>
    private static string? GetSeriesFilenameKey(string path)
    {
        var filename = Path.GetFileNameWithoutExtension(path);
        var strictMatch = Regex.Match(filename, @"(?i)\bS\d{1,3}E\d{1,4}\b");
        var key = strictMatch.Success
            ? filename[..strictMatch.Index].Trim(' ', '.', '_', '-', '[', '(')
            : null;

        // Only infer from the folder when the filename
        // itself is episode-like; ordinary single files must never borrow a
        // season folder title.
        if (string.IsNullOrWhiteSpace(key))
        {
            // Matches bare episode names such as "05", "E05", "Episode 5" or "05 - Title", where
            // anything after the number has to start with '-', '.' or '_'.
            var episodeOnlyFilename = Regex.IsMatch(
                filename,
                @"(?i)^\s*(?:E(?:pisode)?\s*)?\d{1,4}(?:\s*[-._].*)?$");
            // For such a file, the key is the name of the folder two levels up, but only when
            // TryParseSeriesSeasonDirectoryName accepts the immediate parent.
            var parent = Directory.GetParent(path);

            if (episodeOnlyFilename &&
                parent is not null &&
                TryParseSeriesSeasonDirectoryName(parent.Name, out _))
            {
                key = parent.Parent?.Name;
            }
        }

        return string.IsNullOrWhiteSpace(key)
            ? null
            : NormalizeLibraryDuplicateText(key).ToLowerInvariant();
    }

    /// <summary>
    /// Returns the trimmed name of the grandparent folder when the file's parent passes
    /// TryParseSeriesSeasonDirectoryName. In every other case, including a season folder at a drive
    /// root, it returns null.
    /// </summary>
    private static string? GetSeriesDirectoryTitle(string path)
    {
        var parent = Directory.GetParent(path);
        if (parent is null || !TryParseSeriesSeasonDirectoryName(parent.Name, out _))
        {
            return null;
        }

        var seriesTitle = parent.Parent?.Name;
        if (!string.IsNullOrWhiteSpace(seriesTitle))
        {
            return seriesTitle.Trim();
        }

        return null;
    }

    /// <summary>
    /// Tries each source in turn and returns the first non-blank title, untouched apart from
    /// trimming: first an SxxEyy tag in the file name, then folders relative to the containing
    /// library folder, then the parent and grandparent folders on disk. Returns null if none of
    /// these gives a title.
    /// </summary>
    private static string? GetSeriesAssociationTitle(string path, MediaLibraryData library)
    {
        // Prefer an explicitly tagged title over the filesystem.
        var taggedTitle = Regex.Match(
            Path.GetFileNameWithoutExtension(path),
            @"^(?<title>.+?)\s*[-._ ]*\bS\d{1,3}E\d{1,4}\b",
            RegexOptions.IgnoreCase);
        // The title group is lazy, so separators before the tag are left out of it. For "Show -
        // S02E03" the title is "Show".
        if (taggedTitle.Success)
        {
            var title = taggedTitle.Groups["title"].Value.Trim(' ', '.', '_', '-', '[', '(');
            if (!string.IsNullOrWhiteSpace(title))
            {
                return title;
            }
        }

        // If library folders are nested, the longest one that contains the file wins. Trailing
        // separators are removed so that adding exactly one separator gives a correct prefix test
        // and doesn't match a sibling such as "TV2" for "TV".
        var fullPath = Path.GetFullPath(path);
        var matchingFolder = library.Folders
            .Where(folder => !string.IsNullOrWhiteSpace(folder))
            .Select(folder => Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            .Where(folder =>
                fullPath.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(fullPath, folder, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(folder => folder.Length)
            .FirstOrDefault();

        if (!string.IsNullOrWhiteSpace(matchingFolder))
        {
            var relativePath = Path.GetRelativePath(matchingFolder, fullPath);
            // SkipLast removes the file name, so only folder names remain. Example: root "D:\TV"
            // and file "D:\TV\Show\Season 2\x.mkv" give ["Show", "Season 2"] and seasonIndex 1,
            // which returns "Show" (if "Season 2" passes the season check).
            var directories = relativePath
                .Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries)
                .SkipLast(1)
                .ToArray();
            var seasonIndex = Array.FindIndex(directories, directory => TryParseSeriesSeasonDirectoryName(directory, out _));

            // A season folder takes its series title from the folder
            // directly above it.
            if (seasonIndex > 0 && !string.IsNullOrWhiteSpace(directories[seasonIndex - 1]))
            {
                return directories[seasonIndex - 1].Trim();
            }

            // When the season folder sits directly in the library folder,
            // the library folder names the series.
            if (seasonIndex == 0)
            {
                // Example: root "D:\Show" and file "D:\Show\Season 1\x.mkv" give seasonIndex 0, so
                // the root's own name "Show" is the title, unless the root itself looks like a
                // season folder.
                var parentName = Path.GetFileName(matchingFolder);
                if (!string.IsNullOrWhiteSpace(parentName) &&
                    !TryParseSeriesSeasonDirectoryName(parentName, out _))
                {
                    return parentName.Trim();
                }
            }

            // No season folder was found, or no usable name sits above it. The top folder under
            // the root is used if it isn't a season folder, e.g. "D:\Movies\Film\f.mkv" gives
            // "Film".
            var firstNestedDirectory = directories.FirstOrDefault();
            if (firstNestedDirectory is not null &&
                !TryParseSeriesSeasonDirectoryName(firstNestedDirectory, out _))
            {
                return firstNestedDirectory.Trim();
            }

            // A file lying directly in the library folder takes that folder's name.
            if (directories.Length == 0)
            {
                var ownerName = Path.GetFileName(matchingFolder);
                if (!string.IsNullOrWhiteSpace(ownerName) &&
                    !TryParseSeriesSeasonDirectoryName(ownerName, out _))
                {
                    return ownerName.Trim();
                }
            }
        }

        // Only reached when no library folder gave a title, for example when the file lies outside
        // every library folder.
        var parent = Directory.GetParent(path);
        if (parent is not null && TryParseSeriesSeasonDirectoryName(parent.Name, out _))
        {
            var seriesTitle = parent.Parent?.Name;
            if (!string.IsNullOrWhiteSpace(seriesTitle))
            {
                return seriesTitle.Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// Splits sources into existing files and existing folders, removing duplicates without regard
    /// to case. Anything that is neither is dropped. The worker's result is used only when it
    /// starts, exits with code 0 and writes a JSON string array; any other result, or one of the
    /// four caught exceptions, leads to in-process enumeration. Both paths merge in the direct
    /// files, remove duplicates and sort with NaturalPathComparer.
    /// </summary>
    private async Task<string[]> IndexLibraryFilesAsync(IReadOnlyList<string> sources)
    {
        var directFiles = sources
            .Where(File.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var folders = sources
            .Where(Directory.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var worker = FindQuabenorLibraryWorker();
        if (!string.IsNullOrWhiteSpace(worker))
        {
            try
            {
                // Output is read as UTF-8 so that non-ASCII paths in the JSON decode correctly.
                // Each folder and each file goes in as its own argument pair, so spaces in paths
                // need no quoting.
                var startInfo = new ProcessStartInfo
                {
                    FileName = worker,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    StandardOutputEncoding = Encoding.UTF8
                };
                foreach (var folder in folders)
                {
                    startInfo.ArgumentList.Add("--folder");
                    startInfo.ArgumentList.Add(folder);
                }
                foreach (var file in directFiles)
                {
                    startInfo.ArgumentList.Add("--file");
                    startInfo.ArgumentList.Add(file);
                }

                using var process = Process.Start(startInfo);
                if (process is not null)
                {
                    // Read concurrently to prevent a large library's stdout
                    // from filling its buffer and stalling the worker.
                    var outputTask = process.StandardOutput.ReadToEndAsync();
                    // The output read was started before this wait. Only the exit code decides
                    // whether that output is used.
                    await process.WaitForExitAsync();
                    if (process.ExitCode == 0)
                    {
                        // A JSON "null" gives a null array, which also leads to the fallback
                        // below.
                        var paths = JsonSerializer.Deserialize<string[]>(await outputTask);
                        if (paths is not null)
                        {
                            return paths
                                .Concat(directFiles)
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .OrderBy(path => path, NaturalPathComparer.Instance)
                                .ToArray();
                        }
                    }
                }
            }
            catch (IOException) { }
            catch (InvalidOperationException) { }
            catch (JsonException) { }
            catch (UnauthorizedAccessException) { }
        }

        // The fallback hands the enumeration to RunScheduled, tagged as disk work at
        // user-synchronization priority.
        return await RunScheduled(
            () => folders
                .SelectMany(EnumerateLibraryFiles)
                .Concat(directFiles)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(path => path, NaturalPathComparer.Instance)
                .ToArray(),
            BackgroundResource.Disk,
            BackgroundWorkPriority.UserSynchronization);
    }

    /// <summary>
    /// Candidates are checked in order, so the Runtime subfolder copy wins over the other two
    /// locations. Returns null if none exists.
    /// </summary>
    private static string? FindQuabenorLibraryWorker()
    {
        string[] candidates =
        [
            Path.Combine(AppContext.BaseDirectory, "Runtime", "QuabenorLibrary", "QuabenorLibrary.exe"),
            Path.Combine(AppContext.BaseDirectory, "QuabenorLibrary.exe"),
            Path.Combine(AppContext.BaseDirectory, "QuabenorLibrary", "QuabenorLibrary.exe")
        ];

        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Starts the worker with --prepare-media for a single file and does not wait. Disposing the
    /// Process object releases the handle but leaves the worker running. A missing file, a missing
    /// worker or a failed start all end silently.
    /// </summary>
    private static void QueueQuabenorLibraryMediaPreparation(string location)
    {
        if (string.IsNullOrWhiteSpace(location) || !File.Exists(location))
        {
            return;
        }

        var worker = FindQuabenorLibraryWorker();
        if (string.IsNullOrWhiteSpace(worker))
        {
            return;
        }

        try
        {
            using (Process.Start(new ProcessStartInfo
            {
                FileName = worker,
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList = { "--prepare-media", "--file", location }
            })) { }
        }
        catch (IOException) { }
        catch (InvalidOperationException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The extension is compared in lowercase, so ".JPG" counts as an image. Any other extension,
    /// video included, gets the generic "▸".
    /// </summary>
    private static string GetLibraryFileIcon(string path)
    {
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".jpg" or ".png" or ".gif" or ".bmp" or ".jpeg" or ".webp" => "▧",
            ".mp3" or ".wav" or ".aac" or ".ogg" or ".flac" or ".opus" => "♫",
            _ => "▸"
        };
    }

    private Button CreateLibraryMediaItem(
        string path,
        TmdbMediaMetadata? metadata,
        bool duplicateContext = false,
        LibraryHomeMediaEntry? homeEntry = null,
        bool? gridViewOverride = null,
        string? titleOverride = null,
        string? progressPathOverride = null,
        FrameworkElement? layoutHost = null,
        int? itemCountOverride = null)
    {
        // An explicit gridViewOverride takes precedence over the window-wide _libraryUsesGridView
        // setting.
        if (gridViewOverride ?? _libraryUsesGridView)
        {
            return CreateLibraryPosterMediaItem(
                path,
                metadata,
                duplicateContext,
                homeEntry,
                titleOverride,
                progressPathOverride,
                layoutHost,
                itemCountOverride);
        }

        // Home entries tag the row with the entry and other rows tag it with the path. The select
        // and play buttons share this tag, so their handlers get the same object as the row.
        object itemTag = homeEntry ?? (object)path;
        var library = homeEntry?.Library ?? _selectedMediaLibrary;
        // Series use the overview from ResolveLibrarySeriesOverview. Otherwise it is the metadata
        // overview, or empty, and an empty overview leaves out the description line.
        var overview = metadata is not null && IsSeriesMedia(metadata, library)
            ? ResolveLibrarySeriesOverview(metadata, library)
            : metadata?.Overview ?? string.Empty;
        // Looks for the style in LibraryHome's resources first, then in the window's. A null
        // result leaves the button with its default style.
        var style = (LibraryHome as FrameworkElement)?.FindResource("LibraryNavigationButton") as Style
            ?? TryFindResource("LibraryNavigationButton") as Style;
        var dimensions = GetLibraryListItemDimensions(_libraryListSizePercent);
        var secondaryText = GetLibraryCardSecondaryText(metadata, library);
        var hasSecondaryText = !string.IsNullOrWhiteSpace(secondaryText);
        var hasDescription = !string.IsNullOrWhiteSpace(overview);
        // Row height depends on whether a secondary line and a description will be shown, so both
        // flags are worked out before layout.
        var height = GetLibraryListItemHeight(dimensions, hasSecondaryText, hasDescription);
        // Poster size is 10 pixels less than the column width and the row height, but never below
        // LibraryProgressOverlayHeight. A column 80 wide gives a poster 70 wide unless the overlay
        // height is larger.
        var posterWidth = Math.Max(LibraryProgressOverlayHeight, dimensions.IconColumnWidth - 10);
        var posterHeight = Math.Max(LibraryProgressOverlayHeight, height - 10);
        var content = new Grid
        {
            ClipToBounds = false,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(dimensions.IconColumnWidth) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
            }
        };

        // The poster column is clipped and shifted 10 pixels to the left.
        var poster = new Grid
        {
            Width = dimensions.IconColumnWidth,
            Height = height,
            RenderTransform = new TranslateTransform(-10, 0),
            ClipToBounds = true,
            UseLayoutRounding = false,
            SnapsToDevicePixels = false
        };
        // The fallback border is shown straight away. The poster image, if PosterLocalPath has
        // one, is queued to load into this same border at a decode width based on the poster
        // width.
        var posterFallback = CreateLibraryPosterFallback(path);
        posterFallback.Width = posterWidth;
        posterFallback.Height = posterHeight;
        posterFallback.CornerRadius = new CornerRadius(5);
        posterFallback.BorderThickness = new Thickness(0);
        posterFallback.HorizontalAlignment = HorizontalAlignment.Center;
        posterFallback.VerticalAlignment = VerticalAlignment.Center;
        poster.Children.Add(posterFallback);
        QueueLibraryBorderImageLoad(
            posterFallback,
            metadata?.PosterLocalPath,
            GetLibraryDecodePixelWidth(posterWidth),
            Stretch.UniformToFill,
            new Thickness(0),
            false);

        // The select button is not placed in the poster grid. It is added last to the row content,
        // spanning both columns, so it is drawn above the other children.
        var selectButton = CreateLibraryOverlayButton(
            GetLibrarySelectionButtonContent(path, library),
            itemTag,
            LibrarySeenOverlayButton_OnClick,
            24,
            -5,
            5,
            HorizontalAlignment.Left,
            VerticalAlignment.Top);
        ConfigureLibrarySelectionButton(selectButton);

        var playButton = CreateLibraryOverlayButton(
            "▶",
            itemTag,
            LibraryPlayOverlayButton_OnClick,
            30,
            0,
            0,
            HorizontalAlignment.Center,
            VerticalAlignment.Center);
        poster.Children.Add(playButton);
        // The progress overlay uses progressPathOverride when it is given, so a row can show
        // playback progress for a different file than the one it opens.
        AddLibraryProgressOverlay(
            poster,
            progressPathOverride ?? path,
            posterWidth,
            library,
            homeEntry?.CardState);
        Grid.SetColumn(poster, 0);
        content.Children.Add(poster);

        var titlePanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Top,
            ClipToBounds = true,
            Children =
            {
                new TextBlock
                {
                    // Title order: an explicit override, then the duplicate-view title, then a
                    // hidden-child title, then the normal card title.
                    Text = !string.IsNullOrWhiteSpace(titleOverride)
                        ? titleOverride
                        : (duplicateContext
                            ? GetLibraryDuplicateDisplayTitle(path, metadata)
                            : GetHiddenChildDisplayTitle(path, library, metadata) ??
                                GetLibraryCardTitle(path, metadata, library)),
                    Foreground = ThemeService.Brush("TextPrimaryShade023"),
                    FontSize = dimensions.TitleFontSize,
                    TextTrimming = TextTrimming.CharacterEllipsis
                }
            }
        };
        if (hasSecondaryText)
        {
            titlePanel.Children.Add(new TextBlock
            {
                Text = secondaryText,
                Margin = new Thickness(0, Math.Max(2, 3 * dimensions.Scale), 0, 0),
                Foreground = ThemeService.Brush("TextSecondaryShade035"),
                FontSize = dimensions.SecondaryFontSize,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
        }

        if (hasDescription)
        {
            // The description font is 90% of the secondary size, with a floor of 8, and the number
            // of lines comes from the row dimensions.
            titlePanel.Children.Add(new Controls.MultilineEllipsisTextBlock
            {
                FullText = overview,
                MaximumLines = GetLibraryDescriptionMaximumLines(dimensions),
                Margin = new Thickness(0, Math.Max(2, 3 * dimensions.Scale), 0, 0),
                Foreground = ThemeService.Brush("TextSecondaryShade035"),
                FontSize = Math.Max(8, dimensions.SecondaryFontSize * 0.9)
            });
        }

        Grid.SetColumn(titlePanel, 1);
        content.Children.Add(titlePanel);

        var actionsPanel = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        // The options button gets its own tag from GetMediaOptionsTag instead of the shared
        // itemTag.
        var mediaOptionsButton = CreateLibraryOverlayButton(
            "⋮",
            GetMediaOptionsTag(path, library, metadata, itemTag),
            LibraryMediaOptionsButton_OnClick,
            28,
            0,
            0,
            HorizontalAlignment.Right,
            VerticalAlignment.Top);
        // The negative right margin pulls the button 5 pixels past the row's right edge, the
        // opposite of the poster's shift to the left.
        mediaOptionsButton.Margin = new Thickness(0, 5, -5, 0);
        actionsPanel.Children.Add(mediaOptionsButton);
        Grid.SetColumn(actionsPanel, 1);
        content.Children.Add(actionsPanel);
        Grid.SetColumn(selectButton, 0);
        Grid.SetColumnSpan(selectButton, 2);
        content.Children.Add(selectButton);

        var button = new Button
        {
            Style = style,
            Uid = "LibraryListMediaItem",
            Height = height,
            Tag = itemTag,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = content
        };
        // Path rows use the shared click handler. Home entries toggle their selection while
        // selection mode is active and otherwise open the entry.
        if (homeEntry is null)
        {
            button.Click += LibraryMediaFile_OnClick;
        }
        else
        {
            button.Click += async (_, _) =>
            {
                if (_librarySelectionModeActive)
                {
                    ToggleLibraryHomeEntrySelection(homeEntry);
                    return;
                }

                await OpenLibraryHomeMediaAsync(homeEntry);
            };
        }

        // The select, play and options buttons are shown only while the pointer is over the row.
        SetLibraryOverlayVisibilityOnHover(
            button,
            new[] { selectButton, playButton, mediaOptionsButton });
        return button;
    }
}
