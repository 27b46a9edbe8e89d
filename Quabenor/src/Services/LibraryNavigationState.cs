/*
 * Holds an immutable snapshot of where the user is in the media library and how that view is set
 * up: page, target identifiers, scroll offsets, filter and sort choices, layout and selection.
 * Every property is init-only, so a changed state is a new record, typically made with a with
 * expression. NavigationHistoryEntry pairs one such snapshot with a Guid and a UTC visit time.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Threading;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Compression;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace FusePlayer.Services
{
    /// <summary>
    /// A new instance with no initializers describes the home page, with its default title, default
    /// filter and sort strings, grid view, five columns and nothing selected.
    /// </summary>
    internal sealed record LibraryNavigationState
    {
        public NavigationPage Page { get; init; } = NavigationPage.Home;
        public string LibraryKey { get; init; } = "";
        public string MediaId { get; init; } = "";
        public string DetailPath { get; init; } = "";
        public int SeriesId { get; init; }
        /// <summary>
        /// Season and episode are nullable, so a missing value differs from zero, while SeriesId
        /// and PersonId fall back to 0.
        /// </summary>
        public int? SeasonNumber { get; init; }
        public int? EpisodeNumber { get; init; }
        public int PersonId { get; init; }
        public string PlaylistId { get; init; } = "";
        public string Title { get; init; } = "Accueil";
        public double VerticalOffset { get; init; }
        public double HorizontalOffset { get; init; }
        public string Filter { get; init; } = "Tous";
        public string Sort { get; init; } = "Aucun tri";
        public bool Descending { get; init; }
        public string FilterValue { get; init; } = "";
        public string LocalGenre { get; init; } = "";
        public bool GridView { get; init; } = true;
        public int Columns { get; init; } = 5;
        public string PlaylistView { get; init; } = "grid";
        public string PersonFilter { get; init; } = "all";
        public bool BiographyExpanded { get; init; }
        public bool SynopsisExpanded { get; init; }
        public string SelectionScope { get; init; } = "";
        /// <summary>
        /// Both arrays default to empty instances rather than null. The record's generated equality
        /// compares arrays by reference, not by their elements.
        /// </summary>
        public NavigationSelection[] Selection { get; init; } = Array.Empty<NavigationSelection>();
        public string[] SelectedPlaylists { get; init; } = Array.Empty<string>();
        public string FocusedMediaPath { get; init; } = "";
        public string FocusedMediaId { get; init; } = "";
    }

    /// <summary>
    /// The Guid tells apart two history entries whose State and time are equal in value.
    /// </summary>
    internal sealed record NavigationHistoryEntry(
        Guid Id,
        LibraryNavigationState State,
        DateTime VisitedUtc);
}
