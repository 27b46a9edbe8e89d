/*
 * Converts the raw text that a background task reports into display text. This covers its name,
 * stage, error, state, progress, duration and technical values. Known fixed prefixes, suffixes and
 * regex shapes are recognised, and their variable parts are passed to LocalizationService format
 * keys. Name and Stage branch first on the task Kind and then on the exact shape of the text.
 * Unmatched text goes to LocalizationService.Get whole, or for names is returned unchanged. The
 * static tables at the end hold no mutable state, so the public methods can be called in any
 * order.
 */
using System.Text.RegularExpressions;

namespace FusePlayer;

internal static class BackgroundTaskDisplay
{
    /// <summary>
    /// Joins a fixed label to its variable part, e.g. "Renommage — Films" splits into the label and
    /// "Films". Matching is Ordinal, so a plain hyphen or different spacing will not match.
    /// </summary>
    private const string Separator = " — ";
    /// <summary>
    /// Error tests for this prefix and translates the text after it as a separate string.
    /// </summary>
    private const string PauseErrorPrefix = "La pause n’a pas pu être enregistrée : ";

    /// <summary>
    /// Rules are checked in a fixed order and the first match returns, so specific Kind tests must
    /// stay above the generic checks near the end. Some Kind branches fall through when their text
    /// shape does not match.
    /// </summary>
    public static string Name(FusePlayer.Services.BackgroundTaskView view)
    {
        // Three-level detail rows carry their own complete identity.
        if (view.ParentTaskId is not null && view.InternalName == view.Name
            && view.Id == $"{view.ParentTaskId}:{view.Name}")
            return Stage(view, view.Name);

        // The scan kinds use fixed keys and ignore the reported Name entirely.
        if (view.Kind is "health.scan.quick" or "health.scan.deep")
            return FusePlayer.Services.LocalizationService.GetKey(view.Kind == "health.scan.quick"
                ? "Settings.Tasks.Health.QuickScan"
                : "Settings.Tasks.Health.DeepScan");
        if (view.Kind is "tmdb.synchronization" or "tmdb.library-synchronization")
        {
            // The all-libraries row is recognised only when both the Id and the exact Name match.
            // Otherwise the prefix test below is tried.
            if (view.Id == "tmdb-sync:all"
                && view.Name == "Synchronisation — toutes les médiathèques")
                return FusePlayer.Services.LocalizationService.GetKey("Settings.Tasks.SyncAllLibraries");
            // e.g. "Synchronisation — Séries" passes "Séries" to SyncTarget. If neither test
            // matches, evaluation continues and may reach the generic check at the end.
            if (view.Name.StartsWith($"Synchronisation{Separator}", StringComparison.Ordinal))
                return FusePlayer.Services.LocalizationService.FormatKey(
                    "Settings.Tasks.SyncTarget",
                    view.Name[$"Synchronisation{Separator}".Length..]);
        }
        // HealthSyncName returns the name unchanged when nothing matches, so this Kind never
        // reaches the later rules.
        if (view.Kind == "health.bulk-sync")
            return HealthSyncName(view.Name);
        if (view.Kind == "health.sync-batch")
        {
            // e.g. "Lot 3 — fiches 201 à 300" gives batch "3", first "201" and last "300". A name
            // that does not match falls through to the later checks.
            var batch = HealthBatchName.Match(view.Name);
            if (batch.Success)
                return FusePlayer.Services.LocalizationService.FormatKey(
                    "Settings.Tasks.SyncBatch",
                    batch.Groups["batch"].Value,
                    batch.Groups["first"].Value,
                    batch.Groups["last"].Value);
        }
        if (view.Kind == "rename.batch" && view.Name.StartsWith($"Renommage{Separator}", StringComparison.Ordinal))
            return FusePlayer.Services.LocalizationService.FormatKey(
                "Settings.Tasks.RenameTarget", view.Name[$"Renommage{Separator}".Length..]);
        // FormatPrefix falls back to Get on the whole name, so this Kind returns here whether or
        // not the prefix is present.
        if (view.Kind == "health.files.reconciliation")
            return FormatPrefix(view.Name, $"Réconciliation des fichiers{Separator}", "Settings.Tasks.RelinkTarget");
        // The text after the prefix is first passed through BackupDisplayCopy.Reason and then
        // inserted into the key.
        if (view.Kind == "backup.pre-operation"
            && view.Name.StartsWith($"Sauvegarde de sécurité{Separator}", StringComparison.Ordinal))
            return FusePlayer.Services.LocalizationService.FormatKey(
                "Settings.Tasks.SafetyBackup",
                BackupDisplayCopy.Reason(view.Name[$"Sauvegarde de sécurité{Separator}".Length..]));
        // translateSuffix makes the part after the prefix go through Get before formatting.
        if (view.Kind == "backup.restore")
            return FormatPrefix(view.Name, $"Restauration{Separator}", "Settings.Tasks.Restore",
                translateSuffix: true);
        // For these kinds the whole name is treated as one translatable string.
        if (view.Kind is "backup.manual"
            or "local-availability.scan"
            or "local-data.reconciliation"
            or "storage.thumbnail-rebuild"
            or "cache.profile-preparation"
            or "storage.cache-move"
            or "storage.cache-move-recovery"
            or "storage.root-migration")
            return FusePlayer.Services.LocalizationService.Get(view.Name);
        if (view.Kind == "local-data.completion")
        {
            // Entries are tried in array order and the first matching prefix wins. Its remainder
            // is inserted into that entry's key.
            foreach (var (english, key) in CompletionNames)
            {
                if (!view.Name.StartsWith($"{english}{Separator}", StringComparison.Ordinal))
                    continue;
                return FusePlayer.Services.LocalizationService.FormatKey(
                    key, view.Name[$"{english}{Separator}".Length..]);
            }
            // Child rows without a known prefix are read as a completion stage. Top-level rows
            // fall through instead.
            if (view.ParentTaskId is not null)
                return CompletionStage(view.Name);
        }
        // Matches the grouped local-availability row, or a name equal to the scheduler's
        // FriendlyName for this Kind.
        if (view.Id == "local-availability:group"
            || view.Name == FusePlayer.Services.BackgroundTaskScheduler.FriendlyName(view.Kind))
            // Internal identifier becomes a stable translation key.
            return FusePlayer.Services.LocalizationService.Get(view.Name);
        return view.Name;
    }

