/*
 * Decides whether a path refers to the playing item by matching its location or the context's
 * movie metadata path.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using FusePlayer.Models;
using FusePlayer.Playback;
using FusePlayer.Services;
using ZipArchive = System.IO.Compression.ZipArchive;
using ZipArchiveMode = System.IO.Compression.ZipArchiveMode;
using ZipFile = System.IO.Compression.ZipFile;
using Button = System.Windows.Controls.Button;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;

namespace FusePlayer;

public partial class MainWindow
{
    private sealed class SubtitleOwnerScope
    {
        public PlaylistItem item;
        public PlaybackMediaContext context;

        internal bool BelongsToItem(string path)
        {
            // Blank paths never match. && binds before ||, so the metadata path is tried only when
            // it isn't null.
            return !string.IsNullOrWhiteSpace(path) && (MediaLocationsMatch(item.Location, path) || context.MovieMetadataPath is { } video && MediaLocationsMatch(video, path));
        }
    }
}
