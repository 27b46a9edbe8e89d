/*
 * Defines the records the rename dialog shows, and turns the template editor's state into checked
 * inputs for renaming. PreviewLine wraps a rename row, sometimes with one member of a renamed
 * folder, and works out each shown column from them. The three Template methods read the current
 * pattern and the stored prefixes, digit counts and text overrides. When a value is rejected, they
 * throw ArgumentException naming the variable's label. Checks run only while the "template" toggle
 * is on, unless the caller asks for them anyway.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using FusePlayer.Services;
using Microsoft.Win32;

namespace FusePlayer.Dialogs;

/// <summary>
/// WPF rename workflow with live preview.
/// </summary>
internal sealed partial class RenameManagerDialog : Window
{
    /// <summary>
    /// One pattern variable the user can insert; Key is the value the template methods look up to
    /// find the Label used in error messages.
    /// </summary>
    private sealed record FormatVariable(
        string Key,
        string Syntax,
        string Label,
        string Description);

    private sealed record FormatFamily(string Key, string Name)
    {
        /// <summary>
        /// Shows the localized family name instead of the record's default text.
        /// </summary>
        public override string ToString() => RenameManagerDialog.L(Name);
    }

    /// <summary>
    /// A preview line: without Member it is the rename operation itself, and with Member it is a
    /// file or subfolder carried along inside a renamed folder.
    /// </summary>
    private sealed record PreviewLine(MediaRenameRow Row, FusePlayer.Services.MediaRenameFolderMember? Member = null)
    {
        public bool IsOperation => Member is null;
        /// <summary>
        /// Only operation lines whose source still exists can be toggled; folder members follow
        /// their folder.
        /// </summary>
        public bool CanInclude => IsOperation && !Row.Source.MissingSource;
        public string SourcePath => Member?.SourcePath ?? Row.CurrentPath;
        public string Before => Path.GetFileName(SourcePath);
        /// <summary>
        /// An excluded operation has no target, so After then shows a dash instead of a file name.
        /// </summary>
        public string TargetPath => Member?.DestinationPath ?? (Row.Included ? Row.ProposedPath : "");
        public string After => TargetPath.Length > 0 ? Path.GetFileName(TargetPath) : "—";
        public string Kind => Member is null ? Row.Kind : RenameManagerDialog.L(Member.IsDirectory ? "Sous-dossier inclus" : "Fichier du dossier");
        public string Sequence => IsOperation ? Row.Order.ToString(CultureInfo.CurrentCulture) : "—";
        /// <summary>
        /// Only series sources with a season of zero or more show it, padded to two digits, so
        /// season 3 reads "03"; a missing or negative season shows a dash.
        /// </summary>
        public string Season => RenameManagerDialog.IsSeriesSource(Row.Source)
            && Row.Source.Season is int season
            && season >= 0
            ? season.ToString("D2", CultureInfo.CurrentCulture)
            : "—";
        public bool Included => Row.Included;
        /// <summary>
        /// A missing source takes priority over inclusion, so such lines read as excluded whatever
        /// Included holds.
        /// </summary>
        public string Status => Row.Source.MissingSource
            ? RenameManagerDialog.L("Fichier introuvable — exclu")
            : Row.Included
                ? Member is null ? Row.StatusLabel : RenameManagerDialog.L("Suit le dossier")
                : RenameManagerDialog.L("Exclu");
        /// <summary>
        /// Flags included operations with a present source that cannot be applied, unless the row's
        /// status is "Inchangé" or empty.
        /// </summary>
        public bool HasError => IsOperation && !Row.Source.MissingSource && Row.Included && !Row.CanApply && Row.Status is not ("Inchangé" or "");
    }

    private sealed record PresetChoice(
        MediaRenamePreset Value,
        string Name,
        string? Id = null,
        string? Pattern = null,
        MediaRenameTemplatePresentation? Presentation = null)
    {
        /// <summary>
        /// Uses only the preset name as its text.
        /// </summary>
        public override string ToString() => Name;
    }

    #pragma warning disable CA1416
    /// <summary>
    /// Keys here must match the token keys found in the pattern exactly, because error messages
    /// look up labels by key.
    /// </summary>
    private static readonly FormatVariable[] FormatVariables =
    [
        new("nom", "%nom%", "Nom actuel", "Nom du fichier sans son extension. L’alias %name% est aussi accepté."),
        new("titre", "%titre%", "Titre", "Titre du média disponible dans ses métadonnées."),
        new("titreoriginal", "%titreoriginal%", "Titre original", "Titre original renseigné dans la fiche."),
        new("annee", "%année%", "Année", "Année disponible dans la fiche ou reconnue dans le nom du fichier."),
        new("serie", "%série%", "Série", "Nom de la série. Un texte personnalisé change seulement le nom proposé pour ce lot."),
        new("saison", "%saison%", "Saison", "Le champ Saison change le texte devant le numéro automatique : S, Saison ou rien. Chiffres règle les zéros ; les spéciaux restent en saison 00."),
        new("episode", "%épisode%", "Épisode", "Le champ Épisode change le texte devant le numéro automatique : E, É ou rien. Chiffres règle les zéros ; le numéro réel n’est jamais modifié."),
        new("titreepisode", "%titreepisode%", "Titre de l’épisode", "Titre de l’épisode renseigné dans la fiche."),
        new("numeroabsolu", "%numeroabsolu%", "Numéro absolu", "Numéro absolu connu. Il n’est jamais inventé à partir de la position du fichier."),
        new("edition", "%edition%", "Édition", "Édition ou montage renseigné."),
        new("version", "%version%", "Version", "Version renseignée."),
        new("resolution", "%resolution%", "Résolution", "Résolution disponible, par exemple 1080p."),
        new("langue", "%langue%", "Langue", "Langue disponible dans les métadonnées ou le nom du fichier."),
    ];

    private Dictionary<string, string> TemplateNumberPrefixes(bool validateInactive = false)
    {
        // Case-insensitive set of the keys in the current pattern whose numbers can be formatted.
        var used = MediaRenameService.TemplateTokens(Value("pattern"))
            .Where(token => MediaRenameService.CanFormatNumber(token.Key))
            .Select(token => token.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Prefixes stored for tokens that are not in the pattern are left out of the result, while
        // the stored dictionary keeps them.
        var used_ = _templateNumberPrefixes
            .Where(pair => used.Contains(pair.Key))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        if (On("template") || validateInactive)
        {
            foreach (var key in used)
            {
                // A used token with no stored prefix is checked with null.
                if (!MediaRenameService.ValidNumberPrefix(
                    key,
                    used_.GetValueOrDefault(key)))
                {
                    throw new ArgumentException($"{L(FormatVariables.First(item => item.Key == key).Label)} : " +
                        L("Le libellé doit contenir au maximum 64 caractères, sans caractère réservé ni variable."));
                }
            }
        }
        return used_;
    }

    private Dictionary<string, int> TemplateNumberPresentation(bool validateInactive = false)
    {
        // Works on a copy, so parsed field values never change the stored digits.
        var digits = new Dictionary<string, int>(_templateNumberDigits, StringComparer.OrdinalIgnoreCase);
        if (!On("template") && !validateInactive)
        {
            return digits;
        }
        foreach (var (key, field) in _templateFields)
        {
            if (field.Digits is not null)
            {
                // NumberStyles.None rejects signs, spaces and separators, so "3" passes while " 3"
                // or "+3" fails; accepted values run from 1 to 12.
                if (!int.TryParse(
                        field.Digits.Text,
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out var value)
                    || value is < 1 or > 12)
                {
                    throw new ArgumentException($"{L(FormatVariables.First(item => item.Key == key).Label)} : " +
                        L("Chiffres doit être compris entre 1 et 12."));
                }
                digits[key] = value;
            }
        }
        return digits;
    }
    private Dictionary<string, string> TemplateValueOverrides()
    {
        // Only overrides whose key has a template field are checked; the others are copied
        // unchecked.
        if (On("template"))
        {
            foreach (var (key, field) in _templateFields)
            {
                // Rejects blank text, invalid file-name characters, braces, and a trailing space
                // or dot.
                if (_tokenTextOverrides.TryGetValue(key, out var value)
                    && (string.IsNullOrWhiteSpace(value)
                        || value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                        || value.IndexOfAny(['{', '}']) >= 0
                        || value.EndsWith(' ')
                        || value.EndsWith('.')))
                {
                    throw new ArgumentException($"{L(FormatVariables.First(item => item.Key == key).Label)} : " +
                        L("Saisissez un nom valide, sans extension ni caractère réservé."));
                }
            }
        }
        // Returns a new case-insensitive dictionary, so changes made to it by callers do not reach
        // the stored overrides.
        return new Dictionary<string, string>(_tokenTextOverrides, StringComparer.OrdinalIgnoreCase);
    }


    /// <summary>
    /// Keeps directories when the "folders" toggle is checked and files otherwise; a missing toggle
    /// counts as unchecked, and associated items never match.
    /// </summary>
    private bool MatchesFolderScope(MediaRenameCandidate item) => item.IsDirectory == (_toggles.GetValueOrDefault("folders")?.IsChecked == true) && !item.IsAssociated;
    #pragma warning restore CA1416
}