    /// <summary>
    /// Tries the two per-record prefixes, then the count patterns. A count that does not parse lets
    /// the next pattern try, and the raw name is the last resort.
    /// </summary>
    private static string HealthSyncName(string name)
    {
        if (name.StartsWith($"Synchronisation fiche acteur{Separator}", StringComparison.Ordinal))
            return FusePlayer.Services.LocalizationService.FormatKey(
                "Settings.Tasks.SyncActor",
                name[$"Synchronisation fiche acteur{Separator}".Length..]);
        if (name.StartsWith($"Synchronisation fiche média{Separator}", StringComparison.Ordinal))
            return FusePlayer.Services.LocalizationService.FormatKey(
                "Settings.Tasks.SyncMedia",
                name[$"Synchronisation fiche média{Separator}".Length..]);
        // The number must sit exactly between the prefix and suffix. e.g. "Synchronisation Centre
        // de santé — 42 éléments" yields 42.
        if (TryGetCount(name, "Synchronisation Centre de santé — ", " éléments", out var elements))
            return FusePlayer.Services.LocalizationService.FormatKey("Settings.Tasks.HealthSyncCount", elements);
        if (TryGetCount(name, "Synchronisation de ", " fiches acteurs", out var people))
            return FusePlayer.Services.LocalizationService.FormatKey("Settings.Tasks.ActorSyncCount", people);
        if (TryGetCount(name, "Synchronisation de ", " fiches médias", out var media))
            return FusePlayer.Services.LocalizationService.FormatKey("Settings.Tasks.MediaSyncCount", media);
        if (TryGetCount(name, "Synchronisation de ", " fiches", out var records))
            return FusePlayer.Services.LocalizationService.FormatKey("Settings.Tasks.SyncCount", records);
        return name;
    }

