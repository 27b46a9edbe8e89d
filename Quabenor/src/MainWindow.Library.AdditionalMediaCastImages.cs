/*
 * Builds the WPF cards for additional media and cast members in the library, handles their clicks,
 * derives the keys used to group media, and loads artwork off the UI thread. A media card click
 * finds the library that owns the file, switches to it if needed, fetches full metadata when a
 * TMDB id exists, then opens the detail view. Every image load runs on a background task and
 * applies its result through the Dispatcher, after checking that the window is not closing and the
 * target still wants that image. The checks use a per-Border request version,
 * `_libraryCastBuildGeneration` for cast portraits, or `_libraryDetailMediaPath` for detail
 * images.
 */
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.RateLimiting;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using FusePlayer.Models;
using FusePlayer.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using QRCoder;

namespace FusePlayer
{
    public partial class MainWindow : Window
    {
        #region Médiathèque

        /// <summary>
        /// Wraps one additional-media card in a 180×284 button. The style comes from
        /// `LibraryHome`'s resources, and falls back to the window's own lookup when `LibraryHome`
        /// is null or yields no Style. `Tag` carries the card so the click handler can get it back.
        /// The tooltip is set only when `LocalPath` is null; a blank but non-null path gets no
        /// tooltip, though the click handler still rejects it.
        /// </summary>
        private Button CreateLibraryAdditionalMediaCard(LibraryAdditionalMediaCard card)
        {
            var button = new Button
            {
                Style = LibraryHome?.FindResource("LibraryNavigationButton") as System.Windows.Style
                        ?? TryFindResource("LibraryNavigationButton") as System.Windows.Style,
                Width = 180,
                Height = 284,
                Padding = new Thickness(0),
                Margin = new Thickness(7, 0, 19, 0),
                Content = CreateLibraryAdditionalMediaCardContent(card),
                Tag = card,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Top,
                ToolTip = card.LocalPath == null ? LocalizationService.Get("Ce média n’est pas présent dans cette médiathèque.") : null
            };

            ThemeService.SetIsCard(button, true);
            button.Click += LibraryAdditionalMediaCard_OnClick;
            return button;
        }

        /// <summary>
        /// Stacks a 180×220 poster, a centered title and an optional year. The poster starts with a
        /// symbol glyph as a placeholder.
        /// </summary>
        private FrameworkElement CreateLibraryAdditionalMediaCardContent(LibraryAdditionalMediaCard card)
        {
            var result = new StackPanel
            {
                Width = 180,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };

            var poster = new Border
            {
                Width = 180,
                Height = 220,
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(0),
                ClipToBounds = true,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "▦",
                    Foreground = ThemeService.Brush("IconAccentBrush"),
                    FontFamily = new System.Windows.Media.FontFamily("Segoe UI Symbol"),
                    FontSize = 34,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                }
            };
            // Decodes at 500 px wide with UniformToFill. If the file is missing or the load fails,
            // the placeholder glyph stays as the poster's child.
            QueueLibraryBorderImageLoad(poster, card.PosterLocalPath, 500, Stretch.UniformToFill, new Thickness(0));
            result.Children.Add(poster);

