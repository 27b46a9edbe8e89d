using System.Globalization;

namespace FusePlayer.Services;

/// <summary>
/// Comparateur de titres pour l'affichage des librairies : l'ordre naturel
/// fait passer « 2 » avant « 10 ».
/// </summary>
public sealed class NaturalTextComparer : IComparer<string?>
{
    public static NaturalTextComparer Instance { get; } = new();

    private static readonly CompareInfo InvariantCompareInfo =
        CultureInfo.InvariantCulture.CompareInfo;

    // Les graphies d'un même titre diffèrent souvent par la casse ou les
    // accents (« Arrivée » / « Arrivee ») : la comparaison principale les ignore.
    private const CompareOptions PrimaryOptions =
        CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;

    private NaturalTextComparer()
    {
    }

    public int Compare(string? x, string? y) => CompareText(x, y);

    /// <summary>
    /// Compare deux titres dans l'ordre naturel, puis départage les graphies
    /// équivalentes par ordre ordinal afin de garder un tri stable.
    /// </summary>
    public static int CompareText(string? left, string? right)
    {
        if (ReferenceEquals(left, right)) return 0;
        // Null sorts before any string.
        if (left is null) return -1;
        if (right is null) return 1;

        var primary = CompareNaturalPrimary(left, right);
        // Ties such as "Arrivée" and "Arrivee", or "007" and "7", are broken ordinally, so only
        // identical strings compare as 0.
        return primary != 0
            ? primary
            : StringComparer.Ordinal.Compare(left, right);
    }

    /// <summary>
    /// Compare par blocs : les séries de chiffres, sans zéros non significatifs,
    /// se comparent par longueur puis par valeur ; le texte se compare sans
    /// tenir compte de la casse ni des accents.
    /// </summary>
    private static int CompareNaturalPrimary(string left, string right)
    {
        var leftIndex = 0;
        var rightIndex = 0;

        while (leftIndex < left.Length && rightIndex < right.Length)
        {
            var leftDigit = char.IsDigit(left[leftIndex]);
            var rightDigit = char.IsDigit(right[rightIndex]);

            if (leftDigit && rightDigit)
            {
                var leftStart = leftIndex;
                var rightStart = rightIndex;
                while (leftIndex < left.Length && char.IsDigit(left[leftIndex]))
                    leftIndex++;
                while (rightIndex < right.Length && char.IsDigit(right[rightIndex]))
                    rightIndex++;

                // Leading zeros are dropped and the longer digit run is the larger number, so "10"
                // follows "9" without parsing and without overflow, whatever the run length.
                var leftDigits = left[leftStart..leftIndex].TrimStart('0');
                var rightDigits = right[rightStart..rightIndex].TrimStart('0');
                if (leftDigits.Length != rightDigits.Length)
                    return leftDigits.Length.CompareTo(rightDigits.Length);

                var numeric = string.CompareOrdinal(leftDigits, rightDigits);
                if (numeric != 0)
                    return numeric;
                continue;
            }

            // When only one side is at a digit, its text run is empty and compares before the
            // other side's text.
            var textStart = leftIndex;
            var rightTextStart = rightIndex;
            while (leftIndex < left.Length && !char.IsDigit(left[leftIndex]))
                leftIndex++;
            while (rightIndex < right.Length && !char.IsDigit(right[rightIndex]))
                rightIndex++;

            var textResult = InvariantCompareInfo.Compare(
                left[textStart..leftIndex],
                right[rightTextStart..rightIndex],
                CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);
            if (textResult != 0)
                return textResult;
        }

        // When one string runs out, the one with characters left sorts later: "Alien" comes before
        // "Alien 3".
        return (left.Length - leftIndex).CompareTo(right.Length - rightIndex);
    }
}