    /// <summary>
    /// Reads the integer between a fixed prefix and suffix. The parse is tried with the current
    /// culture, then French, then the invariant culture, stopping at the first success.
    /// </summary>
    private static bool TryGetCount(string text, string prefix, string suffix, out int count)
    {
        // The out parameter must be set before the early return.
        count = 0;
        // The length test keeps prefix and suffix from overlapping. For "Synchronisation de
        // fiches", prefix "Synchronisation de " and suffix " fiches" share a space, so the slice
        // length below would be negative.
        if (!text.StartsWith(prefix, StringComparison.Ordinal) || !text.EndsWith(suffix, StringComparison.Ordinal)
            || text.Length <= prefix.Length + suffix.Length)
            return false;
        var number = text.AsSpan(prefix.Length, text.Length - prefix.Length - suffix.Length);
        // NumberStyles.AllowThousands alone rejects signs, decimals and surrounding whitespace.
        // Each failed TryParse leaves count at zero, so only a successful attempt produces a
        // value.
        return int.TryParse(number, System.Globalization.NumberStyles.AllowThousands,
                System.Globalization.CultureInfo.CurrentCulture, out count)
               || int.TryParse(number, System.Globalization.NumberStyles.AllowThousands,
                   System.Globalization.CultureInfo.GetCultureInfo("fr"), out count)
               || int.TryParse(number, System.Globalization.NumberStyles.AllowThousands,
                   System.Globalization.CultureInfo.InvariantCulture, out count);
    }

    /// <summary>
    /// Shows the view's Stage. The private overload also lets Name pass the name itself for
    /// three-level detail rows.
    /// </summary>
    public static string Stage(FusePlayer.Services.BackgroundTaskView view) => Stage(view, view.Stage);

    private static string Stage(FusePlayer.Services.BackgroundTaskView view, string stage)
    {
        if (view.Kind is "health.scan.quick" or "health.scan.deep")
            return HealthScanStage(stage);
        // The pattern "or" binds inside the "is" test, so either sync kind qualifies but both need
        // the library prefix.
        if (view.Kind is "tmdb.synchronization"
            or "tmdb.library-synchronization"
            && stage.StartsWith($"Médiathèque{Separator}", StringComparison.Ordinal))
            return FusePlayer.Services.LocalizationService.FormatKey(
                "Settings.Tasks.Stage.LibraryTarget",
                stage[$"Médiathèque{Separator}".Length..]);
        if (view.Kind == "health.bulk-sync")
        {
            // Generated copy is tried first. A null result means it has no text for this stage.
            var generated = BackgroundTaskGeneratedCopy.TryStage(stage);
            if (generated is not null) return generated;
            if (stage.StartsWith($"Synchronisation{Separator}", StringComparison.Ordinal))
                return FusePlayer.Services.LocalizationService.FormatKey(
                    "Settings.Tasks.SyncTarget",
                    stage[$"Synchronisation{Separator}".Length..]);
            // A bare "Synchronisation" with no target gets the plain syncing text.
            if (stage == "Synchronisation")
                return FusePlayer.Services.LocalizationService.GetKey("Settings.Tasks.Stage.Syncing");
        }
        // Each table entry is checked as an exact stage and then as a "target — step" suffix. e.g.
        // "Film X — Fiche synchronisée" becomes TargetStep("Film X", the localized RecordSynced
        // text). Without a match, the later checks are tried.
        if (view.Kind == "health.sync-batch")
            foreach (var (english, localize) in HealthStages)
            {
                if (stage == english) return localize();
                // The slice drops the separator and the step text, leaving only the target.
                if (stage.EndsWith($"{Separator}{english}", StringComparison.Ordinal))
                    return FusePlayer.Services.LocalizationService.FormatKey(
                        "Settings.Tasks.Stage.TargetStep",
                        stage[..^(Separator.Length + english.Length)], localize());
            }
        // Completion stages return here whether or not CompletionStage recognises the text.
        if (view.Kind == "local-data.completion")
            return CompletionStage(stage);
        if (view.Kind == "health.files.reconciliation"
            && stage.StartsWith($"Mémorisation des empreintes locales{Separator}", StringComparison.Ordinal))
            return FormatPrefix(stage, $"Mémorisation des empreintes locales{Separator}",
                "Settings.Tasks.Stage.FileFingerprints");
        // The final fallback for every other stage: generated copy when it has text, otherwise Get
        // on the whole stage.
        return BackgroundTaskGeneratedCopy.TryStage(stage) ?? FusePlayer.Services.LocalizationService.Get(stage);
    }

