/*
 * Builds a fixed list of context-menu action definitions for each context and merges saved user
 * profiles into it. A creates each definition, MediaActions and SeasonActions build the shared
 * media lists, and Ordered sets each entry's DefaultOrder to its position. For returns a context's
 * list and Defaults turns it into fresh settings. Normalize turns any saved settings into a
 * complete, renumbered profile for each enum value. The icon, destructive and display-name helpers
 * map ids and contexts to presentation values.
 */
using FusePlayer.Models;

namespace FusePlayer.Services;

/// <summary>
/// Catalogue autoritaire des actions de menus contextuels.
/// </summary>
public static class ContextMenuCatalog
{
    /// <summary>
    /// Each list is read-only, and its DefaultOrder values equal the list positions 0, 1, 2, and so
    /// on. Normalize relies on this when it scans for the next catalogued action.
    /// </summary>
    private static readonly IReadOnlyDictionary<ContextMenuContext, IReadOnlyList<ContextMenuActionDefinition>> Catalog =
        new Dictionary<ContextMenuContext, IReadOnlyList<ContextMenuActionDefinition>>
        {
            [ContextMenuContext.Film] = MediaActions(includeInformation: true, includeChapterSkip: true),
            [ContextMenuContext.Series] = MediaActions(includeInformation: false, includeOrganization: true, includeChapterSkip: true),
            [ContextMenuContext.Episode] = MediaActions(includeInformation: true, includeOrganization: false, includeChapterSkip: false),
            [ContextMenuContext.Season] = SeasonActions(),
            [ContextMenuContext.Actor] = Ordered(
                A("OpenTmdb", "Voir la fiche sur TMDB"),
                A("Synchronize", "Synchroniser le média associé")),
            [ContextMenuContext.Playlist] = Ordered(
                A("Play", "Lire", isProtected: true),
                A("EditPlaylist", "Modifier la playlist"),
                A("DeletePlaylist", "Supprimer la playlist")),
            [ContextMenuContext.Library] = Ordered(
                A("ReorderLibraries", "Réorganiser"),
                A("AddFile", "Ajouter un fichier à cette médiathèque"),
                A("Synchronize", "Synchroniser les fichiers de cette médiathèque"),
                A("AdvancedRename", "Gestionnaire de renommage…"),
                A("Desynchronize", "Désynchroniser la médiathèque"),
                A("EditLibrary", "Modifier cette médiathèque", isProtected: true),
                A("AdvancedSettings", "Paramètres supplémentaires"),
                A("DeleteLibrary", "Supprimer", group: "Actions sensibles"))
        };

    /// <summary>
    /// An id the icon catalog reports as Unknown falls back to the Information icon.
    /// </summary>
    public static CardActionIcon ResolveIcon(string actionId, bool active = false)
    {
        var resolved = CardActionIconCatalog.Resolve(actionId, active);
        return resolved == CardActionIcon.Unknown ? CardActionIcon.Information : resolved;
    }

    /// <summary>
    /// Only the two delete ids count, compared exactly and case-sensitively.
    /// </summary>
    public static bool IsDestructive(string actionId)
        => actionId is "DeleteLibrary" or "DeletePlaylist";

    /// <summary>
    /// Any value not listed falls back to the film label.
    /// </summary>
    public static string DisplayName(ContextMenuContext context)
        => context switch
        {
            ContextMenuContext.Film => "Film",
            ContextMenuContext.Series => "Série",
            ContextMenuContext.Season => "Saison",
            ContextMenuContext.Episode => "Épisode",
            ContextMenuContext.Actor => "Acteur",
            ContextMenuContext.Playlist => "Playlist",
            ContextMenuContext.Library => "Médiathèque",
            _ => "Film"
        };

    /// <summary>
    /// Every action starts at DefaultOrder 0, which Ordered overwrites, and passes true then false
    /// as the two trailing record flags.
    /// </summary>
    private static ContextMenuActionDefinition A(
        string id,
        string label,
        bool isProtected = false,
        string group = "Actions")
        => new(id, label, DefaultOrder: 0, isProtected, group, true, false);

    /// <summary>
    /// Copies each definition with its index as DefaultOrder, so the third argument gets 2, and
    /// wraps the new array read-only.
    /// </summary>
    private static IReadOnlyList<ContextMenuActionDefinition> Ordered(params ContextMenuActionDefinition[] actions)
        => Array.AsReadOnly(actions.Select((action, index) => action with { DefaultOrder = index }).ToArray());

