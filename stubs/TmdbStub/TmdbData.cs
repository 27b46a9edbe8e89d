// Part of the TMDB stand-in (see Program.cs): the data set read from tmdb-data.json, and the TMDB v3
// answers (details, append_to_response, sub-resources, search, images) built from it by lookup.
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Quabenor.Stubs.Tmdb;

/// <summary>Holds the data file and reads it again when it changes on disk.</summary>
internal sealed class TmdbDataSource(string path)
{
    private static readonly JsonDocumentOptions Options = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
    private readonly Lock _gate = new();
    private DateTime _stamp;
    private TmdbData? _data;

    public TmdbData Current
    {
        get
        {
            lock (_gate)
            {
                DateTime stamp = File.GetLastWriteTimeUtc(path);
                if (_data is not null && stamp == _stamp) return _data;
                try
                {
                    _data = new TmdbData(JsonNode.Parse(File.ReadAllText(path), null, Options)!.AsObject());
                    _stamp = stamp;
                }
                catch (Exception) when (_data is not null)
                {
                    // A file caught half-written keeps the previous data until the next change.
                }
                return _data;
            }
        }
    }
}

internal sealed class StubError(int status, int code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public int Code { get; } = code;
}

internal sealed class TmdbData
{
    private const int PageSize = 20;
    private const string NotFound = "The resource you requested could not be found.";
    // Data keys that feed the computed fields and never appear as such in an answer.
    private static readonly HashSet<string> Internal = ["translations", "collection_id", "images", "videos", "alternative_titles",
        "certifications", "seasons", "episodes", "credits", "external_ids", "genre_ids"];
    private static readonly string[] TextKeys = ["title", "name", "overview", "tagline", "biography"];
    private static readonly Dictionary<string, (string Region, string English, string Native)> Languages = new()
    {
        ["en"] = ("US", "English", "English"), ["fr"] = ("FR", "French", "Français"), ["ja"] = ("JP", "Japanese", "日本語"),
        ["de"] = ("DE", "German", "Deutsch"), ["es"] = ("ES", "Spanish", "Español"),
    };
    private static readonly Dictionary<string, string[]> SummaryKeys = new()
    {
        ["movie"] = ["backdrop_path", "id", "original_language", "original_title", "overview", "popularity", "poster_path", "release_date", "title", "vote_average", "vote_count"],
        ["tv"] = ["backdrop_path", "id", "origin_country", "original_language", "original_name", "overview", "popularity", "poster_path", "first_air_date", "name", "vote_average", "vote_count"],
        ["person"] = ["gender", "id", "known_for_department", "name", "popularity", "profile_path"],
        ["collection"] = ["backdrop_path", "id", "name", "original_language", "overview", "poster_path"],
    };
    private static readonly HashSet<string> ImageSizes = ["w45", "w92", "w154", "w185", "w300", "w342", "w500", "w780", "w1280", "h632", "original"];

    private readonly JsonObject _genres;
    private readonly Dictionary<string, List<JsonObject>> _items;
    private readonly Dictionary<string, double> _imageAspects = new(StringComparer.Ordinal); // file path -> height / width

    public TmdbData(JsonObject root)
    {
        _genres = root["genres"]!.AsObject();
        _items = new Dictionary<string, string> { ["movie"] = "movies", ["tv"] = "series", ["person"] = "people", ["collection"] = "collections" }
            .ToDictionary(pair => pair.Key, pair => root[pair.Value]!.AsArray().Select(item => item!.AsObject()).ToList());
        CollectImages(root, "");
    }

    public static (int, JsonNode) Error(int status, int code, string message) =>
        (status, new JsonObject { ["success"] = false, ["status_code"] = code, ["status_message"] = message });

