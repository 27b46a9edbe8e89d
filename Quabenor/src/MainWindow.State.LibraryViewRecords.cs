/*
 * Declares the records and helper types MainWindow uses for library view state: snapshots of
 * preloaded files and metadata, an episode index grouped by display group, folder group and series
 * id, a snapshot of the rendered filter and sort state, and deferred card and row sources for a
 * card grid. Cards build their element only when CreateContent is called. Rows hold a list of
 * cards and report height changes through PropertyChanged. A collection subclass replaces all its
 * items and raises a single reset notification.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Unicode;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using FusePlayer.Controls;
using FusePlayer.Models;
using FusePlayer.Playback;
using FusePlayer.Services;
using Point = System.Windows.Point;

namespace FusePlayer
{
    public partial class MainWindow : Window
    {
        private sealed partial record SubtitleAlignmentPreview
        {
            /// <summary>
            /// Positional deconstruction into five locals in the order Media, Path, Track,
            /// OriginalTrack, OriginalDelay, so tuple-style callers depend on this order.
            /// </summary>
            public void Deconstruct(out MpvMedia Media, out string Path, out int Track, out int OriginalTrack, out long OriginalDelay)
            {
                Media = this.Media;
                Path = this.Path;
                Track = this.Track;
                OriginalTrack = this.OriginalTrack;
                OriginalDelay = this.OriginalDelay;
            }
        }

        /// <summary>
        /// HasPersistedMetadata defaults to true, so callers need to pass it only to mark a
        /// snapshot whose metadata was not persisted.
        /// </summary>
        private sealed record LibraryPreloadSnapshot(
            string[] Files,
            IReadOnlyDictionary<string, TmdbMediaMetadata> Metadata,
            bool HasPersistedMetadata = true);

        private sealed record LibrarySeriesEpisodeIndex(
            string[] Files,
            IReadOnlyDictionary<string, TmdbMediaMetadata> Metadata,
            IReadOnlyDictionary<string, string[]> ByDisplayGroup,
            IReadOnlyDictionary<string, string[]> ByFolderGroup,
            IReadOnlyDictionary<int, string[]> BySeriesId);

        /// <summary>
        /// Pairs the rendered item list with every input it was built from: files, filter, sort key
        /// and direction, value, genre and playlist association signature.
        /// </summary>
        private sealed record LibraryRenderedSnapshot(
            string[] Files,
            string FilterKey,
            string SortKey,
            bool SortDescending,
            string Value,
            string Genre,
            string PlaylistAssociationSignature,
            IReadOnlyList<string> Items);

        private sealed class LibraryMediaCardSource : IDeferredContentSource
        {
            /// <summary>
            /// Invoked afresh on each CreateContent call with no caching, so every call returns
            /// whatever new element the factory builds.
            /// </summary>
            private readonly Func<FrameworkElement> factory;

            public LibraryMediaCardSource(string path, Func<FrameworkElement> factory)
            {
                this.factory = factory;
                Path = path;
            }

            public string Path { get; }

            public FrameworkElement CreateContent()
            {
                return factory();
            }
        }

        private sealed class LibraryMediaRowSource : INotifyPropertyChanged
        {
            private double _rowHeight;

            public LibraryMediaRowSource(IReadOnlyList<LibraryMediaCardSource> cards, double rowHeight)
            {
                Cards = cards;
                _rowHeight = rowHeight;
            }

            public IReadOnlyList<LibraryMediaCardSource> Cards { get; }

            public double RowHeight
            {
                get => _rowHeight;
                set
                {
                    // Differences under 0.1 are ignored, so going from 120.0 to 120.05 keeps the
                    // old value and raises no PropertyChanged.
                    if (Math.Abs(_rowHeight - value) < 0.1)
                        return;

                    _rowHeight = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RowHeight)));
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
        }

        private sealed class ResettableObservableCollection<T> : ObservableCollection<T>
        {
            public void ReplaceAll(IEnumerable<T> values)
            {
                // Throws if a CollectionChanged handler tries to modify the collection while a
                // notification is in progress.
                CheckReentrancy();

                // Editing the inner Items list skips per-item notifications, so replacing 500
                // items raises one Reset instead of a Clear plus 500 Add events.
                Items.Clear();
                foreach (T value in values)
                    Items.Add(value);

                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
                // "Item[]" is the indexer name that WPF bindings watch for indexed value changes.
                OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

        /// <summary>
        /// FileMatchRank is optional and stays null unless a caller supplies it.
        /// </summary>
        private sealed record GlobalLibrarySearchResult(
            MediaLibraryData Library,
            string Path,
            TmdbMediaMetadata Metadata,
            string Title,
            string Subtitle,
            int? FileMatchRank = null);
    }
}
