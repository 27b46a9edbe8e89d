/*
 * Declares small immutable records nested in the window that bundle related values: a per-monitor
 * display mode change, library cards and selection entries carrying metadata, a search source, and
 * list item sizing.
 */
using System.Collections.Generic;
using System.Windows;
using FusePlayer.Models;

namespace FusePlayer;

public partial class MainWindow : Window
{
    /// <summary>
    /// As a readonly record struct it is copied by value and compares field by field; Monitor is
    /// held as a native-sized integer.
    /// </summary>
    private readonly record struct DisplayModeNotification(
        nint Monitor,
        NativeRect Bounds,
        NativeRect WorkArea,
        int PixelSize,
        int BitsPerPixel);

    /// <summary>
    /// Metadata and Library default to null, so a card can be built from its title, year and two
    /// paths alone.
    /// </summary>
    private sealed record LibraryAdditionalMediaCard(
        string Title,
        string Year,
        string PosterLocalPath,
        string LocalPath,
        TmdbMediaMetadata Metadata = null,
        MediaLibraryData Library = null);

    /// <summary>
    /// Kind defaults to Media, SeriesTmdbId to 0 and SeasonNumber to null, so a plain media entry
    /// needs only path, library and metadata.
    /// </summary>
    private sealed record LibrarySelectionEntry(
        string Path,
        MediaLibraryData Library,
        TmdbMediaMetadata Metadata,
        LibrarySelectionKind Kind = LibrarySelectionKind.Media,
        int SeriesTmdbId = 0,
        int? SeasonNumber = null);

    /// <summary>
    /// Record equality compares Files and Metadata by reference, so two sources holding equal
    /// contents in separate collections are not equal.
    /// </summary>
    private sealed record GlobalSearchSource(
        MediaLibraryData Library,
        string[] Files,
        IReadOnlyDictionary<string, TmdbMediaMetadata> Metadata);

    private readonly partial record struct LibraryListItemDimensions(
        double Scale,
        double RowHeight,
        double IconColumnWidth,
        double ThumbnailWidth,
        double ThumbnailHeight,
        double TitleFontSize,
        double SecondaryFontSize,
        double FallbackIconFontSize);
}
