/*
 * Switches the library detail area between a media details view and an actor view, and builds the
 * actor view's content. HideLibraryMediaDetails clears the detail state and brings back the
 * library grid, filters and view controls. The cast button handler saves the current navigation
 * state, swaps panels and shows a placeholder actor right away. A background load then applies
 * cached details, and remote details if the cache had no hit. Generation counters shared by these
 * methods let late async results be dropped. A result is only applied while its captured
 * generation still matches and the actor panel is visible.
 */
using FusePlayer.Models;
using FusePlayer.Services;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.Windows.Shapes.Path;

namespace FusePlayer;

public partial class MainWindow
{
    private void HideLibraryMediaDetails()
    {
        // Drops any movie-version refresh that was deferred for the details being hidden, so it
        // cannot run against the library view.
        _deferredMovieVersionRefreshPath = null;
        if (IsLibraryMovieVersionPickerOpen)
        {
            // SetCurrentValue closes the drop-down without replacing any binding on IsDropDownOpen
            // with a local value.
            LibraryMovieVersionComboBox.SetCurrentValue(ComboBox.IsDropDownOpenProperty, false);
        }
        CloseLibraryPersonDetails(false);
        // Incrementing the cast build generation moves it past the value held by any cast build
        // tied to the previous media.
        _libraryCastBuildGeneration++;
        ClearLibrarySeriesSeasons();
        // Forgetting the detail path, metadata and the rendered or completed markers below means
        // the next details open starts from an empty state instead of matching the old media.
        _libraryDetailMediaPath = null;
        _libraryDetailMetadata = null;
        _libraryAdditionalMediaGeneration++;
        _libraryRenderedCastMediaPath = null;
        _libraryCompletedMainCastMediaPath = null;
        _libraryRenderedAdditionalMediaPath = null;
        if (LibraryDetailOwnedActorMediaPanel is not null)
        {
            LibraryDetailOwnedActorMediaPanel.Children.Clear();
            LibraryDetailOwnedActorMediaPanel.Visibility = Visibility.Collapsed;
        }
        if (LibraryMediaDetailsPanel is not null)
        {
            LibraryMediaDetailsPanel.Visibility = Visibility.Collapsed;
        }
        UpdateLibraryDetailsHeaderSpacer();

        // Home sections are hidden only when a library is selected, because the folder grid takes
        // their place in that case.
        if (_selectedMediaLibrary is not null)
        {
            HideLibraryHomeSectionsView();
        }
        if (LibraryFilterBar is not null && _selectedMediaLibrary is not null)
        {
            LibraryFilterBar.Visibility = Visibility.Visible;
            // Filter choices and item rendering are only needed when the library has files; an
            // empty library skips to the shared visibility steps below.
            if (_libraryAllFiles.Length > 0)
            {
                UpdateLibraryFilterValueChoices();
                // A cached render snapshot is reused only if its playlist association signature
                // still matches the library's current one, compared ordinally. On a mismatch the
                // snapshot is discarded and the grid is rebuilt. With a matching snapshot, an
                // empty panel is rendered and a filled panel is simply shown.
                if (_libraryRenderedSnapshots.TryGetValue(_selectedMediaLibrary, out var playlistSnapshot)
                    && !string.Equals(
                        playlistSnapshot.PlaylistAssociationSignature,
                        GetLibraryPlaylistAssociationSignature(_selectedMediaLibrary),
                        StringComparison.Ordinal))
                {
                    _libraryRenderedSnapshots.Remove(_selectedMediaLibrary);
                    // Setting -1 marks the virtual column count as unset before the re-render.
                    _libraryVirtualColumns = -1;
                    RenderFilteredLibraryItems();
                }
                else if (LibraryFolderItemsPanel.Items.Count == 0)
                {
                    RenderFilteredLibraryItems();
                }
                else
                {
                    LibraryFolderItemsPanel.Visibility = Visibility.Visible;
                }
            }
        }
        UpdateLibraryNavigationBackButton();
        if (LibraryViewModeControlsPanel is not null)
        {
            LibraryViewModeControlsPanel.Visibility = Visibility.Visible;
        }
        // This also shows the grid when the library has no files, a case the branch above never
        // reaches.
        if (LibraryFolderItemsPanel is not null
            && _selectedMediaLibrary is not null)
        {
            LibraryFolderItemsPanel.Visibility = Visibility.Visible;
        }
        RefreshAssociatedLibraryPlaylists();
    }

