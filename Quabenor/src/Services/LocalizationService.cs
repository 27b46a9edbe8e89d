using System.Globalization;
using System.Text.Json;

namespace FusePlayer.Services;

/// <summary>
/// Interface text. The code writes its French text in place (Get, Format) or names it by a key
/// (GetKey, FormatKey) whose French text stands in Localization/keys.fr.json, embedded in the
/// assembly; either is the source text. A translation for the current language replaces it where
/// one exists; otherwise the source text is shown. This part builds without WPF;
/// applying text to elements stands in LocalizationService.Wpf.cs.
/// </summary>
internal static partial class LocalizationService
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, string> Translations = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, string> KeyTexts = LoadKeyTexts();
    private static string _currentLanguage = "en";
    private static CultureInfo _currentCulture = CultureInfo.GetCultureInfo("en");

    /// <summary>
    /// Raised after the interface language has changed.
    /// </summary>
    public static event EventHandler? LanguageChanged;

    public static string CurrentLanguage => Volatile.Read(ref _currentLanguage);

    /// <summary>
    /// Dates and numbers shown in the interface follow the interface language.
    /// </summary>
    public static CultureInfo CurrentCulture => Volatile.Read(ref _currentCulture);

    /// <summary>
    /// Switches the interface language. The translations given replace those of the previous
    /// language; with none, every text is shown as written in the code. Nothing is raised when the
    /// language stays the same.
    /// </summary>
    public static void SetLanguage(string code, IReadOnlyDictionary<string, string>? translations = null)
    {
        var language = string.IsNullOrWhiteSpace(code) ? "en" : code.Trim();
        bool changed;
        lock (Gate)
        {
            Translations.Clear();
            foreach (var (source, text) in translations ?? new Dictionary<string, string>())
                Translations[source] = text;
            changed = !string.Equals(_currentLanguage, language, StringComparison.OrdinalIgnoreCase);
            Volatile.Write(ref _currentCulture, CultureInfo.GetCultureInfo(language));
            Volatile.Write(ref _currentLanguage, language);
        }
        if (changed) LanguageChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// The text for the current language of a French text written in the code.
    /// </summary>
    public static string Get(string text) => Translate(text);

    /// <summary>
    /// The text for the current language of a named text: its translation, else its French text,
    /// else the key itself.
    /// </summary>
    public static string GetKey(string key) => Translate(key);

    public static string Format(string text, params object?[] args)
        => string.Format(CurrentCulture, Get(text), args);

    public static string FormatKey(string key, params object?[] args)
        => string.Format(CurrentCulture, GetKey(key), args);

    private static string Translate(string? source)
    {
        if (string.IsNullOrEmpty(source)) return source ?? "";
        lock (Gate)
            return Translations.TryGetValue(source, out var text) ? text
                : KeyTexts.TryGetValue(source, out var french) ? french : source;
    }

    /// <summary>
    /// The translations a language ships, for SetLanguage: Localization/{code}.json (French text
    /// written in the code → text) and Localization/keys.{code}.json (key → text), embedded in the
    /// assembly. A language without them is shown in the source text.
    /// </summary>
    public static Dictionary<string, string> LoadTranslations(string code)
    {
        var translations = ReadTexts(code) ?? new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, text) in ReadTexts("keys." + code) ?? [])
            translations[key] = text;
        return translations;
    }

    private static Dictionary<string, string> LoadKeyTexts()
        => ReadTexts("keys.fr") ?? throw new InvalidOperationException("Localization/keys.fr.json is missing from the assembly.");

    private static Dictionary<string, string>? ReadTexts(string name)
    {
        using var stream = typeof(LocalizationService).Assembly.GetManifestResourceStream($"Quabenor.Localization.{name}.json");
        return stream is null ? null : JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
    }
}
