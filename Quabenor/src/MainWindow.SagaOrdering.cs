/*
 * Applies saga facts recovered in the background to the window's cache, and re-renders the library
 * when they change anything shown in saga order. IsStillCurrent drops results from a recovery that
 * was superseded or cancelled, or whose library or sort has changed.
 */
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using FusePlayer.Models;
using FusePlayer.Services;
using Button = System.Windows.Controls.Button;

namespace FusePlayer;

public partial class MainWindow
{
    private sealed class MovieSagaRecoveryPass
    {
        public CancellationToken token;
        public MovieSagaRecoveryScope recovery;

        internal bool IsStillCurrent()
        {
            // The reference checks tie this pass to the recovery run and library that started it,
            // and the sort must still be the saga-order key.
            return !recovery.owner._isClosing
                && !token.IsCancellationRequested
                && ReferenceEquals(recovery.owner._movieSagaRecovery, recovery.cancellation)
                && ReferenceEquals(recovery.owner._selectedMediaLibrary, recovery.library)
                && recovery.owner.CurrentLibrarySortKey() == "Ordre de saga";
        }

        internal void ApplyRecoveredFacts(IEnumerable<MovieSagaFacts> facts)
        {
            bool sagaOrMetadataChanged = false;
            foreach (var movie in facts)
            {
                var previous = recovery.owner._movieSagaFacts.GetValueOrDefault(movie.MovieId);
                // An older observation never replaces a newer cached one.
                if (previous is null || previous.ObservedUtc <= movie.ObservedUtc)
                {
                    // persisted has to hold every recovered movie id, or the indexer throws.
                    var persisted = recovery.persisted[movie.MovieId];
                    var collection = previous is null ? persisted.CollectionId : previous.CollectionId;
                    // A fact counts as a change only if it is at least as new as the persisted
                    // observation and a positive collection id is involved before or after. For
                    // example, a film leaving collection 5 still counts because the old id was
                    // positive.
                    sagaOrMetadataChanged |=
                        movie.ObservedUtc >= persisted.ObservedUtc
                        && (collection is > 0 || movie.CollectionId is > 0)
                        && (previous?.CollectionId != movie.CollectionId
                            || previous?.ReleaseDate != movie.ReleaseDate
                            || previous?.CollectionName != movie.CollectionName
                            || previous?.OriginalTitle != movie.OriginalTitle);
                    recovery.owner._movieSagaFacts[movie.MovieId] = movie;
                }
            }
            if (!sagaOrMetadataChanged)
                return;

            // The cached snapshot is dropped even when no re-render follows, so later views
            // rebuild from the new facts.
            recovery.owner._libraryRenderedSnapshots.Remove(recovery.library);
            if (!IsStillCurrent()
                || !recovery.owner._isLibraryHomeVisible
                || recovery.owner.HasActiveVideoPlayback
                || recovery.owner.LibraryMediaDetailsPanel is { Visibility: Visibility.Visible })
                return;
            recovery.owner.RenderFilteredLibraryItems(null, true);
        }
    }
}