    private static string HealthScanStage(string stage)
    {
        // Only "Reprise — " stages are split. The remainder is translated on its own and wrapped
        // in the Resuming key.
        if (!stage.StartsWith("Reprise — ", StringComparison.Ordinal))
            return FusePlayer.Services.LocalizationService.Get(stage);
        return FusePlayer.Services.LocalizationService.FormatKey(
            "Settings.Tasks.Health.Resuming",
            FusePlayer.Services.LocalizationService.Get(stage["Reprise — ".Length..]));
    }

    /// <summary>
    /// If the prefix is present, the text after it is inserted into key, translated first when
    /// translateSuffix is set. Otherwise the whole text goes through Get. e.g. "processus 42" with
    /// prefix "processus " gives WorkerProcess with "42".
    /// </summary>
    private static string FormatPrefix(
        string text, string prefix, string key, bool translateSuffix = false)
        => text.StartsWith(prefix, StringComparison.Ordinal)
            ? FusePlayer.Services.LocalizationService.FormatKey(
                key,
                translateSuffix
                    ? FusePlayer.Services.LocalizationService.Get(text[prefix.Length..])
                    : text[prefix.Length..])
            : FusePlayer.Services.LocalizationService.Get(text);

    /// <summary>
    /// Final-validation stages keep their details verbatim. Other stages are split at the last
    /// separator into a source and a field identifier.
    /// </summary>
    private static string CompletionStage(string stage)
    {
        if (stage.StartsWith("Validation finale — ", StringComparison.Ordinal))
            return FusePlayer.Services.LocalizationService.FormatKey(
                "Settings.Tasks.Stage.FinalWithDetails", stage["Validation finale — ".Length..]);
        var separator = stage.LastIndexOf(Separator, StringComparison.Ordinal);
        // A result above zero requires a non-empty source, so a stage that starts with the
        // separator is not split.
        if (separator > 0)
        {
            var source = stage[..separator];
            // LastIndexOf lets a source that contains the separator keep its own dashes. e.g. "A —
            // B — Poster" gives source "A — B" and field "Poster".
            var field = CompletionField(stage[(separator + Separator.Length)..]);
            // An unknown field identifier yields null, and the stage then goes to Get as a whole.
            if (field is not null)
                return FusePlayer.Services.LocalizationService.FormatKey(
                    "Settings.Tasks.Stage.TargetStep",
                    FusePlayer.Services.LocalDataCompletionService.DisplayOutcome(source), field);
        }
        return FusePlayer.Services.LocalizationService.Get(stage);
    }

    /// <summary>
    /// Maps a field identifier to a label and passes that label through LocalAvailabilityCopy.Name.
    /// Several identifiers share a label, e.g. SeasonPoster and SeasonPosterOriginal. Unlisted
    /// identifiers return null.
    /// </summary>
    private static string? CompletionField(string field) =>
        field switch
        {
            "Metadata" => "Métadonnées",
            "Profile" => "Fiche",
            "Title" => "Titre",
            "Synopsis" => "Synopsis",
            "Poster" => "Affiche",
            "PosterOriginal" => "Affiche haute résolution",
            "PosterThumbnails" => "Miniatures d’affiche",
            "Backdrop" => "Fond",
            "BackdropOriginal" => "Fond haute résolution",
            "BackdropThumbnails" => "Miniatures de fond",
            "Cast" => "Distribution",
            "Biography" => "Biographie",
            "Filmography" => "Filmographie",
            "Portrait" => "Portrait",
            "PortraitOriginal" => "Portrait haute résolution",
            "PortraitReference" => "Référence locale du portrait",
            "PortraitThumbnails" => "Miniatures du portrait",
            "SeasonPoster" or "SeasonPosterOriginal" => "Images des saisons",
            "SeasonThumbnails" => "Miniatures",
            "EpisodeTitle" => "Titres d’épisodes",
            "EpisodeStill" or "EpisodeStillOriginal" => "Images d’épisodes",
            "EpisodeThumbnails" => "Miniatures",
            _ => null
        } is { } english
            ? FusePlayer.Services.LocalAvailabilityCopy.Name(english)
            : null;

