using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace FusePlayer.Services;

/// <summary>
/// Modèles de renommage : variables écrites %nom% ou {nom}, avec une largeur facultative ":000"
/// pour les numéros (saison, épisode, numéro absolu).
/// </summary>
internal static partial class MediaRenameService
{
    private static readonly Regex TokenPattern = new(@"%([^%{}:\r\n]+)(?::(0+))?%|\{([^%{}:\r\n]+)(?::(0+))?\}",
        RegexOptions.CultureInvariant);

    private static readonly string[] NumberKeys = ["saison", "episode", "numeroabsolu"];

    /// <summary>Variables whose text a batch may replace; the name, the extension and numbers may not.</summary>
    private static readonly string[] TextKeys =
        ["titre", "titreoriginal", "annee", "serie", "titreepisode", "edition", "version", "resolution", "langue"];

    private static readonly Dictionary<string, string> Aliases = new(StringComparer.Ordinal)
    {
        ["name"] = "nom", ["title"] = "titre", ["year"] = "annee", ["series"] = "serie",
        ["season"] = "saison", ["ext"] = "extension",
    };

    private static readonly char[] ReservedCharacters = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    /// <summary>Same spelling rules as the dialog: accents and case are ignored, %name% is %nom%.</summary>
    private static string TokenKey(string name)
    {
        var key = name.Trim().Replace("É", "E").Replace("é", "e").Replace("è", "e").Replace("â", "a")
            .ToLowerInvariant();
        return Aliases.GetValueOrDefault(key, key);
    }

    private static bool KnownKey(string key) =>
        key is "nom" or "extension" || NumberKeys.Contains(key) || TextKeys.Contains(key);

    internal static bool CanFormatNumber(string key) => NumberKeys.Contains(key);

    internal static bool CanCustomizeTokenText(string key) => TextKeys.Contains(key);

    /// <summary>Every variable of the pattern in order of appearance, repeated ones included.</summary>
    internal static IReadOnlyList<MediaRenameFormatToken> TemplateTokens(string? template) =>
        TokenPattern.Matches(template ?? "").Select(match => new MediaRenameFormatToken(
            TokenKey(match.Groups[1].Success ? match.Groups[1].Value : match.Groups[3].Value),
            match.Value,
            (match.Groups[2].Success ? match.Groups[2] : match.Groups[4]) is { Success: true } zeros
                ? zeros.Value.Length : null)).ToArray();

    /// <summary>Null when the pattern is usable, otherwise the message shown to the user.</summary>
    internal static string? ValidateTemplate(string? template)
    {
        if (string.IsNullOrWhiteSpace(template)) return "Le modèle est vide.";
        if (template.Length > 16384) return "Le modèle est trop long.";
        foreach (var token in TemplateTokens(template))
        {
            if (!KnownKey(token.Key)) return $"Variable inconnue : {token.Syntax}";
            if (token.Digits is { } digits && (!CanFormatNumber(token.Key) || digits > 12))
                return $"Format numérique invalide : {token.Syntax}";
        }
        var literal = TokenPattern.Replace(template, "");
        if (literal.IndexOfAny(['%', '{', '}']) >= 0) return "Une variable n’est pas fermée.";
        if (literal.IndexOfAny(ReservedCharacters) >= 0 || literal.Any(char.IsControl))
            return "Le modèle contient un caractère réservé.";
        return TemplateTokens(template).Any(token => token.Key != "extension")
            || literal.Trim().Trim('.').Length > 0 ? null : "Le modèle ne produit aucun nom.";
    }

    /// <summary>The pattern without its trailing extension variable and the dot before it.</summary>
    internal static string NameOnlyTemplate(string? template)
    {
        var text = template ?? "";
        var last = TokenPattern.Matches(text).LastOrDefault();
        if (last is null || last.Index + last.Length != text.Length
            || TokenKey(last.Groups[1].Success ? last.Groups[1].Value : last.Groups[3].Value) != "extension")
            return text;
        return text[..last.Index].TrimEnd('.');
    }

    internal static string TemplateFor(MediaRenamePreset preset) => preset switch
    {
        MediaRenamePreset.Series or MediaRenamePreset.AnimeSeasons =>
            "%série% - S%saison:00%E%épisode:00% - %titreepisode%.%extension%",
        MediaRenamePreset.AnimeAbsolute => "%série% - %numeroabsolu:000% - %titreepisode%.%extension%",
        MediaRenamePreset.Custom => "%nom%.%extension%",
        _ => "%titre% (%année%).%extension%",
    };

    /// <summary>Removes the inline width (":00") from every occurrence of one number variable.</summary>
    internal static string WithoutNumericFormat(string template, string key) =>
        TokenPattern.Replace(template, match =>
        {
            var token = TemplateTokens(match.Value)[0];
            if (token.Key != key || token.Digits is null) return match.Value;
            return Regex.Replace(match.Value, ":0+", "");
        });

