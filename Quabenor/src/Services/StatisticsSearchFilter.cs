/*
 * Caches tokenized search text for statistics rows per table and ranks how well each row matches
 * the current query in the active table. A companion comparer sorts rows by that rank, then by a
 * chosen column, then by original position. PrepareRows must run for a table's rows before
 * matching; while a query is active, a row that was never prepared counts as a non-match.
 */
using System.Collections;
using System.Globalization;
using FusePlayer.Models;

namespace FusePlayer.Services;

internal sealed class StatisticsSearchFilter
{
    /// <summary>
    /// Per table, the tokenized words of each row, keyed by row name with ordinal comparison.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, SearchText>> _documents = [];
    /// <summary>
    /// Culture name each table's cache was built with; a different culture forces every entry to be
    /// rebuilt.
    /// </summary>
    private readonly Dictionary<string, string> _documentCultures = [];

    internal string ActiveTable { get; private set; } = "";
    internal string Query { get; private set; } = "";
    private string[] _terms = [];
    /// <summary>
    /// A query that yields no tokens counts as no query, so every row matches with rank 0.
    /// </summary>
    internal bool HasQuery => _terms.Length != 0;

    internal void SelectTable(string table, bool clearQuery)
    {
        ActiveTable = table;
        if (clearQuery) SetQuery("");
    }

    internal void SetQuery(string query)
    {
        Query = query;
        _terms = SearchTokens.From(query);
    }

    internal void PrepareRows(string table, IReadOnlyList<StatisticsRow> rows, CultureInfo culture)
    {
        // Cached words are reused only for the same culture, because date texts depend on it. Rows
        // absent from the new list are dropped because the table's dictionary is replaced.
        var previous = _documentCultures.GetValueOrDefault(table) == culture.Name
            ? _documents.GetValueOrDefault(table)
            : null;
        var prepared = new Dictionary<string, SearchText>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            // When names repeat, the first row's entry is kept.
            if (!prepared.ContainsKey(row.Name))
                prepared[row.Name] = previous != null && previous.TryGetValue(row.Name, out var cached)
                    ? cached
                    : Document(table, row.Name, culture);
        }
        _documents[table] = prepared;
        _documentCultures[table] = culture.Name;
    }

    /// <summary>
    /// Rows in a table other than the active one always pass, as do all rows when there is no
    /// query.
    /// </summary>
    internal bool Matches(string table, StatisticsRow row)
        => !HasQuery || table != ActiveTable || MatchPriority(table, row) < int.MaxValue;

    internal int MatchPriority(string table, StatisticsRow row)
    {
        if (!HasQuery || table != ActiveTable) return 0;
        if (!_documents.TryGetValue(table, out var documents) || !documents.TryGetValue(row.Name, out var document))
            return int.MaxValue;
        // MatchStart 0 gives rank 0, any positive start gives rank 1, and a negative result gives
        // int.MaxValue, which means no match. For example, a start of 2 ranks 1.
        var start = SearchTokens.MatchStart(document.Words, _terms);
        return start == 0 ? 0 : start > 0 ? 1 : int.MaxValue;
    }

    private static SearchText Document(string table, string name, CultureInfo culture)
    {
        var text = name;
        // Evolution rows also become searchable by their period, written in several date formats
        // in both the given culture and the invariant culture.
        if (table.StartsWith("evolution.", StringComparison.Ordinal))
        {
            // The throwaway row only reuses PeriodStart parsing of the name; if the name does not
            // parse, only the name itself is searchable.
            var period = new StatisticsRow(name, 0, 0).PeriodStart;
            if (period is { } date)
            {
                // Any evolution table other than year or month uses the day formats.
                var formats = table switch
                {
                    "evolution.year" => new[] { "yyyy" },
                    "evolution.month" => new[] { "yyyy-MM", "MM/yyyy", "MMMM yyyy", "MMM yyyy" },
                    _ => new[] { "yyyy-MM-dd", "d", "D", "dd MMMM yyyy", "dd MMM yyyy" }
                };
                // Each format adds two strings, so a day row gains ten date texts and a year row
                // two.
                text += " " + string.Join(' ', formats.SelectMany(format => new[]
                {
                    date.ToString(format, culture),
                    date.ToString(format, CultureInfo.InvariantCulture)
                }));
            }
        }
        return new SearchText(SearchTokens.From(text));
    }

    private sealed record SearchText(string[] Words);
}

/// <summary>
/// Orders rows by match rank in the "actors" table, then by the selected column, then by position
/// in the source list, so rows that tie keep their source order.
/// </summary>
internal sealed class StatisticsSearchRowComparer : IComparer
{
    private readonly StatisticsSearchFilter _search;
    private readonly string _member;
    private readonly bool _descending;
    private readonly StringComparer _names;
    /// <summary>
    /// Keyed by instance, not value; a row missing from the source falls back to index 0.
    /// </summary>
    private readonly Dictionary<StatisticsRow, int> _sourceOrder = new(ReferenceEqualityComparer.Instance);

    internal StatisticsSearchRowComparer(
        StatisticsSearchFilter search,
        string member,
        bool descending,
        CultureInfo culture,
        IReadOnlyList<StatisticsRow> source)
    {
        _search = search;
        _member = member;
        _descending = descending;
        _names = StringComparer.Create(culture, ignoreCase: false);
        // TryAdd keeps the first index when the same instance appears twice.
        for (var index = 0; index < source.Count; index++) _sourceOrder.TryAdd(source[index], index);
    }

    public int Compare(object? x, object? y)
    {
        // Anything that is not a row compares as equal.
        if (x is not StatisticsRow a || y is not StatisticsRow b) return 0;
        // In actor search scope, matches starting at the first word always precede
        // later matches. The selected sort orders only within each group.
        var matchOrder = _search.MatchPriority("actors", a).CompareTo(_search.MatchPriority("actors", b));
        if (matchOrder != 0) return matchOrder;
        // Swapping the arguments reverses only the column order; rank and source order stay
        // ascending.
        var comparison = _descending ? CompareValue(b, a) : CompareValue(a, b);
        return comparison != 0 ? comparison : _sourceOrder.GetValueOrDefault(a).CompareTo(
            _sourceOrder.GetValueOrDefault(b));
    }

    /// <summary>
    /// An unknown member falls back to a case-sensitive name comparison for the culture;
    /// Nullable.Compare puts a missing period before any date.
    /// </summary>
    private int CompareValue(StatisticsRow a, StatisticsRow b) => _member switch
    {
        "Milliseconds" => a.Milliseconds.CompareTo(b.Milliseconds),
        "Count" => a.Count.CompareTo(b.Count),
        "Percentage" => a.Percentage.CompareTo(b.Percentage),
        "PeriodStart" => Nullable.Compare(a.PeriodStart, b.PeriodStart),
        _ => _names.Compare(a.Name, b.Name)
    };
}
