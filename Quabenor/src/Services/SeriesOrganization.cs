/*
 * Plans the season and episode numbers under which a series' local files are shown. Build groups
 * files by directory, gives each folder a season from its name or a stored rule, numbers episodes
 * from file names or position, and gathers warnings or one blocking error. When a verified TMDB
 * reference is present, Build hands off to BuildAgainstReference, which first builds that plain
 * plan and then pins regular files to official episodes by episode id, tracked members, broadcast
 * blocks or position. BuildAutomatic chains the two passes, and IsAlreadyOrganized compares a
 * finished plan with what each source currently shows.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace FusePlayer.Services;

internal static class SeriesOrganization
{
    /// <summary>
    /// True only when a reference-based plan with no error, no warnings and one entry per source
    /// already gives every source the season and episode it currently shows; paths match
    /// case-insensitively.
    /// </summary>
    internal static bool IsAlreadyOrganized(IReadOnlyList<SeriesOrganizationSource> sources, SeriesOrganizationPlan plan)
    {
        if (sources.Count == 0 || plan.Error != null || plan.Warnings.Length != 0 || sources.Count != plan.Entries.Length) return false;
        var assigned = plan.Entries.ToDictionary(item => item.Path, StringComparer.OrdinalIgnoreCase);
        return plan.Options.Reference != null && sources.All(source =>
            assigned.TryGetValue(source.Path, out var entry) && entry.Season == source.ViewSeason && entry.Episode == source.ViewEpisode);
    }

    internal static SeriesOrganizationPlan BuildAutomatic(
        SeriesOrganizationSource[] sources,
        SeriesCollectionFacts facts)
    {
        // The plain plan is built first so that its folder rules can seed the reference pass and
        // it can be returned when no reference is usable.
        var stored = Build(sources, null);
        // Every source must carry the same positive TMDB series id; mixing ids, or mixing a set id
        // with a missing one, yields two or more distinct values and stops here.
        int?[] series = sources.Select(item => item.TmdbSeries).Distinct().ToArray();
        if (series.Length != 1 || series[0] is not > 0 || VerifiedReference(facts, series[0].Value) is not { } reference)
            return stored with
            {
                Error = "La structure TMDB complète de cette série est indisponible. Synchronisez sa fiche avant de relancer l’adaptation."
            };

        // Since this plan's tracking is null, BuildAgainstReference keeps these folder rules for
        // its baseline.
        return Build(sources, stored.Options with { Reference = reference });
    }

    /// <summary>
    /// Returns null unless the facts belong to this id, come complete from a TMDB series-detail
    /// source, pass the official count check and hold a detailed response for every season
    /// definition.
    /// </summary>
    internal static SeriesOrganizationReference VerifiedReference(SeriesCollectionFacts facts, int id)
    {
        if (facts == null || facts.SeriesId != id || !facts.DefinitionsComplete || facts.DefinitionSource != "TMDBSeriesDetail" ||
            SeriesOfficialCounts.Calculate(facts, id).NeedsValidation ||
            facts.Definitions.Any(item => !SeriesOfficialCounts.HasDetailedResponse(facts, item.Number))) return null;
        // Flattens the canonical seasons into one ordered list of (episode, air date) rows; the
        // episodes alone become the reference's list.
        var flat = SeriesOfficialCounts.CanonicalDefinitions(facts)
            .SelectMany(season => SeriesOfficialCounts.UniqueEpisodes(facts.Seasons[season.Number])
                .Select(episode => (new RegularEpisode(season.Number, episode.Number, episode.TmdbId), episode.AirDate)))
            .ToArray();
        var episodes = flat.Select(row => row.Item1).ToArray();
        // Every episode needs a positive TMDB id and no id may repeat, because later matching
        // looks episodes up by this id.
        if (episodes.Length == 0 || episodes.Any(item => item.TmdbId <= 0) ||
            episodes.Select(item => item.TmdbId).Distinct().Count() != episodes.Length) return null;

        // Splits the list into broadcast blocks: runs of episodes from one TMDB season whose
        // consecutive air dates are less than 70 days apart.
        var blocks = new List<SeriesOrganizationBroadcastBlock>();
        int firstInBlock = 0;
        DateOnly? previous = null;
        for (int i = 0; i < flat.Length; i++)
        {
            // An air date that TryAirDate rejects, or one earlier than the previous episode,
            // abandons block detection; the reference is still returned, just built without
            // blocks.
            if (!SeriesCollectionCompleteness.TryAirDate(flat[i].AirDate, out var current) ||
                previous is DateOnly seen && current < seen)
                return new SeriesOrganizationReference(facts.SeriesId, facts.DefinitionObservedUtc, episodes);
            if (i > 0)
            {
                bool sameTmdbSeason = flat[i - 1].Item1.Season == flat[i].Item1.Season;
                // Example: weekly episodes up to day 40, then the next one on day 115, differ by
                // 75 days, so a new block starts at that episode.
                bool longGap = previous is DateOnly before && current.DayNumber - before.DayNumber >= 70;
                if (!sameTmdbSeason || longGap)
                {
                    blocks.Add(new SeriesOrganizationBroadcastBlock(firstInBlock, i - firstInBlock));
                    firstInBlock = i;
                }
            }
            previous = current;
        }
        // The last open block always runs to the end, so the blocks cover the whole list in order
        // without gaps.
        blocks.Add(new SeriesOrganizationBroadcastBlock(firstInBlock, episodes.Length - firstInBlock));
        return new SeriesOrganizationReference(facts.SeriesId, facts.DefinitionObservedUtc, episodes, blocks.ToArray());
    }

    /// <summary>
    /// Returns a plan with no entries and an error when there is no input or a folder rule is
    /// invalid; allowUnpinned matters only on the reference path.
    /// </summary>
    internal static SeriesOrganizationPlan Build(
        IEnumerable<SeriesOrganizationSource> source, SeriesOrganizationOptions? options = null, bool allowUnpinned = false)
    {
        var files = source.GroupBy(item => item.Path, StringComparer.OrdinalIgnoreCase).Select(group => group.First()).ToArray();
        if (options?.Reference != null)
            return BuildAgainstReference(files, options, allowUnpinned);
        if (files.Length == 0)
            return new([], [], options ?? new SeriesOrganizationOptions(true, [], null, null), [], "Aucun épisode local disponible.");

        var warnings = new List<string>();
        var folders = new List<SeriesOrganizationFolder>();
        var rules = new Dictionary<string, SeriesOrganizationRule>(StringComparer.OrdinalIgnoreCase);
        // Seeds the used seasons with every stored rule so automatically numbered folders avoid
        // seasons already pinned elsewhere.
        var used = new HashSet<int>(options?.Folders.Values.Select(rule => rule.Season) ?? []);
        // Folders are handled in natural name order, so automatic numbering follows it:
        // unrecognised folders A, B and C get seasons 1, 2 and 3 when none are taken.
        foreach (var group in files.GroupBy(FolderKey, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, NaturalTextComparer.Instance).ToArray())
        {
            string folder = Path.GetDirectoryName(group.First().Path) ?? string.Empty;
            string folderName = Path.GetFileName(folder.TrimEnd('\\', '/'));
            // Accepts names such as Saison 2, Season_02 or S2; a folder whose items are all
            // specials gets season 0, and one with no usable name gets -1.
            var match = Regex.Match(folderName, @"^(?:saison|season|s)[ ._-]*(\d{1,4})$", RegexOptions.IgnoreCase);
            int season = group.All(item => item.LocalSpecial || item.TmdbSeason == 0)
                ? 0 : match.Success ? int.Parse(match.Groups[1].Value) : -1;
            if (options?.Folders.TryGetValue(group.Key, out var stored) == true)
            {
                season = stored.Season;
                folderName = stored.Name;
            }
            else
            {
                // Unrecognised folders and positive seasons already claimed take the lowest free
                // number from 1; season 0 may be shared by several folders.
                if (season < 0 || (season > 0 && used.Contains(season)))
                {
                    season = 1;
                    while (used.Contains(season)) season++;
                }
                folderName = season == 0
                    ? LocalizationService.Get("Spéciaux")
                    : LocalizationService.Format("Saison {0}", season);
            }
            // Stored rules skip the numbering above, so seasons outside 0 to 9999 and blank or
            // overlong names are rejected here.
            if (season is < 0 or > 9999 || string.IsNullOrWhiteSpace(folderName) || folderName.Length > 120)
                return new([], [], options ?? new SeriesOrganizationOptions(true, [], null, null), [], "Numéro ou nom de saison invalide.");
            used.Add(season);
            rules[group.Key] = new SeriesOrganizationRule(season, folderName.Trim());
            folders.Add(new SeriesOrganizationFolder(group.Key, folder, group.Count(), season, folderName.Trim()));
        }

        var entries = new List<SeriesOrganizationEntry>();
        // Entries are built per assigned season in ascending order, merging every folder that
        // received that season.
        foreach (var group in files.GroupBy(item => rules[FolderKey(item)].Season).OrderBy(group => group.Key))
        {
            bool complete = group.All(item =>
                item.TmdbSeries is > 0 && item.TmdbSeason is >= 0 && item.TmdbEpisode is >= 0);
            bool sameSeries = complete && group.Select(item => item.TmdbSeries).Distinct().Count() == 1;
            var localNumbers = group.Select(item => LocalNumber(item.Path)).ToArray();
            // More than one SxxEyy season number among the file names means the merged folders
            // restart their numbering, so local numbers would collide.
            bool duplicateSourceFolders = group
                .Select(item => FileSeason(item.Path))
                .Where(number => number != null)
                .Distinct()
                .Count() > 1;
            // Local numbers are usable only when every file has one and no two repeat.
            bool preservableLocal = localNumbers.All(number => number != null && number >= 0)
                && localNumbers.Distinct().Count() == localNumbers.Length;
            bool useLocalOrder = preservableLocal && !duplicateSourceFolders;
            // Ordering falls back from local numbers, to TMDB season and episode when all files
            // share one fully matched series, to natural path order.
            var ordered = useLocalOrder
                ? group.OrderBy(item => LocalNumber(item.Path)).ToArray()
                : sameSeries
                    ? group.OrderBy(item => item.TmdbSeason).ThenBy(item => item.TmdbEpisode)
                        .ThenBy(item => item.Path, NaturalTextComparer.Instance).ToArray()
                    : group.OrderBy(item => item.Path, NaturalTextComparer.Instance).ToArray();
            var orderedLocalNumbers = ordered.Select(item => LocalNumber(item.Path)).ToArray();
            bool preserve = (options?.PreserveEpisodeNumbers ?? true) && useLocalOrder;
            // When preservation was requested but is impossible, the warning names the first
            // reason that applies: restarted numbering, missing numbers, then repeats.
            if (!preserve && (options?.PreserveEpisodeNumbers ?? true))
                warnings.Add(LocalizationService.Format("Saison {0} : {1}. Une numérotation d’affichage continue sera utilisée.",
                    group.Key, LocalizationService.Get(duplicateSourceFolders
                        ? "numérotation relancée par saison"
                        : localNumbers.Any(number => number == null) ? "numéros absents" : "numéros répétés")));
            // Folders merged into one season must share a season name, compared case-insensitively
            // in the current culture.
            if (ordered.Select(item => rules[FolderKey(item)].Name).Distinct(StringComparer.CurrentCultureIgnoreCase).Count() > 1)
                return new([], folders.ToArray(), options ?? new SeriesOrganizationOptions(true, rules, null, null), warnings.ToArray(), "Les dossiers regroupés dans une saison doivent utiliser le même nom de saison.");
            // Preserved numbers keep gaps, otherwise numbering is 1-based by position: files E03,
            // E05 and E07 become 3, 5 and 7, or 1, 2 and 3.
            for (int i = 0; i < ordered.Length; i++)
                entries.Add(new(ordered[i].Path, group.Key, preserve ? orderedLocalNumbers[i]!.Value : i + 1,
                    rules[FolderKey(ordered[i])].Name));
        }

        // Files lacking a full TMDB match are only reported, naming at most five followed by an
        // ellipsis.
        var unstructured = files.Where(item => item.TmdbSeries is not > 0 || item.TmdbSeason == null || item.TmdbEpisode == null).ToArray();
        if (unstructured.Length > 0)
            warnings.Add(LocalizationService.Format(
                "{0} épisode(s) sans correspondance TMDB complète : {1}. Les fiches actuelles seront conservées, sans association devinée.",
                unstructured.Length, string.Join(", ", unstructured.Take(5).Select(item => Path.GetFileName(item.Path)))
                + (unstructured.Length > 5 ? "…" : "")));
        var series = files.Select(item => item.TmdbSeries).Where(id => id is > 0).Distinct().Order().ToArray();
        if (series.Length > 1)
            warnings.Add(LocalizationService.Format(
                "Identifiants de séries TMDB enregistrés : {0}. Seule leur organisation locale sera commune ; les fiches ne seront pas fusionnées.",
                string.Join(", ", series)));
        // Counts TMDB (series, season, episode) triples claimed by more than one file, not the
        // files themselves.
        int conflictedTargets = files.Where(item => item.TmdbSeries is > 0 && item.TmdbSeason is >= 0 && item.TmdbEpisode is >= 0)
            .GroupBy(item => new { item.TmdbSeries, item.TmdbSeason, item.TmdbEpisode })
            .Count(group => group.Count() > 1);
        if (conflictedTargets > 0)
            warnings.Add(LocalizationService.Format(
                "{0} correspondance(s) TMDB concernent plusieurs fichiers. Ces fichiers resteront distincts dans Quabenor.", conflictedTargets));
        // FolderKey puts specials under their own key, but a stored rule can still give that key a
        // nonzero season, which is refused here.
        if (files.Any(item => (item.LocalSpecial || item.TmdbSeason == 0) && rules[FolderKey(item)].Season != 0))
            return new([], folders.ToArray(), new SeriesOrganizationOptions(options?.PreserveEpisodeNumbers ?? true, rules, null, null), warnings.ToArray(),
                "Les épisodes spéciaux doivent rester dans la saison 0.");
        // The returned options pin the computed folder rules, carry tracking through and drop any
        // reference; duplicate warnings are removed.
        return new(entries.ToArray(), folders.ToArray(), new SeriesOrganizationOptions(options?.PreserveEpisodeNumbers ?? true, rules, null, options?.Tracking), warnings.Distinct().ToArray(),
            null);
    }

    /// <summary>
    /// Maps regular files to official episodes in stages, each filling only files still unmapped:
    /// exact episode id, tracked members, then broadcast blocks, whole-list position, or per-file
    /// TMDB position.
    /// </summary>
    private static SeriesOrganizationPlan BuildAgainstReference(
        SeriesOrganizationSource[] files, SeriesOrganizationOptions options, bool allowUnpinned)
    {
        // The baseline is a plain plan; with tracking present it ignores the stored folder rules
        // and renumbers folders from their names.
        var baseline = Build(files, options with { Reference = null, Folders = options.Tracking == null ? options.Folders : new(StringComparer.OrdinalIgnoreCase) });
        var reference = options.Reference!;
        // Blocked plans keep the baseline's entries and folders but restore the caller's options,
        // reference included.
        SeriesOrganizationPlan Blocked(string message) => baseline with { Options = options, Error = message };
        if (baseline.Error != null)
            return Blocked(baseline.Error);
        // A file qualifies when it names this series or, only while tracking, when it has no
        // series id at all.
        bool Respects(SeriesOrganizationSource item) =>
            item.TmdbSeries == reference.SeriesId || options.Tracking != null && item.TmdbSeries is not > 0;
        // Specials and season-0 files are never mapped here and keep their baseline entry.
        var regularFiles = files.Where(item => !item.LocalSpecial && item.TmdbSeason != 0).ToArray();
        var official = reference.Episodes.OrderBy(item => item.Season).ThenBy(item => item.Episode).ToArray();
        var byId = official.ToDictionary(item => item.TmdbId);
        var targets = new Dictionary<string, RegularEpisode>(StringComparer.OrdinalIgnoreCase);
        // First pass: a file whose TMDB episode id belongs to the reference is pinned to that
        // exact episode.
        foreach (var item in regularFiles)
            if (Respects(item) && byId.TryGetValue(item.TmdbEpisodeId, out var exact))
                targets[item.Path] = exact;
        var bySource = regularFiles.ToDictionary(item => item.Path, StringComparer.OrdinalIgnoreCase);
        // A tracked member still refers to the same file if its TMDB fields are unchanged, or if
        // both versions lack any series and episode id and agree on being special.
        bool StillSameFile(SeriesOrganizationSource first, SeriesOrganizationSource second) =>
            SameIdentity(first, second) ||
            first.TmdbSeries is not > 0 && second.TmdbSeries is not > 0 &&
            first.TmdbEpisodeId <= 0 && second.TmdbEpisodeId <= 0 && first.LocalSpecial == second.LocalSpecial;
        // Second pass: present tracked members reuse their earlier target episode, never
        // overriding an exact id match.
        foreach (var member in options.Tracking?.Members ?? [])
            if (member.Present && bySource.TryGetValue(member.Source.Path, out var current) &&
                StillSameFile(current, member.Source) && !targets.ContainsKey(current.Path) &&
                byId.TryGetValue(member.TargetEpisodeId, out var target)) targets[current.Path] = target;
        int changed = regularFiles.Length - targets.Count;
        bool broadcastMapped = false;
        if (changed > 0)
        {
            var regularPaths = regularFiles.Select(item => item.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var current = baseline.Entries.Where(item => regularPaths.Contains(item.Path))
                .OrderBy(item => item.Season).ThenBy(item => item.Episode).ThenBy(item => item.Path, NaturalTextComparer.Instance).ToArray();
            // Whole-list position mapping requires as many regular files as official episodes,
            // distinct baseline positions and every already pinned file at its own index in
            // official order; with tracking it also needs allowUnpinned and a local number on each
            // unmapped file.
            bool positionMatches = current.Length == official.Length && (options.Tracking == null || allowUnpinned) &&
                regularFiles.All(item => Respects(item) && (item.TmdbEpisodeId <= 0 || item.TmdbEpisodeId == reference.SeriesId || byId.ContainsKey(item.TmdbEpisodeId))) &&
                (options.Tracking == null || regularFiles.Where(item => !targets.ContainsKey(item.Path)).All(item => LocalNumber(item.Path) is >= 0)) &&
                current.Select(item => (item.Season, item.Episode)).Distinct().Count() == current.Length &&
                current.Select((item, index) => !targets.TryGetValue(item.Path, out var mapped) || mapped == official[index]).All(value => value);
            // Broadcast-block mapping is tried before position matching and succeeds only when
            // every regular file fits a block.
            if ((options.Tracking == null || allowUnpinned) && regularFiles.All(item => Respects(item) && (item.TmdbEpisodeId <= 0 || item.TmdbEpisodeId == reference.SeriesId || byId.ContainsKey(item.TmdbEpisodeId))) &&
                (options.Tracking == null || allowUnpinned) && TryMapBroadcastBlocks(regularFiles, reference, targets))
                broadcastMapped = true;
            else if (positionMatches)
                for (int i = 0; i < current.Length; i++) targets[current[i].Path] = official[i];
            else
            {
                // Last resort: an unmapped file's own TMDB season and episode pick the official
                // episode, provided no file holds it yet and no other qualifying file claims the
                // same position.
                var byPosition = official.ToDictionary(item => (item.Season, item.Episode));
                foreach (var item in regularFiles.Where(item => !targets.ContainsKey(item.Path)))
                {
                    if ((options.Tracking != null && !allowUnpinned) || !Respects(item) || item.TmdbEpisodeId > 0 &&
                        item.TmdbEpisodeId != reference.SeriesId) continue;
                    if (item.TmdbSeason is not int season || item.TmdbEpisode is not int episode) continue;
                    if (byPosition.TryGetValue((season, episode), out var positional) &&
                        !targets.Values.Contains(positional) &&
                        regularFiles.Count(other => Respects(other) && other.TmdbSeason == season && other.TmdbEpisode == episode) == 1)
                        targets[item.Path] = positional;
                }
                // Without tracking, any file left unmapped blocks the whole adaptation; with
                // tracking, leftovers become pending instead.
                if (targets.Count != regularFiles.Length && options.Tracking == null)
                    return Blocked(LocalizationService.Format(
                        "TMDB répertorie {0} épisodes réguliers ; Quabenor a trouvé {1} fichiers réguliers. {2} fichier(s) n’ont ni identifiant d’épisode confirmé ni position vérifiable dans l’ordre TMDB. Aucune adaptation automatique n’a été appliquée.",
                        official.Length, regularFiles.Length, regularFiles.Length - targets.Count));
            }
        }
        string[] pending = regularFiles.Where(item => !targets.ContainsKey(item.Path)).Select(item => item.Path).ToArray();
        var pendingSet = pending.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Mapped entries take the official season and episode with a regenerated season name;
        // pending files are dropped, and other entries such as specials keep their baseline
        // values.
        var entries = baseline.Entries.Where(item => !pendingSet.Contains(item.Path)).Select(item =>
            targets.TryGetValue(item.Path, out var mapped)
                ? new SeriesOrganizationEntry(item.Path, mapped.Season, mapped.Episode, LocalizationService.Format("Saison {0}", mapped.Season))
                : item).ToArray();
        // A folder whose remaining entries all fall in one season is renamed after it; folders
        // spread over several seasons keep their baseline rule.
        var folders = baseline.Folders.Select(folder =>
        {
            var paths = files.Where(item => FolderKey(item) == folder.Key).Select(item => item.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var folderSeasons = entries.Where(item => paths.Contains(item.Path)).Select(item => item.Season).Distinct().ToArray();
            if (folderSeasons.Length != 1) return folder;
            return folder with { Season = folderSeasons[0], Name = folderSeasons[0] == 0
                ? LocalizationService.Get("Spéciaux") : LocalizationService.Format("Saison {0}", folderSeasons[0]) };
        }).ToArray();
        // One review warning appears only when mapping was needed and at least one file would move
        // from the season or episode it currently shows.
        string[] blockingWarnings = files.Count(item => targets.TryGetValue(item.Path, out var target) &&
            (item.ViewSeason != target.Season || item.ViewEpisode != target.Episode)) > 0 && changed > 0
            ? [broadcastMapped ? LocalizationService.Get("Les plages suivent l’ordre de diffusion TMDB. Vérifiez la correspondance avec vos dossiers avant d’appliquer.")
                : LocalizationService.Format("{0} épisode(s) seront replacés selon l’ordre local et la structure TMDB vérifiée. Vérifiez que les fichiers suivent bien l’ordre de diffusion. Les associations et fichiers restent inchangés.", changed)]
            : [];
        // Without tracking the recomputed folder rules are stored; with tracking the caller's
        // rules are kept.
        return new(entries, folders, options with
        {
            Folders = options.Tracking != null ? options.Folders : folders.ToDictionary(
                item => item.Key, item => new SeriesOrganizationRule(item.Season, item.Name), StringComparer.OrdinalIgnoreCase)
        }, blockingWarnings, null, pending);
    }

    /// <summary>
    /// All-or-nothing: targets is updated only after every file has been placed, so a false return
    /// leaves it untouched.
    /// </summary>
    private static bool TryMapBroadcastBlocks(
        SeriesOrganizationSource[] files,
        SeriesOrganizationReference reference,
        Dictionary<string, RegularEpisode> targets)
    {
        var blocks = reference.BroadcastBlocks;
        // Needs at least two blocks and at least one file already pinned by id or tracking.
        if (blocks == null || blocks.Length <= 1 || targets.Count == 0) return false;
        int expected = 0;
        // Each block must start where the previous one ended, be non-empty and fit inside the
        // episode list.
        foreach (var block in blocks)
        {
            if (block == null || block.FirstIndex != expected || block.Count <= 0 ||
                block.Count > reference.Episodes.Length - expected) return false;
            expected += block.Count;
        }
        if (expected != reference.Episodes.Length) return false;
        var assignments = new List<(SeriesOrganizationSource Source, int Block, int View)>(files.Length);
        foreach (var file in files)
        {
            // Every file must yield a positive block number and view number from its name, or
            // block mapping is abandoned.
            if (!LocalEpisodeStructure.TryNumbers(file.Path, out int block, out int view) || block <= 0 || view <= 0) return false;
            assignments.Add((file, block, view));
        }
        var groups = assignments.GroupBy(item => item.Block).OrderBy(group => group.Key).ToArray();
        if (groups.Length > blocks.Length) return false;
        var mapped = new Dictionary<string, RegularEpisode>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in groups)
        {
            // Block numbers from file names are 1-based indexes into the reference blocks; blocks
            // without files are allowed.
            if (group.Key > blocks.Length) return false;
            var block = blocks[group.Key - 1];
            var span = reference.Episodes.AsSpan(block.FirstIndex, block.Count);
            var items = group.OrderBy(item => item.View).ToArray();
            // A block that has files must receive exactly as many files as it has episodes.
            if (items.Length != span.Length || items.Length == 0) return false;
            // Views starting at 1 count within the block; otherwise they must equal the TMDB
            // episode numbers.
            bool oneBased = items[0].View == 1;
            for (int i = 0; i < items.Length; i++)
            {
                var (source, _, number) = items[i];
                var episode = span[i];
                // Example: a block holding official episodes 7 to 12 accepts views 1 to 6 or 7 to
                // 12, but not 2 to 7; its episode numbers must also be consecutive, and earlier
                // pins must agree.
                if (number != (oneBased ? i + 1 : episode.Episode) || i > 0 &&
                    episode.Episode != span[i - 1].Episode + 1 ||
                    targets.TryGetValue(source.Path, out var previous) && previous != episode) return false;
                mapped[source.Path] = episode;
            }
        }
        foreach (var target in mapped) targets[target.Key] = target.Value;
        return true;
    }

    /// <summary>
    /// Compares every TMDB field and the special flag; used to decide whether a tracked member
    /// still describes the same file.
    /// </summary>
    internal static bool SameIdentity(SeriesOrganizationSource first, SeriesOrganizationSource second) =>
        first.TmdbSeries == second.TmdbSeries && first.TmdbSeason == second.TmdbSeason &&
        first.TmdbEpisode == second.TmdbEpisode && first.TmdbEpisodeId == second.TmdbEpisodeId &&
        first.LocalSpecial == second.LocalSpecial;

    /// <summary>
    /// Reads the episode number from an SxxEyy pattern in the file name, else from
    /// LocalEpisodeStructure.TryEpisodeName, else returns null.
    /// </summary>
    private static int? LocalNumber(string path)
    {
        string name = Path.GetFileNameWithoutExtension(path);
        var match = Regex.Match(name, @"(?i)S\d{1,4}[ ._-]*E(?<n>\d{1,6})");
        if (match.Success && int.TryParse(match.Groups["n"].Value, out int value)) return value;
        return LocalEpisodeStructure.TryEpisodeName(name, out int number) ? number : null;
    }

    /// <summary>
    /// Season number of an SxxEyy file name, or null; used to detect merged folders with restarted
    /// numbering.
    /// </summary>
    private static int? FileSeason(string path)
    {
        var match = Regex.Match(Path.GetFileNameWithoutExtension(path), @"(?i)S(?<s>\d{1,4})[ ._-]*E\d{1,6}");
        return match.Success && int.TryParse(match.Groups["s"].Value, out int value) ? value : null;
    }

    /// <summary>
    /// Keys by the full directory path without trailing separators; specials get a suffixed key so
    /// they form a group apart from regular files in the same directory.
    /// </summary>
    internal static string FolderKey(SeriesOrganizationSource item) =>
        (Path.GetDirectoryName(Path.GetFullPath(item.Path)) ?? item.Path).TrimEnd('\\', '/') +
        (item.LocalSpecial || item.TmdbSeason == 0 ? "\n#specials" : string.Empty);
}