            // A blank or whitespace title shows the localized "title unavailable" text. Long
            // titles wrap and are cut off at 44 px, about two lines at this font size.
            result.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(card.Title) ? LocalizationService.Get("Titre indisponible") : card.Title,
                Width = 180,
                Foreground = ThemeService.Brush("TextPrimaryShade023"),
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                MaxHeight = 44,
                Margin = new Thickness(0, 7, 0, 0)
            });

            // The year line is added only when a year is present, so the card is shorter without
            // it.
            if (!string.IsNullOrWhiteSpace(card.Year))
            {
                result.Children.Add(new TextBlock
                {
                    Text = $"({card.Year})",
                    Foreground = ThemeService.Brush("TextSecondaryShade037"),
                    FontSize = 12,
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Margin = new Thickness(0, 1, 0, 0)
                });
            }

            return result;
        }

        /// <summary>
        /// Async void click handler. It marks the event handled, then checks that the media file
        /// exists on disk before any navigation starts.
        /// </summary>
        private async void LibraryAdditionalMediaCard_OnClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is not Button { Tag: LibraryAdditionalMediaCard card })
                return;

            if (string.IsNullOrWhiteSpace(card.LocalPath) || !File.Exists(card.LocalPath))
            {
                ShowToast(LocalizationService.Get("Ce média n’est pas présent dans cette médiathèque."));
                return;
            }

            // The owning library is looked up first. If none is found, `card.Library` is used only
            // if it is still in `_mediaLibraries` and its `Files` or `SynchronizedFiles` list
            // contains the path, compared without regard to case. Null lists count as empty.
            var targetLibrary = FindOwningMediaLibrary(card.LocalPath, card.Metadata);
            if (targetLibrary == null && card.Library != null && _mediaLibraries.Contains(card.Library) &&
                ((card.Library.Files ?? new List<string>()).Contains(card.LocalPath, StringComparer.OrdinalIgnoreCase) ||
                 (card.Library.SynchronizedFiles ?? new List<string>()).Contains(card.LocalPath, StringComparer.OrdinalIgnoreCase)))
            { targetLibrary = card.Library; }
            // When no library can be found, the person-to-media map is rebuilt before the toast is
            // shown.
            if (targetLibrary == null)
            {
                RefreshLibraryPersonOwnedMediaMap();
                ShowToast(LocalizationService.Get("La médiathèque de ce média est introuvable."));
                return;
            }

            // The current navigation state is pushed before anything changes, so going back
            // returns to the view the user was on.
            PushCurrentLibraryNavigationState();
            CloseLibraryPersonDetails(restoreMediaDetail: false);
            // Switching library captures a snapshot of the old one, but not while a batch render
            // is still running. It then bumps `_libraryRenderGeneration` and clears the batch
            // flag. If the new library has no stored snapshot to restore, its files are loaded
            // from scratch.
            if (!ReferenceEquals(_selectedMediaLibrary, targetLibrary))
            {
                if (_selectedMediaLibrary != null && !_libraryItemBatchRenderInProgress)
                    CaptureLibraryRenderedSnapshot(_selectedMediaLibrary);
                _libraryRenderGeneration++;
                _libraryItemBatchRenderInProgress = false;
                _selectedMediaLibrary = targetLibrary;
                UpdateLibraryNavigationActiveItem();
                if (!TryRestoreLibraryRenderedSnapshot(targetLibrary))
                    await LoadSelectedLibraryFilesAsync(targetLibrary, false);
            }
            // The await above can let the window close, the library home be hidden, another
            // library be selected or the file be removed. Each of these ends the handler without
            // opening details.
            if (_isClosing || !_isLibraryHomeVisible || !ReferenceEquals(_selectedMediaLibrary, targetLibrary) ||
                string.IsNullOrWhiteSpace(card.LocalPath) || !File.Exists(card.LocalPath))
            {
                return;
            }

            // Basic metadata comes from the in-memory map first and then from the card. A full
            // record is sought only when the TMDB id is positive.
            _libraryMetadataByFile.TryGetValue(card.LocalPath, out var basicMetadata);
            basicMetadata ??= card.Metadata;
            if (basicMetadata?.TmdbId > 0)
            {
                if (!_libraryFullMetadataByFile.TryGetValue(card.LocalPath, out var fullMetadata))
                {
                    // Full metadata for this one file is read from the repository as
                    // visible-priority SQL background work. A hit is cached in
                    // `_libraryFullMetadataByFile`, so the next click skips the query.
                    var metadata = await RunScheduled(
                        () => _mediaRepository.LoadForFiles([card.LocalPath]),
                        BackgroundResource.Sql,
                        BackgroundWorkPriority.Visible);
                    metadata.TryGetValue(card.LocalPath, out fullMetadata);
                    if (fullMetadata != null)
                        _libraryFullMetadataByFile[card.LocalPath] = fullMetadata;
                }
                // If the full load finds nothing, the basic metadata is kept and the details still
                // open.
                basicMetadata = fullMetadata ?? basicMetadata;
            }

            if (_isClosing)
                return;

            ShowLibraryMediaDetails(card.LocalPath, basicMetadata);
            QueueLibraryPresentationPersistence();
        }

        /// <summary>
        /// Builds a grouping key. A positive series id wins, so every episode of series 1399 maps
        /// to "tv:1399". Otherwise a positive TMDB id gives "tv:" only when the media type is "tv"
        /// in any case; anything else, null included, gives "movie:", as in "movie:603". Media
        /// without a usable id fall back to "file:" plus the path.
        /// </summary>
        private static string GetLibraryAdditionalMediaKey(string path, TmdbMediaMetadata? metadata)
        {
            var seriesTmdbId = GetSeriesTmdbId(metadata);
            if (seriesTmdbId > 0)
                return $"tv:{seriesTmdbId}";

            if (metadata?.TmdbId > 0)
            {
                var mediaType = string.Equals(metadata.MediaType, "tv", StringComparison.OrdinalIgnoreCase) ? "tv" : "movie";
                return $"{mediaType}:{metadata.TmdbId}";
            }

            return "file:" + path;
        }

        /// <summary>
        /// Uses the same "tv:" / "movie:" format as GetLibraryAdditionalMediaKey, without the
        /// series or file cases.
        /// </summary>
        private static string GetRelatedMediaKey(TmdbRelatedMediaMetadata media)
        {
            var mediaType = string.Equals(media.MediaType, "tv", StringComparison.OrdinalIgnoreCase) ? "tv" : "movie";
            return $"{mediaType}:{media.TmdbId}";
        }

        /// <summary>
        /// Adds the language to the key, so one title cached in two languages gets two entries. For
        /// example, (603, null, "fr-FR") gives "movie:603:fr-FR", and a null language leaves a
        /// trailing colon.
        /// </summary>
        private static string GetRelatedMediaCacheKey(int tmdbId, string? mediaType, string? language)
        {
            var normalizedMediaType = string.Equals(mediaType, "tv", StringComparison.OrdinalIgnoreCase) ? "tv" : "movie";
            return $"{normalizedMediaType}:{tmdbId}:{language ?? string.Empty}";
        }
        /// <summary>
        /// Builds a 194×254 cast card. The portrait Border is passed out so the caller can later
        /// fill it with an image that is not on disk yet.
        /// </summary>
        private Button CreateLibraryCastButton(TmdbCastMemberMetadata member, out Border portrait)
        {
            var panel = new StackPanel { Width = 194, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            // A corner radius of 90 on a 180×180 border gives a circular portrait.
            portrait = new Border
            {
                Width = 180,
                Height = 180,
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(90),
                ClipToBounds = true
            };

            // A known local profile image is loaded straight away. Otherwise the portrait turns
            // square and holds a 120×170 rounded placeholder with an icon glyph.
            if (!string.IsNullOrWhiteSpace(member.ProfileLocalPath) && File.Exists(member.ProfileLocalPath))
            {
                SetLibraryImage(portrait, member.ProfileLocalPath);
            }
            else
            {
                portrait.CornerRadius = new CornerRadius(0);
                portrait.Background = Brushes.Transparent;
                portrait.BorderBrush = Brushes.Transparent;
                portrait.BorderThickness = new Thickness(0);
                portrait.Child = new Border
                {
                    Width = 120,
                    Height = 170,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Background = ThemeService.Brush("SurfacePrimaryShade006"),
                    BorderBrush = ThemeService.Brush("BorderDefaultShade042"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Child = new TextBlock
                    {
                        Text = "\uE77B",
                        FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons"),
                        Foreground = ThemeService.Brush("IconAccentBrush"),
                        FontSize = 16,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center
                    }
                };
            }

            var portraitHost = new Grid
            {
                Width = 180,
                Height = 180,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            portraitHost.Children.Add(portrait);
            // The options button is named so the preview handler below can tell a press on it
            // apart from a press on the card. It shows only while the pointer is over the
            // portrait.
            var optionsButton = CreateLibraryOverlayButton("⋮", member, LibraryCastOptionsButton_OnClick, 30, 0, 0, System.Windows.HorizontalAlignment.Right, System.Windows.VerticalAlignment.Top);
            optionsButton.Name = "LibraryCastOptionsButton";
            optionsButton.Margin = new Thickness(0, 5, 5, 0);
            portraitHost.Children.Add(optionsButton);
            SetLibraryOverlayVisibilityOnHover(portraitHost, optionsButton);
            panel.Children.Add(portraitHost);

            var actorName = new TextBlock
            {
                Text = member.Name,
                Foreground = ThemeService.Brush("TextPrimaryShade023"),
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                LineHeight = 22,
                MaxHeight = 44,
                Width = 194,
                Margin = new Thickness(0, 2, 0, 0)
            };
            panel.Children.Add(actorName);

            // A character line is added only when the character text is not blank, and it is
            // trimmed.
            TextBlock? characterName = null;
            if (!string.IsNullOrWhiteSpace(member.Character))
            {
                characterName = new TextBlock
                {
                    Text = member.Character.Trim(),
                    FontSize = 12,
                    FontWeight = FontWeights.Normal,
                    Foreground = ThemeService.Brush("TextSecondaryShade037"),
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                    LineHeight = 18,
                    MaxHeight = 36,
                    Width = 194,
                    Margin = new Thickness(0, 2, 0, 0)
                };
                panel.Children.Add(characterName);
            }

            var button = new Button
            {
                Style = LibraryHome?.FindResource("LibraryNavigationButton") as System.Windows.Style
                        ?? TryFindResource("LibraryNavigationButton") as System.Windows.Style,
                Width = 194,
                Height = 254,
                Margin = new Thickness(0, 0, 12, 0),
                Padding = new Thickness(0),
                Tag = member,
                Content = panel,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Top,
            };
            ThemeService.SetIsCard(button, true);
            // The card opens on preview mouse-up rather than Click. Passing true also delivers
            // events that inner elements have already marked handled.
            button.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(LibraryCastButton_OnPreviewMouseLeftButtonUp), true);
            return button;
        }

        /// <summary>
        /// Fetches an actor portrait that was not on disk when the card was built. The fetch runs
        /// as a CPU background task keyed by actor id and interface language. The `generation`
        /// argument is compared with `_libraryCastBuildGeneration` so that results for a cast list
        /// built earlier are thrown away.
        /// </summary>
        private async Task LoadLibraryCastPortraitFallbackAsync(TmdbCastMemberMetadata member, Border portrait, int generation)
        {
            using var elementScope = BackgroundTaskScheduler.EnterElementScope(
                BackgroundTaskElementResolver.Person(member.TmdbId, member.Name, "Portrait"));
            try
            {
                var profilePath = await _backgroundTaskScheduler.ScheduleAsync(
                    "tmdb.actor-image",
                    BackgroundWorkPriority.Visible,
                    BackgroundResource.Cpu,
                    _ => _tmdbMetadataService.LoadPersonProfileImageAsync(member.TmdbId, _interfaceLanguage),
                    cacheKey: $"actor-image:{member.TmdbId}:{_interfaceLanguage}");
                // The result is dropped if the window is closing, the cast has been rebuilt, no
                // file was returned, or the dispatcher is shutting down.
                if (_isClosing || generation != _libraryCastBuildGeneration || string.IsNullOrWhiteSpace(profilePath) ||
                    !File.Exists(profilePath) || portrait.Dispatcher.HasShutdownStarted)
                    return;
                // Storing the path on the member lets a later rebuild of the card load it
                // directly, through the `ProfileLocalPath` check in CreateLibraryCastButton.
                member.ProfileLocalPath = profilePath;
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(() =>
                {
                    // The generation is checked again on the UI thread, because a rebuild may
                    // happen between queuing and running. The placeholder branch had set the
                    // radius to 0, so it is set back to 90 before the image goes in.
                    if (_isClosing || generation != _libraryCastBuildGeneration || portrait.Dispatcher.HasShutdownStarted)
                        return;
                    portrait.CornerRadius = new CornerRadius(90);
                    SetLibraryImage(portrait, profilePath);
                }));
            }
            catch (Exception exception) when (exception is HttpRequestException or JsonException or IOException or TaskCanceledException or UnauthorizedAccessException or InvalidOperationException)
            {
            }
        }

        private void LibraryCastButton_OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A release on the options button is left to that button's own Click, so the card does
            // not open as well.
            if (FindVisualAncestor<Button>(e.OriginalSource as DependencyObject) is { Name: "LibraryCastOptionsButton" })
                return;
            e.Handled = true;
            LibraryCastButton_OnClick(sender, new RoutedEventArgs(Button.ClickEvent, sender));
        }

        /// <summary>
        /// The trace is recorded before the sender is checked. The current detail path and library
        /// are passed on so the menu can offer to synchronize the media.
        /// </summary>
        private void LibraryCastOptionsButton_OnClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            var trace = TraceThreeDotsClick("actor_card");
            if (sender is not Button { Tag: TmdbCastMemberMetadata member })
                return;

            ShowLibraryActorContextMenu(member.TmdbId, (Button)sender, _libraryDetailMediaPath, _selectedMediaLibrary, trace);
        }

        /// <summary>
        /// Builds the actor menu. The TMDB entry appears only for a positive id, and the
        /// synchronize entry only when both a source library and a media path are known.
        /// </summary>
        private void ShowLibraryActorContextMenu(
            int actorTmdbId,
            FrameworkElement target,
            string? sourceMediaPath,
            MediaLibraryData? sourceLibrary,
            ThreeDotsMenuTrace? trace = null)
        {
            var menu = CreateQuabenorContextMenu(ContextMenuContext.Actor);
            menu.Tag = trace;
            if (actorTmdbId > 0)
                AddConfiguredContextAction(menu, "OpenTmdb", LocalizationService.Get("Voir la fiche sur TMDB"), () =>
                    OpenTmdbPage($"https://www.themoviedb.org/person/{actorTmdbId}"));
            if (sourceLibrary != null && !string.IsNullOrWhiteSpace(sourceMediaPath))
            {
                AddConfiguredContextAction(menu, "Synchronize", "Synchroniser le média", () =>
                {
                    // Whether the file exists is checked when the action runs, not when the menu
                    // is built, because the file may be moved while the menu is open.
                    if (!File.Exists(sourceMediaPath))
                    {
                        ShowToast(LocalizationService.Get("Le média associé à ces informations d’acteur est introuvable."));
                        return;
                    }
                    _ = SynchronizeLibraryMediaAsync(sourceMediaPath, sourceLibrary);
                });
            }
            OpenContextMenu(menu, target, System.Windows.Controls.Primitives.PlacementMode.Bottom);
        }

        /// <summary>
        /// Portrait settings: decoded 220 px wide, Uniform stretch and a 4 px inset.
        /// </summary>
        private void SetLibraryImage(Border border, string path)
            => QueueLibraryBorderImageLoad(border, path, 220, Stretch.Uniform, new Thickness(4));

        /// <summary>
        /// Loads an image into a Border. A new GUID is stamped on the Border before anything else,
        /// even when the path is missing. Any older load still running for the same Border then
        /// fails the version check and cannot overwrite the newer state. If the load fails, the
        /// existing child stays.
        /// </summary>
        private void QueueLibraryBorderImageLoad(Border border, string path, int decodePixelWidth, Stretch stretch, Thickness margin, bool normalizeExifOrientation = false)
        {
            var requestVersion = Guid.NewGuid();
            border.SetValue(ArtworkRequestVersionProperty, requestVersion);

            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return;

            // The thumbnail cache is used only when EXIF normalization is not asked for. A hit is
            // applied right away, with no background work.
            if (!normalizeExifOrientation
                && TryGetCachedLibraryImage(path, decodePixelWidth, out var cachedBitmap)
                && cachedBitmap != null)
            {
                var cachedImage = new Image
                {
                    Source = cachedBitmap,
                    Stretch = stretch,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                    VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                    Margin = margin
                };
                border.Background = Brushes.Transparent;
                border.BorderBrush = Brushes.Transparent;
                border.BorderThickness = new Thickness(0);
                RenderOptions.SetBitmapScalingMode(cachedImage, BitmapScalingMode.HighQuality);
                border.Child = cachedImage;
                return;
            }

            // The continuation runs on the thread pool, so UI changes are sent through the
            // Dispatcher at Background priority. Canceled or faulted loads, null bitmaps and a
            // closing window change nothing.
            _ = LoadLibraryImageOnBackgroundAsync(path, null, decodePixelWidth, normalizeExifOrientation)
                .ContinueWith(task =>
                {
                    if (task.IsCanceled || task.IsFaulted || task.Result is not { } bitmap || _isClosing)
                        return;

                    try
                    {
                        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                        {
                            // Only the latest request for this Border may apply its image. If
                            // request A is followed by request B and A finishes last, A fails this
                            // check and is discarded.
                            if (_isClosing || border.Dispatcher.HasShutdownStarted || !Equals(border.GetValue(ArtworkRequestVersionProperty), requestVersion))
                                return;

                            var image = new Image
                            {
                                Source = bitmap,
                                Stretch = stretch,
                                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                                VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                                Margin = margin
                            };
                            border.Background = Brushes.Transparent;
                            border.BorderBrush = Brushes.Transparent;
                            border.BorderThickness = new Thickness(0);
                            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                            border.Child = image;
                        }));
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }, TaskScheduler.Default);
        }

        /// <summary>
        /// Loads the main detail image. Here staleness is judged by `_libraryDetailMediaPath`,
        /// compared without regard to case, rather than by a per-element version.
        /// `preserveExistingOnFailure` keeps the image already shown instead of switching to the
        /// fallback.
        /// </summary>
        private void QueueLibraryDetailImageLoad(Image image, string path, int decodePixelWidth, string detailPath, FrameworkElement? fallback, bool preserveExistingOnFailure = false)
        {
            // For a missing file, the image is hidden and the fallback element shown, unless an
            // existing source is being kept.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                if (preserveExistingOnFailure && image.Source != null)
                    return;

                image.Source = null;
                image.Visibility = Visibility.Collapsed;
                if (fallback != null)
                    fallback.Visibility = Visibility.Visible;
                return;
            }

            if (TryGetCachedLibraryImage(path, decodePixelWidth, out var cachedBitmap)
                && cachedBitmap != null)
            {
                image.Source = cachedBitmap;
                image.Visibility = Visibility.Visible;
                if (fallback != null)
                    fallback.Visibility = Visibility.Collapsed;
                return;
            }

            _ = LoadLibraryImageOnBackgroundAsync(path, null, decodePixelWidth)
                .ContinueWith(task =>
                {
                    // A canceled or faulted load leaves both the image and the fallback as they
                    // were. Only a null result switches to the fallback.
                    if (task.IsCanceled || task.IsFaulted || _isClosing)
                        return;

                    try
                    {
                        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                        {
                            // If the user has opened other details since this load began, the
                            // result is ignored.
                            if (_isClosing || !string.Equals(_libraryDetailMediaPath, detailPath, StringComparison.OrdinalIgnoreCase) || image.Dispatcher.HasShutdownStarted)
                                return;

                            if (task.Result == null)
                            {
                                if (preserveExistingOnFailure && image.Source != null)
                                    return;

                                image.Source = null;
                                image.Visibility = Visibility.Collapsed;
                                if (fallback != null)
                                    fallback.Visibility = Visibility.Visible;
                                return;
                            }

                            image.Source = task.Result;
                            image.Visibility = Visibility.Visible;
                            if (fallback != null)
                                fallback.Visibility = Visibility.Collapsed;
                        }));
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }, TaskScheduler.Default);
        }

        /// <summary>
        /// Tries the main path through the artwork cache first. The fallback path is tried only if
        /// that returns null and the fallback is not blank. Both calls run at Visible priority with
        /// no cancellation token, and return null at once if the window is closing.
        /// </summary>
        private async Task<BitmapImage?> LoadLibraryImageOnBackgroundAsync(
            string path,
            string? fallbackPath,
            int decodePixelWidth,
            bool normalizeExifOrientation = false)
            => _isClosing ? null : await _artworkCache.LoadThumbnailAsync(path, decodePixelWidth, BackgroundWorkPriority.Visible, CancellationToken.None)
                ?? (string.IsNullOrWhiteSpace(fallbackPath) || _isClosing ? null : await _artworkCache.LoadThumbnailAsync(fallbackPath, decodePixelWidth, BackgroundWorkPriority.Visible, CancellationToken.None));
    }
    #endregion
}
