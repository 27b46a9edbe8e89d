/*
 * Matches a movie version against a candidate id, and builds duplicate-list entries from file
 * paths using the loaded metadata where it exists.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using FusePlayer.Models;
using FusePlayer.Services;
using ZipArchive = System.IO.Compression.ZipArchive;
using ZipArchiveMode = System.IO.Compression.ZipArchiveMode;
using ZipFile = System.IO.Compression.ZipFile;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Image = System.Windows.Controls.Image;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;
using ProgressBar = System.Windows.Controls.ProgressBar;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using Window = System.Windows.Window;

namespace FusePlayer;

public partial class MainWindow
{
    private sealed class DuplicateCandidateScope
    {
        public string candidateId;
        public System.Collections.Generic.IReadOnlyDictionary<string, TmdbMediaMetadata> info;

        internal bool IsCandidate(MovieVersionData item)
        {
            // Compares version ids ordinally, so case matters.
            return item.VersionId == candidateId;
        }

        internal DuplicateMediaItem CreateDuplicateItem(string id, string path)
        {
            // TryGetValue leaves media null when the path has no metadata. The entry then shows
            // the file name with no extension (Alien.mkv becomes Alien), an empty year and type,
            // and TMDB id 0.
            info.TryGetValue(path, out var media);
            // FileInfo.Length reads the size from disk now and throws FileNotFoundException if the
            // file is gone.
            return new DuplicateMediaItem(id, path,
                (media?.DisplayTitle ?? Path.GetFileNameWithoutExtension(path)),
                (media?.ReleaseYear ?? ""), media?.TmdbId ?? 0, media?.MediaType ?? "",
                new FileInfo(path).Length, true, Array.Empty<string>(), 0, "");
        }
    }
}
