/*
 * Decides which movie ids need their saga facts fetched again, and whether a persisted observation
 * is 14 days old or older.
 */
using System;
using System.Collections.Generic;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    private sealed class MovieSagaStalenessScope
    {
        public Dictionary<int, MovieSagaFacts> available;
        public DateTime now;
        public MovieSagaRecoveryPass pass;

        internal bool NeedsRecovery(int id)
        {
            return !available.TryGetValue(id, out var value) || !value.IsFresh(now);
        }

        internal bool IsPersistedObservationExpired(int id)
        {
            // An observation from exactly 14 days before now already counts as expired.
            return pass.recovery.persisted[id].ObservedUtc <= now.AddDays(-14d);
        }
    }
}