    private void LibraryCastButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Marking the event handled stops the click from bubbling to the elements that contain the
        // cast button.
        e.Handled = true;
        // Only buttons whose Tag holds cast metadata go on; any other sender is ignored.
        if (sender is not Button { Tag: TmdbCastMemberMetadata cast }) return;
        // The state is pushed before any panel changes, so going back returns to the media details
        // as they were.
        PushCurrentLibraryNavigationState();
        var navigationInteraction = UiPerformanceTrace.BeginInteraction(
            "actor.open",
            "media_detail",
            $"person={cast.TmdbId}");
        var totalStarted = UiPerformanceTrace.Start();
        // The two predicates describe when this actor's view counts as shown and when its options
        // button counts as usable.
        TraceLibraryDetailOpen(
            "actor",
            cast.TmdbId.ToString(),
            () => LibraryPersonDetailsPanel.Visibility == Visibility.Visible
                  && _libraryPersonTmdbId == cast.TmdbId,
            () => LibraryPersonOptionsButton.IsVisible && LibraryPersonOptionsButton.IsEnabled);
        // Interlocked.Increment returns the new value, and that value identifies this open.
        // Opening another actor moves the counter on, so checks in the loads started here stop
        // passing.
        var generation = Interlocked.Increment(ref _libraryPersonViewGeneration);
        _biographyDisclosure.Reset();
        _libraryPersonTmdbId = cast.TmdbId;
        // Records the media and library the actor view was opened from.
        _libraryPersonSourceMediaPath = _libraryDetailMediaPath;
        _libraryPersonSourceLibrary = _selectedMediaLibrary;
        LibraryMediaDetailsPanel.Visibility = Visibility.Collapsed;
        LibraryPersonDetailsPanel.Visibility = Visibility.Visible;
        UpdateLibraryDetailsHeaderSpacer();
        LibraryPersonDetailsScrollViewer.ScrollToTop();
        LibraryPersonKnownForFilter.SelectedIndex = 0;
        // The placeholder holds only the id, name and portrait from the cast entry, so the other
        // fields show the "not provided" text until real details arrive.
        var placeholder = new TmdbPersonMetadata
        {
            TmdbId = cast.TmdbId,
            Name = cast.Name,
            ProfileLocalPath = cast.ProfileLocalPath
        };
        UpdateLibraryPersonDetails(placeholder, generation);
        // Only positive ids are fetched; an id of zero or less leaves the placeholder in place.
        if (cast.TmdbId > 0)
        {
            // The task is discarded; the listed load failures are caught inside the method.
            _ = LoadLibraryPersonDetailsAsync(cast.TmdbId, generation, placeholder);
        }
        QueueDisplayedNavigationCapture();
        UpdateLibraryNavigationBackButton();
        UiPerformanceTrace.End("actor.initial", totalStarted, $"person={cast.TmdbId}");
        UiPerformanceTrace.Reaction(navigationInteraction);
        UiPerformanceTrace.RenderAndInteractive(navigationInteraction, Dispatcher);
    }

    private async Task LoadLibraryPersonDetailsAsync(int personId, int generation, TmdbPersonMetadata fallback)
    {
        using var elementScope = BackgroundTaskScheduler.EnterElementScope(
            BackgroundTaskElementResolver.Person(personId, fallback.Name));
        // The language is captured once, so the cache lookup and the remote fetch use the same
        // language even if the interface language changes during the load.
        var language = _interfaceLanguage;
        try
        {
            var cachedStarted = UiPerformanceTrace.Start();
            var cached = await RunScheduled(
                () => _tmdbMetadataService.LoadCachedPerson(personId, language),
                BackgroundResource.Disk,
                BackgroundWorkPriority.Visible,
                $"actor-cached:{personId}:{language}");
            UiPerformanceTrace.End("actor.data.cached", cachedStarted, $"person={personId}; found={cached is not null}");
            // Results are applied only if the window is not closing, this open is still the latest
            // and the actor panel is visible.
            if (!_isClosing && generation == _libraryPersonViewGeneration
                && LibraryPersonDetailsPanel.Visibility == Visibility.Visible && cached is not null)
            {
                UpdateLibraryPersonDetails(cached.Value.Person, generation);
                // A cache hit ends the load. Otherwise the remote fetch still runs. This includes
                // cached data without a hit, no cached data, and a generation that no longer
                // matches.
                if (cached.Value.HasCacheHit)
                {
                    return;
                }
            }
            var remoteStarted = UiPerformanceTrace.Start();
            // The remote fetch runs on the CPU resource at visible priority, under a key built
            // from the person id and the language.
            var person = await _backgroundTaskScheduler.ScheduleAsync(
                "tmdb.actor-details",
                BackgroundWorkPriority.Visible,
                BackgroundResource.Cpu,
                _ => _tmdbMetadataService.LoadPersonAsync(personId, language),
                key: $"actor-details:{personId}:{language}");
            UiPerformanceTrace.End("actor.data.remote", remoteStarted, $"person={personId}");
            if (!_isClosing && generation == _libraryPersonViewGeneration
                && LibraryPersonDetailsPanel.Visibility == Visibility.Visible && person is not null)
            {
                // Missing fields are filled from the placeholder. This covers a blank name, and a
                // blank or absent-on-disk portrait path.
                if (string.IsNullOrWhiteSpace(person.Name))
                {
                    person.Name = fallback.Name;
                }
                if (string.IsNullOrWhiteSpace(person.ProfileLocalPath) || !File.Exists(person.ProfileLocalPath))
                {
                    person.ProfileLocalPath = fallback.ProfileLocalPath;
                }
                UpdateLibraryPersonDetails(person, generation);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or IOException or TaskCanceledException)
        { }
    }

    private void UpdateLibraryPersonDetails(TmdbPersonMetadata person, int generation)
    {
        // While a context menu is open, the refresh is deferred so the panel does not rebuild
        // under the menu. Only the last person and generation are kept, because each deferral
        // overwrites the stored values.
        if (_openContextMenuCount > 0 && LibraryPersonDetailsPanel.Visibility == Visibility.Visible)
        {
            _deferredPersonRefresh = person;
            _deferredPersonRefreshGeneration = generation;
            UiPerformanceTrace.Event("MENU_UPDATE_DEFERRED", "reason=actor_detail_refresh");
            return;
        }

        LibraryPersonNameText.Text = person.Name;
        _biographyDisclosure.SetText(
            string.IsNullOrWhiteSpace(person.Biography)
                ? LocalizationService.Get("Aucune biographie disponible.")
                : person.Biography.Trim(),
            person.TmdbId);
        // One localized "not provided" text stands in for every missing field below.
        var unavailable = LocalizationService.Get("Non renseigné");
        // The birthday is parsed with the invariant culture and shown in the current culture as
        // day, full month name and year. An unparsable or null value shows the "not provided"
        // text.
        var birthday = (DateTime.TryParse(person.Birthday, System.Globalization.CultureInfo.InvariantCulture, out var born) ? born.ToString("d MMMM yyyy", LocalizationService.CurrentCulture) : null) ?? unavailable;
        var birthplace = string.IsNullOrWhiteSpace(person.PlaceOfBirth) ? unavailable : person.PlaceOfBirth.Trim();
        var gender = LocalizeLibraryPersonGender(person.Gender, unavailable);
        var department = LocalizeLibraryPersonDepartment(person.KnownForDepartment, unavailable);
        var stageName = string.IsNullOrWhiteSpace(person.StageName) ? unavailable : person.StageName.Trim();
        // Five "label : value" lines are joined with the environment newline into one text block.
        LibraryPersonInfoText.Text = string.Join(Environment.NewLine, [
            LocalizationService.Get("Date de naissance") + " : " + birthday,
            LocalizationService.Get("Lieu de naissance") + " : " + birthplace,
            LocalizationService.Get("Genre") + " : " + gender,
            LocalizationService.Get("Métier principal") + " : " + department,
            LocalizationService.Get("Nom de scène") + " : " + stageName]);
        // Clearing first stops repeated updates from stacking duplicate buttons. The panel is
        // collapsed when no account was added.
        LibraryPersonSocialLinksPanel.Children.Clear();
        AddLibraryPersonSocialLink("instagram", "Instagram", person.Instagram);
        AddLibraryPersonSocialLink("facebook", "Facebook", person.Facebook);
        AddLibraryPersonSocialLink("x", "X", person.Twitter);
        AddLibraryPersonSocialLink("youtube", "YouTube", person.YouTube);
        AddLibraryPersonSocialLink("tiktok", "TikTok", person.TikTok);
        LibraryPersonSocialLinksPanel.Visibility = LibraryPersonSocialLinksPanel.Children.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Each update takes a new portrait generation and passes it to the loader together with
        // the view generation.
        var generationSnapshot = Interlocked.Increment(ref _libraryPersonPortraitGeneration);
        _libraryPersonDisplayedPortraitPath = person.ProfileLocalPath;
        // The old portrait is removed and a plain themed background shown while the new one loads
        // or when there is no path.
        LibraryPersonPortraitBorder.Child = null;
        LibraryPersonPortraitBorder.Background = ThemeService.Brush("SurfacePrimaryShade001");
        if (!string.IsNullOrWhiteSpace(person.ProfileLocalPath))
        {
            LoadLibraryPersonPortraitAsync(person.ProfileLocalPath, generation, generationSnapshot);
        }
        // The portrait refresh runs even when there is no local profile path.
        RefreshDisplayedPersonPortraitAsync(person.TmdbId, generation);
        // Null lists become empty ones, so the credit rendering always gets a collection.
        _libraryPersonKnownFor = person.KnownFor ?? [];
        _libraryPersonCredits = person.Credits ?? [];
        RenderLibraryPersonCredits(generation);
        RefreshLibraryPersonOwnedMediaMap();
        QueuePersonAvailability(person);
    }

    private static string LocalizeLibraryPersonDepartment(string department, string unavailable)
    {
        if (string.IsNullOrWhiteSpace(department))
        {
            return unavailable;
        }

        // The value is trimmed and lower-cased before matching, so " Acting " finds the "acting"
        // case. Unknown departments are returned trimmed but not localized.
        return department.Trim().ToLowerInvariant() switch
        {
            "acting" => LocalizationService.Get("Interprétation"),
            "directing" => LocalizationService.Get("Réalisation"),
            "production" => LocalizationService.Get("Production"),
            "writing" => LocalizationService.Get("Écriture"),
            "camera" => LocalizationService.Get("Caméra"),
            "editing" => LocalizationService.Get("Montage"),
            "sound" => LocalizationService.Get("Son"),
            "music" => LocalizationService.Get("Musique"),
            "art" => LocalizationService.Get("Direction artistique"),
            "crew" => LocalizationService.Get("Équipe technique"),
            "costume & make-up" => LocalizationService.Get("Costumes et maquillage"),
            "visual effects" => LocalizationService.Get("Effets visuels"),
            _ => department.Trim()
        };
    }

    private static string LocalizeLibraryPersonGender(string gender, string unavailable)
    {
        if (string.IsNullOrWhiteSpace(gender))
        {
            return unavailable;
        }
        // French and English spellings both map to the same localized text; any other value is
        // returned trimmed as is.
        return gender.Trim().ToLowerInvariant() switch
        {
            "femme" or "female" => LocalizationService.Get("Femme"),
            "homme" or "male" => LocalizationService.Get("Homme"),
            "non-binaire" or "non-binary" => LocalizationService.Get("Non-binaire"),
            _ => gender.Trim()
        };
    }

    private void AddLibraryPersonSocialLink(string platform, string label, string account)
    {
        // Blank accounts add no button, which is how the panel ends up empty.
        if (string.IsNullOrWhiteSpace(account)) return;
        var url = BuildLibrarySocialUrl(platform, account);
        var button = new Button
        {
            Content = CreateLibrarySocialNetworkIcon(platform),
            ToolTip = label,
            Style = (Style)LibraryPersonSocialLinksPanel.FindResource("LibraryOverlayCircleButton"),
            Width = 34,
            Height = 34,
            Padding = new Thickness(0),
            Margin = new Thickness(4, 0, 4, 0)
        };
        // The URL is built once when the button is created. UseShellExecute lets the system's
        // default handler open it, and the message is passed along for when the start fails.
        button.Click += (_, _) => OpenExternalApplicationInForeground(
            () => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }),
            "Impossible d’ouvrir ce lien.");
        LibraryPersonSocialLinksPanel.Children.Add(button);
    }

    private static string BuildLibrarySocialUrl(string platform, string account)
    {
        var value = account.Trim();
        // An absolute http or https address is returned in its normalized AbsoluteUri form. Other
        // values are treated as account handles.
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https")
        {
            return uri.AbsoluteUri;
        }
        // A leading @ is stripped and the handle is escaped before it is appended. For example,
        // "@name" becomes "name" and follows the platform's profile base. The tiktok base adds the
        // @ back.
        var handle = value.TrimStart('@');
        var escaped = Uri.EscapeDataString(handle);
        return platform switch
        {
            "instagram" => "https://www.instagram.com/" + escaped + "/",
            "facebook" => "https://www.facebook.com/" + escaped,
            "x" => "https://x.com/" + escaped,
            "tiktok" => "https://www.tiktok.com/@" + escaped,
            "youtube" when handle.StartsWith("UC", StringComparison.Ordinal) => "https://www.youtube.com/channel/" + escaped,
            "youtube" => "https://www.youtube.com/@" + escaped,
            _ => value
        };
    }

    private static FrameworkElement CreateLibrarySocialNetworkIcon(string platform)
    {
        switch (platform)
        {
            case "instagram":
                // A 20x20 grid layers three shapes: a 17-unit rounded square outline, a centered
                // 7-unit circle outline, and a 2.5-unit dot near the top right.
                var instagram = new Grid
                {
                    Width = 20,
                    Height = 20
                };
                instagram.Children.Add(new Border
                {
                    Width = 17,
                    Height = 17,
                    CornerRadius = new CornerRadius(5),
                    BorderThickness = new Thickness(2),
                    BorderBrush = ThemeService.Brush("TextPrimaryShade005"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                });
                instagram.Children.Add(new Ellipse
                {
                    Width = 7,
                    Height = 7,
                    StrokeThickness = 2,
                    Stroke = ThemeService.Brush("TextPrimaryShade005"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                });
                instagram.Children.Add(new Ellipse
                {
                    Width = 2.5,
                    Height = 2.5,
                    Fill = ThemeService.Brush("TextPrimaryShade005"),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 3, 3, 0)
                });
                return instagram;
            case "facebook":
                // The path's own 320x512 coordinate box is scaled down to 12x20.
                return CreateLibraryBrandPathIcon(
                    "M279.14 288l14.22-92.66h-88.91v-60.13c0-25.35 12.42-50.06 52.24-50.06H297V6.26S260.43 0 225.36 0c-73.22 0-121.08 44.38-121.08 124.72v70.62H22.89V288h81.39v224h100.17V288z",
                    320, 512, 12, 20, ThemeService.Brush("BrandBlue"));
            case "x":
                return CreateLibraryBrandPathIcon(
                    "M389.2 48h70.6L305.6 224.2 486.8 464H345L233.7 318.6 106.5 464H35.8l164-187.5L26.8 48H172.4l100.6 133.1L389.2 48zm-24.8 373.8h39.1L151.1 88h-42l255.3 333.8z",
                    512, 512, 20, 20, ThemeService.Brush("TextPrimaryShade005"));
            case "youtube":
                var youtube = new Grid
                {
                    Width = 22,
                    Height = 16
                };
                youtube.Children.Add(new Border
                {
                    Background = ThemeService.Brush("BrandRed"),
                    CornerRadius = new CornerRadius(4),
                    Width = 22,
                    Height = 15,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                });
                // Stretch.None draws the triangle at its own coordinates inside the 22x16 area, on
                // top of the red rounded rectangle.
                youtube.Children.Add(new Path
                {
                    Data = Geometry.Parse("M 9,4 L 15,8 L 9,12 Z"),
                    Fill = ThemeService.Brush("BrandWhite"),
                    Width = 22,
                    Height = 16,
                    Stretch = System.Windows.Media.Stretch.None
                });
                return youtube;
            case "tiktok":
                var tiktok = new Canvas
                {
                    Width = 20,
                    Height = 20
                };
                // The same geometry is drawn three times. A cyan copy is shifted by (-1, 0.5) and
                // a pink copy by (1, -0.5). The unshifted copy is added last, so the Canvas paints
                // it on top.
                var tiktokShape = Geometry.Parse(
                    "M 11,1 L 14.5,1 C 14.5,3.7 16,5.5 18.5,5.9 L 18.5,9.5 C 16.9,9.3 15.4,8.7 14,7.8 L 14,15.3 C 14,18.3 11.7,20.6 8.8,20.6 C 5.9,20.6 3.6,18.3 3.6,15.4 C 3.6,12.5 5.9,10.2 8.8,10.2 C 9.3,10.2 9.7,10.3 10.2,10.4 L 10.2,14.1 C 9.8,13.9 9.3,13.8 8.8,13.8 C 7.9,13.8 7.2,14.5 7.2,15.4 C 7.2,16.3 7.9,17 8.8,17 C 9.7,17 10.4,16.3 10.4,15.4 Z");
                tiktok.Children.Add(new Path
                {
                    Data = tiktokShape,
                    Fill = ThemeService.Brush("BrandCyan"),
                    Width = 20,
                    Height = 20,
                    RenderTransform = new TranslateTransform(-1, 0.5)
                });
                tiktok.Children.Add(new Path
                {
                    Data = tiktokShape,
                    Fill = ThemeService.Brush("BrandPink"),
                    Width = 20,
                    Height = 20,
                    RenderTransform = new TranslateTransform(1, -0.5)
                });
                tiktok.Children.Add(new Path
                {
                    Data = tiktokShape,
                    Fill = ThemeService.Brush("TextPrimaryShade005"),
                    Width = 20,
                    Height = 20
                });
                return tiktok;
            default:
                var other = new Grid
                {
                    Width = 20,
                    Height = 20
                };
                // Unknown platforms get two rounded outlines rotated by -42 and 12 degrees inside
                // a 20x20 grid.
                foreach (var angle in new double[] { -42, 12 })
                {
                    other.Children.Add(new Border
                    {
                        Width = 11,
                        Height = 6,
                        CornerRadius = new CornerRadius(3),
                        BorderThickness = new Thickness(1.8),
                        BorderBrush = ThemeService.Brush("BorderDefaultShade010"),
                        RenderTransform = new RotateTransform(angle)
                    });
                }
                return other;
        }
    }

    private static FrameworkElement CreateLibraryBrandPathIcon(
        string geometry,
        double viewboxWidth,
        double viewboxHeight,
        double width,
        double height,
        Brush brush)
    {
        // The Path keeps the size of its native coordinate box, and the Viewbox scales it
        // uniformly to the target size. For 320x512 into 12x20, the scale is min(12/320, 20/512) =
        // 0.0375, so the drawn size is 12x19.2, centered in the 12x20 area.
        var viewbox = new Viewbox
        {
            Width = width,
            Height = height,
            Stretch = System.Windows.Media.Stretch.Uniform
        };
        viewbox.Child = new Path
        {
            Data = Geometry.Parse(geometry),
            Fill = brush,
            Stretch = System.Windows.Media.Stretch.Uniform,
            Width = viewboxWidth,
            Height = viewboxHeight
        };
        return viewbox;
    }
}
