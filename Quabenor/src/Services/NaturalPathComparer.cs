namespace FusePlayer.Services;

/// <summary>
/// Comparateur de chemins dans l'ordre naturel : les chemins se comparent
/// dossier par dossier, chaque nom dans l'ordre naturel des titres, de sorte
/// que « Saison 2\E10 » passe avant « Saison 10\E2 ».
/// </summary>
public sealed class NaturalPathComparer : IComparer<string?>
{
    public static NaturalPathComparer Instance { get; } = new();

    private static readonly char[] Separators = ['\\', '/'];

    private NaturalPathComparer()
    {
    }

    public int Compare(string? x, string? y)
    {
        if (ReferenceEquals(x, y)) return 0;
        if (x is null) return -1;
        if (y is null) return 1;

        // « \ » et « / » séparent de la même façon ; un chemin qui est le début
        // de l'autre passe en premier.
        var left = x.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
        var right = y.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
        for (var index = 0; index < Math.Min(left.Length, right.Length); index++)
        {
            var result = NaturalTextComparer.CompareText(left[index], right[index]);
            if (result != 0) return result;
        }
        var depth = left.Length.CompareTo(right.Length);
        return depth != 0 ? depth : StringComparer.Ordinal.Compare(x, y);
    }
}
