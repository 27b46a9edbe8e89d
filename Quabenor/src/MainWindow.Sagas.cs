/*
 * Holds the state of one saga recovery run: the window, its cancellation source, the library, the
 * movie ids and their persisted observations.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    private sealed class MovieSagaRecoveryScope
    {
        public MainWindow owner;
        public CancellationTokenSource cancellation;
        public MediaLibraryData library;
        public int[] ids;
        public Dictionary<int, (DateTime ObservedUtc, int? CollectionId)> persisted;

        /// <summary>
        /// Reads stored facts in id order and skips ids with nothing stored. It checks ct before
        /// each read, so a cancellation throws OperationCanceledException between reads.
        /// </summary>
        internal List<MovieSagaFacts> ReadStoredFacts(CancellationToken ct)
        {
            List<MovieSagaFacts> recovered = new List<MovieSagaFacts>();
            foreach (int id in ids)
            {
                ct.ThrowIfCancellationRequested();
                if (MovieSagaFactsStore.Read(id) is { } value)
                    recovered.Add(value);
            }
            return recovered;
        }

        internal bool IsMetadataServiceConfigured()
        {
            return owner._tmdbMetadataService.IsConfigured;
        }
    }
}