    public (int, JsonNode) Handle(string[] route, IQueryCollection query)
    {
        var context = new Request(query["language"].FirstOrDefault() ?? "en-US",
            (query["append_to_response"].FirstOrDefault() ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), query);
        try
        {
            JsonNode? result = route switch
            {
                ["authentication"] => new JsonObject { ["success"] = true, ["status_code"] = 1, ["status_message"] = "Success." },
                ["search", var kind] => Search(kind, context),
                [var kind, var id, .. var rest] when int.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out int number) =>
                    Entity(kind, number, rest, context),
                _ => null,
            };
            return result is null ? Error(404, 34, NotFound) : (200, result);
        }
        catch (StubError error)
        {
            return Error(error.Status, error.Code, error.Message);
        }
    }

    /// <summary>A generated PNG for a file path the data names, at a tenth of the size asked; null when unknown.</summary>
    public byte[]? Image(string size, string file)
    {
        if (!ImageSizes.Contains(size) || !_imageAspects.TryGetValue(file, out double aspect)) return null;
        double width = size == "original" ? 2000 : size[0] == 'h' ? int.Parse(size[1..]) / aspect : int.Parse(size[1..]);
        return PngImage.Create(Math.Max(4, (int)(width / 10)), Math.Max(4, (int)(width * aspect / 10)), file);
    }

    private sealed record Request(string Language, string[] Append, IQueryCollection Query)
    {
        public string Prefix => Language.Split('-')[0].ToLowerInvariant();
    }

    private sealed record Node(string Kind, JsonObject Data, JsonObject? Series = null, JsonObject? Season = null);

    // ---- lookup ----

    private JsonNode? Entity(string kind, int id, string[] rest, Request request)
    {
        JsonObject? data = _items.TryGetValue(kind, out var list) ? list.FirstOrDefault(item => Int(item, "id") == id) : null;
        if (data is null) return null;
        var node = new Node(kind, data);
        if (kind == "tv" && rest is ["season", var seasonNumber, .. var afterSeason])
        {
            JsonObject? season = Child(data, "seasons", "season_number", seasonNumber);
            if (season is null) return null;
            (node, rest) = (new Node("season", season, data), afterSeason);
            if (rest is ["episode", var episodeNumber, .. var afterEpisode])
            {
                JsonObject? episode = Child(season, "episodes", "episode_number", episodeNumber);
                if (episode is null) return null;
                (node, rest) = (new Node("episode", episode, data, season), afterEpisode);
            }
        }
        if (rest.Length == 0)
        {
            JsonObject detail = Detail(node, request);
            foreach (string name in request.Append)
                if (Sub(node, name, request) is JsonNode extra) detail[name] = extra;
            return detail;
        }
        if (rest.Length != 1 || Sub(node, rest[0], request) is not JsonObject sub) return null;
        sub["id"] = Int(node.Data, "id");
        return sub;
    }

    private static JsonObject? Child(JsonObject parent, string list, string key, string number) =>
        int.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out int value)
            ? Items(parent, list).FirstOrDefault(item => Int(item, key) == value)
            : null;

    private JsonObject Detail(Node node, Request request)
    {
        JsonObject detail = Localized(node.Data, request.Prefix);
        switch (node.Kind)
        {
            case "movie":
                detail["genres"] = Genres(node.Data, request.Prefix);
                JsonObject? collection = _items["collection"].FirstOrDefault(item => Int(item, "id") == Int(node.Data, "collection_id"));
                detail["belongs_to_collection"] = collection is null ? null : new JsonObject
                {
                    ["id"] = Int(collection, "id"), ["name"] = Localized(collection, request.Prefix)["name"]?.DeepClone(),
                    ["poster_path"] = collection["poster_path"]?.DeepClone(), ["backdrop_path"] = collection["backdrop_path"]?.DeepClone(),
                };
                break;
            case "tv":
                var seasons = Items(node.Data, "seasons");
                var regular = seasons.Where(season => Int(season, "season_number") > 0).ToList();
                detail["genres"] = Genres(node.Data, request.Prefix);
                detail["seasons"] = new JsonArray([.. seasons.Select(season =>
                {
                    JsonObject summary = Localized(season, request.Prefix);
                    summary["episode_count"] = Items(season, "episodes").Count();
                    return summary;
                })]);
                detail["number_of_seasons"] = regular.Count;
                detail["number_of_episodes"] = regular.Sum(season => Items(season, "episodes").Count());
                detail["last_air_date"] = regular.SelectMany(season => Items(season, "episodes"))
                    .Select(episode => (string?)episode["air_date"]).Max(StringComparer.Ordinal);
                detail["in_production"] = (string?)node.Data["status"] == "Returning Series";
                break;
            case "season":
                detail["episodes"] = new JsonArray([.. Items(node.Data, "episodes").Select(episode =>
                    Episode(episode, node.Series!, node.Data, request.Prefix))]);
                break;
            case "episode":
                detail = Episode(node.Data, node.Series!, node.Season!, request.Prefix);
                break;
            case "collection":
                detail["parts"] = new JsonArray([.. _items["movie"]
                    .Where(movie => Int(movie, "collection_id") == Int(node.Data, "id"))
                    .OrderBy(movie => (string?)movie["release_date"], StringComparer.Ordinal)
                    .Select(movie => Summary("movie", movie, request.Prefix, true))]);
                break;
        }
        return detail;
    }

    private JsonNode? Sub(Node node, string name, Request request) => (node.Kind, name) switch
    {
        ("movie" or "tv", "credits") => Credits(node, request.Prefix, false),
        ("tv", "aggregate_credits") => Credits(node, request.Prefix, true),
        ("movie" or "tv", "videos") => new JsonObject { ["results"] = Filter(node.Data["videos"], request, "include_video_language") },
        ("movie" or "tv" or "season" or "episode" or "person" or "collection", "images") => Images(node, request),
        ("movie", "alternative_titles") => new JsonObject { ["titles"] = node.Data["alternative_titles"]?.DeepClone() ?? new JsonArray() },
        ("tv", "alternative_titles") => new JsonObject { ["results"] = node.Data["alternative_titles"]?.DeepClone() ?? new JsonArray() },
        ("movie" or "tv" or "person" or "collection", "translations") => Translations(node.Data),
        ("movie", "release_dates") => new JsonObject
        {
            ["results"] = new JsonArray([.. Certifications(node.Data).Select(pair => new JsonObject
            {
                ["iso_3166_1"] = pair.Key,
                ["release_dates"] = new JsonArray(new JsonObject
                {
                    ["certification"] = pair.Value, ["descriptors"] = new JsonArray(), ["iso_639_1"] = "", ["note"] = "",
                    ["release_date"] = $"{(string?)node.Data["release_date"]}T00:00:00.000Z", ["type"] = 3,
                }),
            })]),
        },
        ("tv", "content_ratings") => new JsonObject
        {
            ["results"] = new JsonArray([.. Certifications(node.Data).Select(pair => new JsonObject
                { ["descriptors"] = new JsonArray(), ["iso_3166_1"] = pair.Key, ["rating"] = pair.Value })]),
        },
        ("movie" or "tv" or "person", "external_ids") => node.Data["external_ids"]?.DeepClone() ?? new JsonObject(),
        ("person", "combined_credits") => CombinedCredits(node.Data, request.Prefix),
        _ => null,
    };

    // ---- answers ----

    /// <summary>The data's texts are English; another language takes the record's translation. As TMDB does, a
    /// missing translation keeps the title or name and leaves the other texts empty.</summary>
    private static JsonObject Localized(JsonObject data, string prefix)
    {
        var result = new JsonObject();
        foreach (var (key, value) in data)
            if (!Internal.Contains(key)) result[key] = value?.DeepClone();
        if (prefix == "en") return result;
        JsonObject? translation = data["translations"]?[prefix] as JsonObject;
        foreach (string key in TextKeys.Where(result.ContainsKey))
        {
            string? text = (string?)translation?[key];
            if (!string.IsNullOrEmpty(text)) result[key] = text;
            else if (key is not ("title" or "name")) result[key] = "";
        }
        return result;
    }

    private JsonObject Summary(string kind, JsonObject data, string prefix, bool withType)
    {
        JsonObject localized = Localized(data, prefix);
        var summary = new JsonObject { ["adult"] = false };
        if (withType) summary["media_type"] = kind;
        foreach (string key in SummaryKeys[kind].Where(localized.ContainsKey)) summary[key] = localized[key]?.DeepClone();
        if (kind is "movie" or "tv") summary["genre_ids"] = data["genre_ids"]?.DeepClone() ?? new JsonArray();
        if (kind == "movie") summary["video"] = false;
        if (kind is "person" or "collection") summary["original_name"] = (string?)data["name"];
        if (kind == "person")
            summary["known_for"] = new JsonArray([.. PersonCredits(data)
                .Select(credit => (credit.Kind, credit.Target)).Distinct()
                .OrderByDescending(credit => Number(credit.Target, "popularity")).Take(3)
                .Select(credit => Summary(credit.Kind, credit.Target, prefix, true))]);
        return summary;
    }

    private static JsonObject Episode(JsonObject episode, JsonObject series, JsonObject season, string prefix)
    {
        JsonObject detail = Localized(episode, prefix);
        detail["season_number"] = Int(season, "season_number");
        detail["show_id"] = Int(series, "id");
        detail["crew"] = new JsonArray();
        detail["guest_stars"] = new JsonArray();
        return detail;
    }

    private JsonArray Genres(JsonObject data, string prefix) => new([.. Items(data, "genre_ids", node => (int)node!).Select(id =>
        new JsonObject { ["id"] = id, ["name"] = (string?)(_genres[id.ToString(CultureInfo.InvariantCulture)]?[prefix] ?? _genres[id.ToString(CultureInfo.InvariantCulture)]?["en"]) })]);

    /// <summary>The credits of a person, each with the film or series it names (credits to unknown ids are skipped).</summary>
    private IEnumerable<(JsonObject Credit, string Kind, JsonObject Target)> PersonCredits(JsonObject person) =>
        from credit in Items(person, "credits")
        let kind = (string?)credit["media_type"] ?? ""
        let target = _items.TryGetValue(kind, out var list) ? list.FirstOrDefault(item => Int(item, "id") == Int(credit, "id")) : null
        where target is not null
        select (credit, kind, target);

    private static string CreditId(JsonObject person, JsonObject credit) =>
        $"{Int(person, "id"):x8}{(string?)credit["media_type"]}{Int(credit, "id"):x8}{(string?)credit["job"] ?? "cast"}".ToLowerInvariant().Replace(' ', '-');

    private JsonObject Credits(Node node, string prefix, bool aggregate)
    {
        JsonArray cast = [], crew = [];
        foreach (JsonObject person in _items["person"])
            foreach (var (credit, _, _) in PersonCredits(person).Where(credit => credit.Kind == node.Kind && credit.Target == node.Data))
            {
                JsonObject entry = Localized(person, prefix);
                foreach (string key in entry.Select(pair => pair.Key).Except(SummaryKeys["person"]).ToList()) entry.Remove(key);
                entry["adult"] = false;
                entry["original_name"] = (string?)person["name"];
                string creditId = CreditId(person, credit);
                int episodes = Int(credit, "episode_count");
                bool isCast = credit["job"] is null;
                if (!aggregate)
                {
                    entry["credit_id"] = creditId;
                    if (isCast) entry["character"] = (string?)credit["character"];
                    else entry["job"] = (string?)credit["job"];
                }
                else if (isCast)
                    entry["roles"] = new JsonArray(new JsonObject { ["credit_id"] = creditId, ["character"] = (string?)credit["character"], ["episode_count"] = episodes });
                else
                    entry["jobs"] = new JsonArray(new JsonObject { ["credit_id"] = creditId, ["job"] = (string?)credit["job"], ["episode_count"] = episodes });
                if (aggregate) entry["total_episode_count"] = episodes;
                if (isCast) entry["order"] = cast.Count;
                else entry["department"] = (string?)credit["department"];
                (isCast ? cast : crew).Add(entry);
            }
        return new JsonObject { ["cast"] = cast, ["crew"] = crew };
    }

    private JsonObject CombinedCredits(JsonObject person, string prefix)
    {
        JsonArray cast = [], crew = [];
        foreach (var (credit, kind, target) in PersonCredits(person))
        {
            JsonObject entry = Summary(kind, target, prefix, true);
            entry["credit_id"] = CreditId(person, credit);
            if (kind == "tv") entry["episode_count"] = Int(credit, "episode_count");
            if (credit["job"] is null) cast.Add(Add(entry, "character", (string?)credit["character"]));
            else crew.Add(Add(Add(entry, "department", (string?)credit["department"]), "job", (string?)credit["job"]));
        }
        return new JsonObject { ["cast"] = cast, ["crew"] = crew };
    }

    private JsonObject Images(Node node, Request request)
    {
        JsonObject? given = node.Data["images"] as JsonObject;
        JsonNode Entries(string list, string pathKey, string? language)
        {
            // Without a list in the data, the record's own path stands alone (posters carry the data's language).
            JsonNode source = given?[list]?.DeepClone() ?? (node.Data[pathKey] is JsonNode path
                ? new JsonArray(new JsonObject { ["file_path"] = path.DeepClone(), ["iso_639_1"] = language })
                : new JsonArray());
            foreach (JsonObject entry in source.AsArray().Cast<JsonObject>())
            {
                double aspect = _imageAspects.GetValueOrDefault((string?)entry["file_path"] ?? "", 1.5);
                entry["aspect_ratio"] = Math.Round(1 / aspect, 3);
                entry["width"] = aspect < 1 ? 1920 : 2000;
                entry["height"] = aspect < 1 ? 1080 : 3000;
                entry["vote_average"] ??= 5.3;
                entry["vote_count"] ??= 4;
            }
            return list == "profiles" ? source : Filter(source, request, "include_image_language");
        }
        return node.Kind switch
        {
            "person" => new JsonObject { ["profiles"] = Entries("profiles", "profile_path", null) },
            "episode" => new JsonObject { ["stills"] = Entries("stills", "still_path", null) },
            "season" => new JsonObject { ["posters"] = Entries("posters", "poster_path", "en") },
            _ => new JsonObject
            {
                ["backdrops"] = Entries("backdrops", "backdrop_path", null), ["logos"] = new JsonArray(),
                ["posters"] = Entries("posters", "poster_path", "en"),
            },
        };
    }

    /// <summary>Videos and images follow TMDB: with a language, only that language and those the include
    /// parameter names ("null" for none) are kept; without one, all are.</summary>
    private static JsonArray Filter(JsonNode? list, Request request, string includeParameter)
    {
        JsonArray items = list?.DeepClone().AsArray() ?? [];
        if (!request.Query.ContainsKey("language")) return items;
        var keep = (request.Query[includeParameter].FirstOrDefault() ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Append(request.Prefix).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return new JsonArray([.. items.Where(item => keep.Contains((string?)item!["iso_639_1"] ?? "null")).Select(item => item!.DeepClone())]);
    }

    private static JsonObject Translations(JsonObject data)
    {
        JsonObject Entry(string code, JsonObject texts)
        {
            var (region, english, native) = Languages.GetValueOrDefault(code, (code.ToUpperInvariant(), code, code));
            return new JsonObject { ["iso_3166_1"] = region, ["iso_639_1"] = code, ["name"] = native, ["english_name"] = english, ["data"] = texts };
        }
        var own = new JsonObject();
        foreach (string key in TextKeys.Where(data.ContainsKey)) own[key] = data[key]?.DeepClone();
        JsonArray list = [Entry("en", own)];
        foreach (var (code, texts) in data["translations"]?.AsObject() ?? [])
            list.Add(Entry(code, texts!.DeepClone().AsObject()));
        return new JsonObject { ["translations"] = list };
    }

    private static IEnumerable<KeyValuePair<string, string>> Certifications(JsonObject data) =>
        (data["certifications"]?.AsObject() ?? []).Select(pair => KeyValuePair.Create(pair.Key, (string?)pair.Value ?? ""));

    // ---- search ----

    private JsonObject? Search(string kind, Request request)
    {
        string[] kinds = kind switch
        {
            "movie" or "tv" or "person" or "collection" => [kind],
            "multi" => ["movie", "tv", "person"],
            _ => [],
        };
        if (kinds.Length == 0) return null;
        string? pageText = request.Query["page"].FirstOrDefault();
        int page = 1;
        if (pageText is not null && (!int.TryParse(pageText, out page) || page is < 1 or > 500))
            throw new StubError(400, 22, "Invalid page: Pages start at 1 and max at 500. They are expected to be an integer.");
        string query = request.Query["query"].FirstOrDefault() ?? "";
        string[] words = Words(query);
        string exact = string.Join(' ', words);
        bool adult = request.Query["include_adult"].FirstOrDefault() == "true";
        var found = kinds.SelectMany(item => _items[item].Select(data => (Kind: item, Data: data)))
            .Where(item => words.Length > 0 && (adult || item.Data["adult"]?.GetValue<bool>() != true))
            .Where(item => Names(item.Data).Any(name => Words(name) is var nameWords && words.All(word => nameWords.Any(part => part.StartsWith(word, StringComparison.Ordinal)))))
            .Where(item => kind == "multi" || YearMatches(item.Kind, item.Data, request.Query))
            .OrderByDescending(item => Names(item.Data).Any(name => string.Join(' ', Words(name)) == exact))
            .ThenByDescending(item => Number(item.Data, "popularity"))
            .ToList();
        return new JsonObject
        {
            ["page"] = page,
            ["results"] = new JsonArray([.. found.Skip((page - 1) * PageSize).Take(PageSize)
                .Select(item => Summary(item.Kind, item.Data, request.Prefix, kind == "multi"))]),
            ["total_pages"] = Math.Max(1, (found.Count + PageSize - 1) / PageSize),
            ["total_results"] = found.Count,
        };
    }

    /// <summary>The names a search matches: own, original, translated and alternative titles, other names.</summary>
    private static IEnumerable<string> Names(JsonObject data) =>
        new[] { "title", "name", "original_title", "original_name" }.Select(key => (string?)data[key])
            .Concat((data["translations"]?.AsObject() ?? []).SelectMany(pair => new[] { (string?)pair.Value?["title"], (string?)pair.Value?["name"] }))
            .Concat(Items(data, "alternative_titles").Select(item => (string?)item["title"]))
            .Concat(Items(data, "also_known_as", node => (string?)node))
            .OfType<string>();

    /// <summary>movie: year (any release) or primary_release_year; tv: first_air_date_year, or year (first air date or any episode).</summary>
    private static bool YearMatches(string kind, JsonObject data, IQueryCollection query)
    {
        static int? Year(string? date) => date is { Length: >= 4 } && int.TryParse(date[..4], out int year) ? year : null;
        static int? Wanted(IQueryCollection query, string key) => int.TryParse(query[key].FirstOrDefault(), out int year) ? year : null;
        int? first = Year((string?)(data["release_date"] ?? data["first_air_date"]));
        var (primaryKey, anyKey) = kind switch { "movie" => ("primary_release_year", "year"), "tv" => ("first_air_date_year", "year"), _ => ("", "") };
        if (Wanted(query, primaryKey) is int primary && primary != first) return false;
        if (Wanted(query, anyKey) is not int any) return true;
        return any == first || kind == "tv" && Items(data, "seasons").SelectMany(season => Items(season, "episodes"))
            .Any(episode => Year((string?)episode["air_date"]) == any);
    }

    /// <summary>Lower-case words without accents or punctuation, so "Café-Lumière" matches "cafe lumiere".</summary>
    private static string[] Words(string text)
    {
        var builder = new StringBuilder();
        foreach (char c in text.Replace("œ", "oe").Replace("Œ", "Oe").Replace("æ", "ae").Replace("Æ", "Ae").Replace("ß", "ss").Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            builder.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ');
        }
        return builder.ToString().Normalize(NormalizationForm.FormC).Split(' ', StringSplitOptions.RemoveEmptyEntries);
    }

    // ---- data helpers ----

    private void CollectImages(JsonNode? node, string key)
    {
        switch (node)
        {
            case JsonObject item:
                foreach (var (name, value) in item) CollectImages(value, name == "file_path" ? key : name);
                break;
            case JsonArray list:
                foreach (JsonNode? value in list) CollectImages(value, key);
                break;
            case JsonValue value when value.TryGetValue(out string? path) && path.StartsWith('/') &&
                                      (key.EndsWith("_path", StringComparison.Ordinal) || key is "posters" or "backdrops" or "stills" or "profiles"):
                _imageAspects[path] = key.StartsWith("backdrop", StringComparison.Ordinal) || key.StartsWith("still", StringComparison.Ordinal) ? 0.5625 : 1.5;
                break;
        }
    }

    private static IEnumerable<JsonObject> Items(JsonObject data, string key) => Items(data, key, node => node!.AsObject());

    private static IEnumerable<T> Items<T>(JsonObject data, string key, Func<JsonNode?, T> select) =>
        (data[key] as JsonArray ?? []).Select(select);

    private static int Int(JsonObject data, string key) => data[key] is JsonValue value && value.TryGetValue(out int number) ? number : 0;

    private static double Number(JsonObject data, string key) => data[key] is JsonValue value && value.TryGetValue(out double number) ? number : 0;

    private static JsonObject Add(JsonObject item, string key, string? value)
    {
        item[key] = value;
        return item;
    }
}