    /// <summary>
    /// The pause and checkpoint prefixes are tested for every Kind. Count errors are recognised
    /// only for completion tasks, and everything else goes to BackgroundTaskGeneratedCopy.Error.
    /// </summary>
    public static string Error(FusePlayer.Services.BackgroundTaskView view)
    {
        var error = view.Error;
        if (error.StartsWith(PauseErrorPrefix, StringComparison.Ordinal))
            return FusePlayer.Services.LocalizationService.FormatKey(
                "Settings.Tasks.PauseFailed",
                FusePlayer.Services.LocalizationService.Get(error[PauseErrorPrefix.Length..]));
        // The StartsWith test has already passed, so FormatPrefix always takes its formatting
        // branch here.
        if (error.StartsWith("L’annulation n’a pas pu retirer le checkpoint : ", StringComparison.Ordinal))
            return FormatPrefix(error,
                "L’annulation n’a pas pu retirer le checkpoint : ",
                "Settings.Tasks.CancelCheckpointFailed",
                translateSuffix: true);
        if (view.Kind == "local-data.completion")
        {
            var match = CompletionCountError.Match(error);
            // Only ASCII digits are kept from the count, so "1 234" becomes "1234" and parses to
            // 1234. A count larger than int.MaxValue fails the parse and drops to the generic
            // error text.
            if (match.Success
                && int.TryParse(new string(match.Groups["count"].Value.Where(char.IsAsciiDigit).ToArray()),
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var count))
            {
                // A detail that begins with " champ" is the failed-fields message. The regex's
                // only other alternative is the incomplete-media message.
                return match.Groups["detail"].Value.StartsWith(" champ", StringComparison.Ordinal)
                    ? FusePlayer.Services.LocalizationService.FormatKey(
                        "Library.Completion.FieldsFailed", count)
                    : FusePlayer.Services.LocalizationService.FormatKey(
                        "Library.Completion.MediaIncomplete", count);
            }
        }
        return BackgroundTaskGeneratedCopy.Error(error);
    }

    /// <summary>
    /// Most ids translate or reformat the given value. The three time ids ignore it and read the
    /// view's own timestamps. task.current_item uses the element only when one is present;
    /// otherwise the raw value is returned through the default arm.
    /// </summary>
    public static string TechnicalValue(
        FusePlayer.Services.BackgroundTaskView view, string id, string value)
        => id switch
        {
            "task.critical" or "task.force_requested" or "task.wait_reason" =>
                FusePlayer.Services.LocalizationService.Get(value),
            "task.worker" =>
                FormatPrefix(value, "processus ", "Settings.Tasks.WorkerProcess"),
            "task.current_item" when view.Element is { } element =>
                ElementLabel(element),
            "task.error" => Error(view),
            "task.last_activity" => LocalTime(view.LastActivityUtc),
            "task.last_progress" => LocalTime(view.LastProgressUtc),
            "task.next_attempt" => LocalTime(view.NextAttemptUtc),
            _ => value
        };

    /// <summary>
    /// A null time gives an empty string. A time of Unspecified kind is treated as UTC by
    /// ToLocalTime before the "G" culture format is applied.
    /// </summary>
    private static string LocalTime(DateTime? value)
        => value?.ToLocalTime().ToString("G", FusePlayer.Services.LocalizationService.CurrentCulture) ?? "";

