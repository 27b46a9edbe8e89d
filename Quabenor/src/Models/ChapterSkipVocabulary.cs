/*
 * Holds the built-in chapter names that mark intro, recap, credits and protected-scene chapters,
 * grouped into per-language packs. Pack and Rules build every pack once into the static Packs
 * table, and the other members only read it. The shared pack always goes with French and English:
 * in Defaults, in ImportableNames and in IsInLanguage. Codes from outside should pass through
 * NormalizeLanguage first, because IsInLanguage compares codes exactly.
 */
namespace FusePlayer.Models;

internal static class ChapterSkipVocabulary
{
    internal const string Shared = "*";
    internal const string Unclassified = "";
    internal const string French = "fr";
    internal const string English = "en";
    internal const string Spanish = "es";
    internal const string Italian = "it";
    internal const string Japanese = "ja";

    /// <summary>
    /// Shared, French and English rules only; the other packs are never defaults.
    /// </summary>
    internal static IEnumerable<ChapterSkipName> Defaults =>
        Packs[Shared].Concat(Packs[French]).Concat(Packs[English]);

    /// <summary>
    /// An unknown code gives an empty list rather than throwing. Lookups ignore case because Packs
    /// uses an ordinal case-insensitive comparer.
    /// </summary>
    internal static IReadOnlyList<ChapterSkipName> GetPack(string language) =>
        Packs.GetValueOrDefault(language) ?? [];

    internal static IEnumerable<ChapterSkipName> ImportableNames(string language) =>
        language is French or English
            ? Packs[Shared].Concat(GetPack(language))
            : GetPack(language);

    /// <summary>
    /// Trims and lowercases, then accepts only the known codes, the shared marker or the
    /// unclassified code; anything else gives null. For example, " FR " gives "fr" and "de" gives
    /// null.
    /// </summary>
    internal static string? NormalizeLanguage(string? language)
    {
        var value = language?.Trim().ToLowerInvariant();
        return value is Shared or French or English or Spanish or Italian or Japanese or Unclassified
            ? value
            : null;
    }

    /// <summary>
    /// Keeps a rule's language only when that pack holds a rule of the same kind with the same
    /// name, ignoring case; otherwise the rule becomes unclassified. For example, a recap named
    /// "Recap" tagged "EN" stays "en", but tagged "fr" it becomes "", because the French pack
    /// spells it differently.
    /// </summary>
    internal static string StoredLanguage(ChapterSkipName name)
    {
        var normalized = NormalizeLanguage(name.Language);
        return normalized is not null &&
               !GetPack(normalized).Any(rule => rule.Kind == name.Kind &&
                                            rule.Name.Equals(name.Name, StringComparison.OrdinalIgnoreCase))
            ? Unclassified
            : normalized!;
    }

    /// <summary>
    /// Only intro and credits names from the default packs count, so "credits" matches and "Recap"
    /// does not.
    /// </summary>
    internal static bool IsDefaultProtectedName(string name) =>
        Defaults.Any(rule => rule.Kind is ChapterSkipKind.Intro or ChapterSkipKind.Credits &&
                             rule.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A rule with no language counts as unclassified, and shared rules also belong to French and
    /// English.
    /// </summary>
    internal static bool IsInLanguage(ChapterSkipName rule, string language)
    {
        var from = rule.Language ?? Unclassified;
        return from == language ||
               from == Shared && language is French or English;
    }

    /// <summary>
    /// Emits intros, recaps, credits, then protected scenes, each built by Rules with the third
    /// constructor argument true.
    /// </summary>
    private static IReadOnlyList<ChapterSkipName> Pack(string language, string[] intros,
        string[] recaps, string[] credits, string[] scenes) => Rules(intros,
            ChapterSkipKind.Intro, language)
        .Concat(Rules(recaps, ChapterSkipKind.Recap, language))
        .Concat(Rules(credits, ChapterSkipKind.Credits, language))
        .Concat(Rules(scenes, ChapterSkipKind.ProtectedScene, language)).ToArray();

    private static IEnumerable<ChapterSkipName> Rules(
        string[] names, ChapterSkipKind kind, string language) =>
        names.Select(name => new ChapterSkipName(name, kind, true, language));

    internal static IReadOnlyList<string> ImportLanguages { get; } =
        [French, English, Spanish, Japanese];

    private static readonly IReadOnlyDictionary<string, IReadOnlyList<ChapterSkipName>> Packs =
        new Dictionary<string, IReadOnlyList<ChapterSkipName>>(StringComparer.OrdinalIgnoreCase)
        {
            [Shared] = Pack(Shared, ["Intro", "Introduction"], [], [], []),
            [French] = Pack(French,
                ["Générique d'ouverture", "Générique de début"],
                ["Récapitulatif", "Récap", "Précédemment"],
                ["Générique de fin", "Crédits de fin"],
                ["Scène bonus", "Scène post-générique", "Scène protégée"]),
            [English] =
            [
                .. Pack(English,
                    ["Opening", "Opening Credits", "Open Credit Start"],
                    ["Recap", "Previously On"],
                    ["Ending", "End Credits", "End Credit", "Credits"],
                    ["Bonus Scene", "Mid-Credits Scene", "Post-Credits Scene", "Protected Scene"]),
                new ChapterSkipName("OP", ChapterSkipKind.Intro, false, English)
            ],
            [Spanish] = Pack(Spanish,
                ["Introducción", "Créditos iniciales"],
                ["Resumen", "Anteriormente"],
                ["Créditos finales", "Créditos de cierre"],
                ["Escena extra", "Escena poscréditos", "Escena postcréditos"]),
            [Japanese] = Pack(Japanese,
                ["オープニング", "オープニングクレジット"],
                ["前回のあらすじ"],
                ["エンディング", "エンドクレジット", "スタッフロール"],
                ["ポストクレジットシーン", "エンドクレジット後のシーン", "おまけシーン"]),
            [Italian] = Pack(Italian,
                ["Introduzione", "Sigla iniziale"],
                ["Riepilogo", "Nelle puntate precedenti"],
                ["Sigla finale", "Titoli di coda"],
                ["Scena extra", "Scena dopo i titoli di coda"])
        };
}