    /// <summary>
    /// A label goes before an automatic number; empty or missing means the number alone. At most
    /// 64 characters, no reserved character and no variable.
    /// </summary>
    internal static bool ValidNumberPrefix(string key, string? prefix) =>
        CanFormatNumber(key) && (prefix is null || (prefix.Length <= 64
            && prefix.IndexOfAny(ReservedCharacters) < 0 && prefix.IndexOfAny(['%', '{', '}']) < 0
            && !prefix.Any(char.IsControl)));

    /// <summary>
    /// Writes the editor's labels and widths into the pattern that is stored: with prefix "S" and
    /// 2 digits, %saison% becomes S%saison:00%. An inline width already present is kept.
    /// </summary>
    internal static string CaptureNumberPresentation(string editorPattern,
        Dictionary<string, int> digits, Dictionary<string, string> prefixes)
    {
        foreach (var pair in prefixes)
            if (!ValidNumberPrefix(pair.Key, pair.Value))
                throw new ArgumentException("Le libellé doit contenir au maximum 64 caractères, sans caractère réservé ni variable.");
        return TokenPattern.Replace(editorPattern, match =>
        {
            var token = TemplateTokens(match.Value)[0];
            if (!CanFormatNumber(token.Key)) return match.Value;
            var syntax = match.Value;
            if (token.Digits is null && digits.TryGetValue(token.Key, out var width) && width is >= 1 and <= 12)
                syntax = syntax[..^1] + ":" + new string('0', width) + syntax[^1];
            return prefixes.GetValueOrDefault(token.Key, "") + syntax;
        });
    }

    /// <summary>The file's own value for one variable, as shown before any batch override.</summary>
    internal static string TemplateValue(MediaRenameCandidate candidate, string key)
    {
        static string Number(int? value) => value?.ToString(CultureInfo.InvariantCulture) ?? "";
        var name = Path.GetFileName(candidate.Path.TrimEnd('\\', '/'));
        return TokenKey(key) switch
        {
            "nom" => candidate.IsDirectory ? name : Path.GetFileNameWithoutExtension(name),
            "extension" => candidate.IsDirectory ? "" : Path.GetExtension(name).TrimStart('.'),
            "titre" => candidate.Title,
            "titreoriginal" => candidate.OriginalTitle ?? "",
            "annee" => candidate.Year ?? "",
            "serie" => candidate.Series ?? "",
            "saison" => Number(candidate.Season),
            "episode" => candidate.EpisodeEnd is { } end && end != candidate.Episode
                ? Number(candidate.Episode) + "-" + Number(end) : Number(candidate.Episode),
            "titreepisode" => candidate.EpisodeTitle ?? "",
            "numeroabsolu" => Number(candidate.AbsoluteNumber),
            "edition" => candidate.Edition ?? "",
            "version" => candidate.Version ?? "",
            "resolution" => candidate.Resolution ?? "",
            "langue" => candidate.Language ?? "",
            _ => "",
        };
    }

    /// <summary>
    /// Fills the pattern for one file. Batch overrides replace text variables; numbers take their
    /// inline width, else the batch width, and the batch label before them. An empty number drops
    /// its label too.
    /// </summary>
    private static string RenderTemplate(MediaRenameCandidate candidate, MediaRenameOptions options)
    {
        return TokenPattern.Replace(options.Template, match =>
        {
            var token = TemplateTokens(match.Value)[0];
            if (CanCustomizeTokenText(token.Key)
                && options.TokenTextOverrides?.GetValueOrDefault(token.Key) is { } custom)
                return custom;
            var value = TemplateValue(candidate, token.Key);
            if (!CanFormatNumber(token.Key) || value.Length == 0) return value;
            var width = token.Digits ?? options.TokenNumberDigits?.GetValueOrDefault(token.Key) ?? 0;
            var formatted = string.Join("-", value.Split('-').Select(part =>
                int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var number) && width > 0
                    ? number.ToString(new string('0', width), CultureInfo.InvariantCulture) : part));
            return (options.TokenNumberPrefixes?.GetValueOrDefault(token.Key) ?? "") + formatted;
        });
    }

    /// <summary>
    /// Reserved characters become spaces, empty brackets and dangling " - " left by empty values go,
    /// runs of spaces shrink to one, and the ends lose dots and spaces.
    /// </summary>
    private static string CleanName(string name)
    {
        var builder = new StringBuilder(name.Length);
        foreach (var character in name)
            builder.Append(Array.IndexOf(ReservedCharacters, character) >= 0 || char.IsControl(character) ? ' ' : character);
        var text = Regex.Replace(builder.ToString(), @"\(\s*\)|\[\s*\]", "");
        text = Regex.Replace(text, @"^(\s*-\s*)+|(\s*-\s*)+$", "");
        return Regex.Replace(text, " {2,}", " ").Trim().TrimEnd('.').Trim();
    }
}