    private static string ElementLabel(FusePlayer.Services.BackgroundTaskElement element)
    {
        // Only system and libraries labels are translation keys. Other labels are shown as given.
        var label = element.Type is "system" or "libraries"
            ? FusePlayer.Services.LocalizationService.Get(element.Label)
            : element.Label;
        // The detail is appended unless the label already ends with it. e.g. label "Films —
        // Affiche" with detail "Affiche" is shown alone rather than doubled.
        return !string.IsNullOrEmpty(element.Detail)
               && !label.EndsWith($"{Separator}{FusePlayer.Services.LocalizationService.Get(element.Detail)}",
                   StringComparison.Ordinal)
            ? FusePlayer.Services.LocalizationService.FormatKey(
                "Settings.Tasks.Stage.TargetStep", label,
                FusePlayer.Services.LocalizationService.Get(element.Detail))
            : label;
    }

    /// <summary>
    /// Measures from StartedUtc, or QueuedUtc if the task never started, to FinishedUtc, or now if
    /// it is unfinished.
    /// </summary>
    public static string Duration(FusePlayer.Services.BackgroundTaskView view)
    {
        var elapsed = (view.FinishedUtc ?? DateTime.UtcNow)
            - (view.StartedUtc ?? view.QueuedUtc);
        // e.g. 125 s gives DurationMinutes(2, 5). Under a minute, fractional seconds are shown,
        // with negative spans clamped to zero.
        return elapsed.TotalMinutes >= 1
            ? FusePlayer.Services.LocalizationService.FormatKey(
                "Settings.Tasks.DurationMinutes", (int)elapsed.TotalMinutes, elapsed.Seconds)
            : FusePlayer.Services.LocalizationService.FormatKey(
                "Settings.Tasks.DurationSeconds", Math.Max(0d, elapsed.TotalSeconds));
    }

    /// <summary>
    /// Switch arms are tested in order, so a forced start takes precedence over a plain pending
    /// wait. Any unmatched state shows the translated StateLabel.
    /// </summary>
    public static string State(FusePlayer.Services.BackgroundTaskView view)
    {
        // A null WaitReason is passed to Get as an empty string. The wait.Length tests below check
        // Get's result, not the raw reason.
        var wait = FusePlayer.Services.LocalizationService.Get(view.WaitReason ?? "");
        // The stalled arm counts whole minutes since the last progress, falling back to start and
        // then queue time, with a minimum of 1. The warnings arm also shows at least 1.
        var localized = view.State switch
        {
            "Pending" when view.ForceStartRequested =>
                FusePlayer.Services.LocalizationService.Format(
                    "Démarrage forcé demandé — {0}",
                    string.IsNullOrEmpty(wait)
                        ? FusePlayer.Services.LocalizationService.Get("attente d’une ressource disponible")
                        : wait),
            "Pending" when wait.Length > 0 =>
                FusePlayer.Services.LocalizationService.Format("En attente — {0}", wait),
            "Running" when view.IsStalled =>
                FusePlayer.Services.LocalizationService.Format(
                    "Semble bloquée — aucune progression depuis {0} min",
                    Math.Max(1, (int)(DateTime.UtcNow
                        - (view.LastProgressUtc ?? view.StartedUtc ?? view.QueuedUtc)).TotalMinutes)),
            "Running" when wait.Length > 0 =>
                FusePlayer.Services.LocalizationService.Format("En cours — {0}", wait),
            "CompletedWithWarnings" =>
                FusePlayer.Services.LocalizationService.Format(
                    "Terminée avec {0} avertissement(s)", Math.Max(1, view.WarningCount)),
            _ => null
        };
        return localized ?? FusePlayer.Services.LocalizationService.Get(view.StateLabel);
    }

    /// <summary>
    /// With a non-negative Total, e.g. Completed 40 of 100, it shows 60 remaining. Remaining is
    /// clamped at zero when Completed exceeds Total, and a missing Completed counts as zero.
    /// Without a usable Total it shows the translated ProgressText.
    /// </summary>
    public static string Progress(FusePlayer.Services.BackgroundTaskView view)
        => view.Total is { } total && total >= 0
           ? FusePlayer.Services.LocalizationService.Format(
               "{0:N0} / {1:N0} {2} — {3:N0} restants",
               view.Completed ?? 0, total, FusePlayer.Services.LocalizationService.Get(view.Unit),
               Math.Max(0, total - (view.Completed ?? 0)))
           : FusePlayer.Services.LocalizationService.Get(view.ProgressText);

