/*
 * Models the context-menu layout and the home-screen sections, each with a Clone that rebuilds its
 * lists so an edited copy shares no collection with its source. HomeSectionSettingsCatalog holds
 * the fixed set of section ids. Its Normalize turns loaded entries into exactly one entry per
 * catalog section, checking user entries through NormalizeOne and filling gaps with defaults.
 */
namespace FusePlayer.Models;

public sealed class ContextMenuSettings
{
    public int Version { get; set; } = 1;
    public List<ContextMenuProfile> Profiles { get; set; } = [];

    /// <summary>
    /// A null profile list becomes empty and null profiles are dropped, so the copy holds no nulls.
    /// </summary>
    public ContextMenuSettings Clone() => new()
    {
        Version = Version,
        Profiles = (Profiles ?? [])
            .Where(profile => profile != null)
            .Select(profile => profile.Clone())
            .ToList()
    };
}

public sealed class ContextMenuProfile
{
    public ContextMenuContext Context { get; set; }
    public List<ContextMenuActionSettings> Actions { get; set; } = [];

    /// <summary>
    /// Same null handling one level down, with each action copied field by field.
    /// </summary>
    public ContextMenuProfile Clone() => new()
    {
        Context = Context,
        Actions = (Actions ?? [])
            .Where(action => action != null)
            .Select(action => action.Clone())
            .ToList()
    };
}

public sealed class ContextMenuActionSettings
{
    public string ActionId { get; set; } = string.Empty;
    public bool IsVisible { get; set; } = true;
    public int Order { get; set; }
    public bool IsPrimary { get; set; }

    public ContextMenuActionSettings Clone() => new()
    {
        ActionId = ActionId,
        IsVisible = IsVisible,
        Order = Order,
        IsPrimary = IsPrimary
    };
}

public sealed class HomeSectionSettings
{
    public string Id { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    public int MaxItems { get; set; } = 20;
    public string CardSize { get; set; } = "Normale";
    public string ContentType { get; set; } = "Both";
    public List<string> LibraryKeys { get; set; } = [];
    public List<string> SpecificLibraryKeys { get; set; } = [];
    public string SortCriterion { get; set; } = "Default";
    public bool SortDescending { get; set; }
    public bool HideWatched { get; set; }
    public string PlaylistId { get; set; } = string.Empty;

    /// <summary>
    /// Both key lists become new lists, and a null list becomes an empty one.
    /// </summary>
    public HomeSectionSettings Clone() => new()
    {
        Id = Id,
        Enabled = Enabled,
        MaxItems = MaxItems,
        CardSize = CardSize,
        ContentType = ContentType,
        LibraryKeys = [.. LibraryKeys ?? []],
        SpecificLibraryKeys = [.. SpecificLibraryKeys ?? []],
        SortCriterion = SortCriterion,
        SortDescending = SortDescending,
        HideWatched = HideWatched,
        PlaylistId = PlaylistId
    };
}

public static class HomeSectionSettingsCatalog
{
    /// <summary>
    /// Upper bound for MaxItems in NormalizeOne; the lower bound is 1.
    /// </summary>
    public const int MaxAllowedItems = 200;

    public static readonly (string Id, string Title, bool DefaultEnabled)[] Sections =
    {
        ("Watchlist", "À regarder", true),
        ("Continue", "Continuer à regarder", true),
        ("RecentlyWatched", "Récemment vus", true),
        ("Recent", "Récemment ajoutés", true),
        ("NextEpisodes", "Prochains épisodes", false),
        ("SeriesStarted", "Séries commencées", false),
        ("Unwatched", "Non vus", false),
        ("TopRated", "Mieux notés", false),
        ("Playlist", "Playlist choisie", false),
        ("Random", "Sélection aléatoire", false),
        ("ThisWeek", "Ajoutés cette semaine", false)
    };

    /// <summary>
    /// An unknown id gives the default tuple, whose Title is null, so the id itself is returned.
    /// </summary>
    public static string Title(string id) =>
        Sections.FirstOrDefault(section => section.Id == id).Title ?? id;

    /// <summary>
    /// User entries keep their order. Null entries, repeated ids after the first, and ids missing
    /// from the catalog are dropped; ids are compared exactly. Sections still missing are then
    /// appended in catalog order. For example, the input [Random, Random, Foo] yields Random
    /// followed by the other ten sections.
    /// </summary>
    public static List<HomeSectionSettings> Normalize(IEnumerable<HomeSectionSettings> values)
    {
        var normalized = new List<HomeSectionSettings>();
        foreach (var value in values ?? [])
        {
            if (value == null ||
                normalized.Any(existing => existing.Id == value.Id) ||
                !Sections.Any(section => section.Id == value.Id))
            {
                continue;
            }

            normalized.Add(NormalizeOne(value));
        }

        foreach (var section in Sections)
        {
            if (normalized.Any(value => value.Id == section.Id))
            {
                continue;
            }

            // Defaults keep the property initializers (20 items, "Normale" cards, both content
            // types) and only choose a sort per section, descending for the date- and rating-based
            // ones.
            normalized.Add(new HomeSectionSettings
            {
                Id = section.Id,
                Enabled = section.DefaultEnabled,
                SortCriterion = section.Id switch
                {
                    "Continue" or "RecentlyWatched" or "SeriesStarted" => "Dernière lecture",
                    "ThisWeek" or "Recent" => "Date d’ajout",
                    "TopRated" => "Note TMDB",
                    "Playlist" => "Ordre de playlist",
                    _ => "Alphanumérique"
                },
                SortDescending = section.Id is "Continue" or "RecentlyWatched"
                    or "SeriesStarted" or "Recent" or "ThisWeek" or "TopRated"
            });
        }

        return normalized;
    }

    /// <summary>
    /// Works on a clone, so the caller's object stays unchanged. A MaxItems of 0 becomes 1 and 500
    /// becomes 200, and unknown card sizes or content types fall back to the defaults.
    /// </summary>
    private static HomeSectionSettings NormalizeOne(HomeSectionSettings source)
    {
        var value = source.Clone();
        value.MaxItems = Math.Clamp(value.MaxItems, 1, MaxAllowedItems);
        value.CardSize = value.CardSize is "Petite" or "Normale" or "Grande"
            ? value.CardSize
            : "Normale";
        value.ContentType = value.ContentType is "Films" or "Séries" or "Both"
            ? value.ContentType
            : "Both";
        value.LibraryKeys = (value.LibraryKeys ?? [])
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // An empty specific list takes the already cleaned library keys. Blank keys are then
        // dropped, and duplicates that differ only by case are removed, keeping the first
        // spelling.
        value.SpecificLibraryKeys = (value.SpecificLibraryKeys.Count > 0
                ? value.SpecificLibraryKeys
                : value.LibraryKeys)
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        value.SortCriterion ??= "Default";
        value.PlaylistId ??= string.Empty;
        return value;
    }
}