    private static IReadOnlyList<ContextMenuActionDefinition> MediaActions(
        bool includeInformation,
        bool includeOrganization = false,
        bool includeChapterSkip = false)
    {
        var actions = new List<ContextMenuActionDefinition>
        {
            A("Play", "Lire", isProtected: true),
            A("WatchStateToggle", "Marquer Vu / Non vu"),
            A("WatchlistToggle", "Ajouter / Retirer de À regarder"),
            A("HiddenToggle", "Masquer / Afficher de nouveau"),
            A("EditDetails", "Modifier la fiche"),
            A("OpenTmdb", "Voir la fiche sur TMDB"),
            A("ChangeAssociation", "Modifier l’association du fichier"),
            A("Synchronize", "Synchroniser le média"),
            A("Rename", "Renommer"),
            A("OpenLocation", "Ouvrir l’emplacement")
        };
        // The base list runs from Play at index 0 to OpenLocation at index 9, so index 5 puts the
        // organization entry just before OpenTmdb.
        if (includeOrganization)
            actions.Insert(5, A("AdaptSeriesOrganization", "Adapter / Annuler l’organisation de la série"));
        // With both flags set (Series), chapter skip lands at 6 and OpenTmdb moves to 7. For Film
        // it takes index 5, directly before OpenTmdb.
        if (includeChapterSkip)
            actions.Insert(includeOrganization ? 6 : 5, A("ChapterSkip", "Settings.ChapterSkip.Title"));
        // When requested, Information is always the last entry.
        if (includeInformation)
            actions.Add(A("MediaInformation", "Informations"));
        return Ordered(actions.ToArray());
    }

    /// <summary>
    /// Starts from the ten plain media actions and renames the watch toggle for a whole season. It
    /// then appends OpenEpisodes and renumbers the list to orders 0 to 10.
    /// </summary>
    private static IReadOnlyList<ContextMenuActionDefinition> SeasonActions()
        => Ordered(MediaActions(false)
            .Select(action => action.Id == "WatchStateToggle"
                ? action with { Label = "Marquer la saison Vue / Non vue" }
                : action)
            .Append(A("OpenEpisodes", "Afficher les épisodes", isProtected: true))
            .ToArray());

    /// <summary>
    /// A context missing from the catalog yields an empty list.
    /// </summary>
    public static IReadOnlyList<ContextMenuActionDefinition> For(ContextMenuContext context)
        => Catalog.TryGetValue(context, out var actions) ? actions : [];

    public static ContextMenuProfile Defaults(ContextMenuContext context)
        => new()
        {
            Context = context,
            Actions = For(context).Select(action => new ContextMenuActionSettings
            {
                ActionId = action.Id,
                Order = action.DefaultOrder,
                IsVisible = action.DefaultVisible,
                IsPrimary = action.DefaultPrimary
            }).ToList()
        };

    /// <summary>
    /// Null settings, a null profile list or a missing profile all yield the catalog defaults for
    /// that context.
    /// </summary>
    public static ContextMenuSettings Normalize(ContextMenuSettings? settings)
    {
        var normalized = new ContextMenuSettings();
        foreach (var context in Enum.GetValues<ContextMenuContext>())
        {
            var known = For(context);
            var knownById = known.ToDictionary(action => action.Id, StringComparer.Ordinal);
            var profile = settings?.Profiles?.FirstOrDefault(item => item.Context == context);
            // Drops null entries, entries without an id and ids no longer in the catalog. After
            // sorting by saved Order, the first copy of a duplicated id wins, and each kept entry
            // is cloned.
            var actions = (profile?.Actions ?? [])
                .Where(action => action is not null && action.ActionId is not null && knownById.ContainsKey(action.ActionId))
                .OrderBy(action => action.Order)
                .DistinctBy(action => action.ActionId, StringComparer.Ordinal)
                .Select(action => action.Clone())
                .ToList();
            foreach (var definition in known)
            {
                if (actions.Any(action => action.ActionId == definition.Id)) continue;
                // A missing action goes before the first later catalog action already present, or
                // at the end if there is none. Example for Film: with saved [Play, Rename], the
                // missing WatchStateToggle (DefaultOrder 1) is checked from WatchlistToggle
                // onward. Rename is found at index 1, which gives [Play, WatchStateToggle,
                // Rename].
                var insertAt = known.Skip(definition.DefaultOrder + 1)
                    .Select(next => actions.FindIndex(action => action.ActionId == next.Id))
                    .FirstOrDefault(index => index >= 0, -1);
                var missing = new ContextMenuActionSettings
                {
                    ActionId = definition.Id,
                    IsVisible = definition.DefaultVisible,
                    IsPrimary = definition.DefaultPrimary
                };
                actions.Insert(insertAt < 0 ? actions.Count : insertAt, missing);
            }
            // Rewrites orders to 0..n-1, removing gaps and duplicates from saved data, and forces
            // protected actions such as Play to be visible.
            for (var index = 0; index < actions.Count; index++)
            {
                actions[index].Order = index;
                if (knownById[actions[index].ActionId].IsProtected) actions[index].IsVisible = true;
            }
            normalized.Profiles.Add(new ContextMenuProfile { Context = context, Actions = actions });
        }
        return normalized;
    }
}