    /// <summary>
    /// Any state other than Started, AlreadyRunning or Queued is reported as blocked, with its
    /// reason translated.
    /// </summary>
    public static string ForceStartMessage(FusePlayer.Services.BackgroundForceStartResult result) =>
        result.State switch
        {
            "Started" =>
                FusePlayer.Services.LocalizationService.GetKey("Settings.Tasks.ForceStart.Started"),
            "AlreadyRunning" =>
                FusePlayer.Services.LocalizationService.GetKey("Settings.Tasks.ForceStart.AlreadyRunning"),
            "Queued" when result.Reason.Length == 0 =>
                FusePlayer.Services.LocalizationService.GetKey("Settings.Tasks.ForceStart.Queued"),
            "Queued" =>
                FusePlayer.Services.LocalizationService.FormatKey(
                    "Settings.Tasks.ForceStart.QueuedReason",
                    FusePlayer.Services.LocalizationService.Get(result.Reason)),
            _ => FusePlayer.Services.LocalizationService.FormatKey(
                "Settings.Tasks.ForceStart.Blocked",
                FusePlayer.Services.LocalizationService.Get(result.Reason))
        };

    /// <summary>
    /// Name prefixes for completion tasks, tried in order. Each is paired with the key that
    /// receives the rest of the name.
    /// </summary>
    private static readonly (string English, string Key)[] CompletionNames =
    [
        ("Vérification et réparation des données locales", "Settings.Tasks.Completion.Verify"),
        ("Synchronisation des données manquantes", "Settings.Tasks.Completion.Sync"),
        ("Données locales après association", "Settings.Tasks.Completion.AfterMatch")
    ];

    /// <summary>
    /// Anchored at both ends. The count accepts digits mixed with commas, dots, spaces and no-break
    /// spaces, and the detail must be exactly one of the two fixed texts.
    /// </summary>
    private static readonly Regex CompletionCountError = new(
        @"^(?<count>[\d,\. \u00a0\u202f]+)(?<detail> champ\(s\) n’ont pas pu être réparés\.| média\(s\) restent incomplets; consulter Disponibilité locale\.)$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Anchored at both ends and accepts ASCII digits only, so a batch name with grouped numbers
    /// does not match and falls through.
    /// </summary>
    private static readonly Regex HealthBatchName = new(
        @"^Lot (?<batch>[0-9]+) — fiches (?<first>[0-9]+) à (?<last>[0-9]+)$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Step texts for sync-batch stages, checked in this order. Each key sits behind a lambda, so
    /// it is looked up in the current language when the stage is shown.
    /// </summary>
    private static readonly (string English, Func<string> Key)[] HealthStages =
    [
        ("Vérification des données locales",
            static () => FusePlayer.Services.LocalizationService.GetKey("Settings.Tasks.Stage.CheckLocal")),
        ("Données déjà prêtes ou non disponibles à la source",
            static () => FusePlayer.Services.LocalizationService.GetKey("Settings.Tasks.Stage.AlreadyReady")),
        ("Récupération et enregistrement des données disponibles",
            static () => FusePlayer.Services.LocalizationService.GetKey("Settings.Tasks.Stage.FetchAndSave")),
        ("Vérification du résultat et actualisation du diagnostic",
            static () => FusePlayer.Services.LocalizationService.GetKey("Settings.Tasks.Stage.VerifyResult")),
        ("Échec de cette fiche — poursuite du lot",
            static () => FusePlayer.Services.LocalizationService.GetKey("Settings.Tasks.Stage.RecordFailed")),
        ("Fiche prête — certaines données ne sont pas fournies par TMDB",
            static () => FusePlayer.Services.LocalizationService.GetKey("Settings.Tasks.Stage.RecordUnavailable")),
        ("Fiche synchronisée",
            static () => FusePlayer.Services.LocalizationService.GetKey("Settings.Tasks.Stage.RecordSynced"))
    ];
}
