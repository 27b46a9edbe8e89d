using FusePlayer.Models;

namespace FusePlayer.Services;

/// <summary>The people of the local catalogue: everyone in a cast, and those of the films.</summary>
internal sealed record LocalMediaDataSet(IReadOnlyList<TmdbPersonMetadata> People, IReadOnlyList<TmdbPersonMetadata> MovieCast);

public sealed partial class MediaRepository
{
    private const string TmdbAdultContentKey = "tmdb_adult_content";

    /// <summary>
    /// Every person in a cast of the catalogue, once each: the stored person in this language
    /// when there is one, otherwise the name and portrait the cast gives.
    /// </summary>
    internal LocalMediaDataSet LoadLocalMediaDataSet(string language)
    {
        TmdbMediaMetadata[] entries = [.. Load().Values];
        var people = new Dictionary<int, TmdbPersonMetadata>();
        TmdbPersonMetadata Person(TmdbCastMemberMetadata member)
        {
            if (people.TryGetValue(member.TmdbId, out TmdbPersonMetadata? known)) return known;
            TmdbPersonMetadata person = LoadPerson(member.TmdbId, language)?.Metadata
                ?? new TmdbPersonMetadata { TmdbId = member.TmdbId, Name = member.Name };
            if (string.IsNullOrWhiteSpace(person.ProfileLocalPath)) person.ProfileLocalPath = member.ProfileLocalPath;
            return people[member.TmdbId] = person;
        }
        TmdbPersonMetadata[] all = [.. entries.SelectMany(entry => entry.Cast ?? []).Where(member => member.TmdbId > 0)
            .DistinctBy(member => member.TmdbId).Select(Person)];
        TmdbPersonMetadata[] movieCast = [.. entries.Where(entry => string.Equals(entry.MediaType, "movie", StringComparison.OrdinalIgnoreCase))
            .SelectMany(entry => entry.Cast ?? []).Where(member => member.TmdbId > 0)
            .DistinctBy(member => member.TmdbId).Select(Person)];
        return new LocalMediaDataSet(all, movieCast);
    }

    /// <summary>
    /// Stores the given people in this language. With personId set only that person is written;
    /// without detail data only the name and portrait change on the stored record. Adult mode is
    /// the TMDB setting the data was fetched under; it is recorded in the trace.
    /// </summary>
    internal int CachePerson(IEnumerable<TmdbPersonMetadata> persons, string language, int personId = 0,
        bool adultMode = false, bool includeDetailData = true)
    {
        int saved = 0;
        foreach (TmdbPersonMetadata person in persons.Where(item => item is not null && item.TmdbId > 0
            && (personId <= 0 || item.TmdbId == personId)))
        {
            TmdbPersonMetadata record = person;
            if (!includeDetailData && LoadPerson(person.TmdbId, language)?.Metadata is { } stored)
            {
                stored.Name = string.IsNullOrWhiteSpace(person.Name) ? stored.Name : person.Name;
                stored.ProfilePath = person.ProfilePath ?? stored.ProfilePath;
                stored.ProfileLocalPath = person.ProfileLocalPath ?? stored.ProfileLocalPath;
                record = stored;
            }
            SavePerson(record, language);
            if (!string.IsNullOrWhiteSpace(record.ProfileLocalPath))
                SavePersonProfileImagePath(record.TmdbId, language, record.ProfileLocalPath);
            saved++;
        }
        BackgroundSchedulerTrace.Event("PERSON_CACHE_SAVED", $"count={saved} language={language} adult={adultMode} details={includeDetailData}");
        return saved;
    }

    /// <summary>The stored "include adult content" TMDB setting, or the fallback when none is stored.</summary>
    internal bool LoadTmdbAdultContentEnabled(bool fallback = false)
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT value FROM catalog_state WHERE key=$key";
        command.Parameters.AddWithValue("$key", TmdbAdultContentKey);
        return command.ExecuteScalar() is string value
            ? value is "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
            : fallback;
    }

    /// <summary>
    /// Points every stored reference to a person's portrait (the person's image path and each
    /// cast entry naming them) at the given file. True when anything changed.
    /// </summary>
    internal bool ReconcilePersonPortraitReferences(int personId, string image)
    {
        if (personId <= 0 || string.IsNullOrWhiteSpace(image)) return false;
        bool changed = false;
        if (!string.Equals(LoadPersonProfileImagePath(personId), image, StringComparison.OrdinalIgnoreCase))
            changed |= SavePersonProfileImagePath(personId, "*", image);
        string[] paths = [.. LoadSummariesForCastMembers([personId]).GetValueOrDefault(personId, [])
            .Select(entry => entry.FilePath).Where(path => !string.IsNullOrWhiteSpace(path))];
        var updates = new List<TmdbMediaMetadata>();
        foreach (TmdbMediaMetadata entry in LoadForFiles(paths).Values)
        {
            if (!entry.Cast.Any(member => member.TmdbId == personId
                && !string.Equals(member.ProfileLocalPath, image, StringComparison.OrdinalIgnoreCase))) continue;
            TmdbMediaMetadata update = entry.CreateSynchronizationSnapshot();
            update.Cast = [.. entry.Cast.Select(member => member.TmdbId != personId ? member : new TmdbCastMemberMetadata
            {
                TmdbId = member.TmdbId, Name = member.Name, Character = member.Character, ProfileLocalPath = image
            })];
            updates.Add(update);
        }
        if (updates.Count > 0 && Merge(updates)) changed = true;
        return changed;
    }
}
