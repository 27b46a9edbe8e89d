/*
 * Holds immutable settings for a bulk rename, plus one planned move of a file or folder, with no
 * logic of its own. Properties are init-only, so a changed copy is made with a record
 * with-expression. A move whose ExpectedLength and ExpectedWrittenTicks are omitted gets -1 and 0.
 */
using System.Collections.Generic;

namespace FusePlayer.Services;

// ============================================================================
// Renommage de masse — modèles
// ============================================================================
// Aucune logique métier/UI ici : de simples enregistrements immuables.

/// <summary>
/// Options de renommage.
/// </summary>
internal sealed record MediaRenameOptions
{
    /// <summary>
    /// Template defaults to the {Titre}.{Extension} token pattern and Root to an empty string,
    /// while CommonDestination stays null unless set.
    /// </summary>
    public bool UseTemplate { get; init; } = true;
    public string Template { get; init; } = @"{Titre}.{Extension}";
    public string Root { get; init; } = "";
    public string? CommonDestination { get; init; }
    /// <summary>
    /// KeepLocation defaults to true, and FoldersOnly and IncludeSubtitles default to false.
    /// </summary>
    public bool KeepLocation { get; init; } = true;
    public bool FoldersOnly { get; init; }
    public bool IncludeSubtitles { get; init; }

    // Numérotation
    public int Order { get; init; }
    /// <summary>
    /// Numbering is off by default, with start 1, step 1, two digits, a reset per folder and the
    /// "%name% - %num%" pattern.
    /// </summary>
    public bool Numbering { get; init; }
    public int Start { get; init; } = 1;
    public int Increment { get; init; } = 1;
    public int Digits { get; init; } = 2;
    public bool ResetPerFolder { get; init; } = true;
    public string NumberPattern { get; init; } = "%name% - %num%";
    public string? NumberNameOverride { get; init; }
    /// <summary>
    /// The three token dictionaries stay null unless supplied, so code reading them has to allow
    /// for null as well as a missing key.
    /// </summary>
    public IReadOnlyDictionary<string, string>? TokenTextOverrides { get; init; }
    public IReadOnlyDictionary<string, int>? TokenNumberDigits { get; init; }
    public IReadOnlyDictionary<string, string>? TokenNumberPrefixes { get; init; }

    // ---- Passe 3 ----
    public string Prefix { get; init; } = "";
    /// <summary>
    /// Prefix, Suffix, Find and Replacement default to empty strings rather than null.
    /// </summary>
    public string Suffix { get; init; } = "";
    public bool Replace { get; init; }
    public bool Regex { get; init; }
    public string Find { get; init; } = "";
    public string Replacement { get; init; } = "";

    // ---- Passe 6 — Supprimer ----
    public bool Delete { get; init; }
    /// <summary>
    /// Deletion is off by default, with position 0, count 1, mode 0 and an empty marker.
    /// </summary>
    public int DeletePosition { get; init; }
    public int DeleteCount { get; init; } = 1;
    public bool DeleteFromEnd { get; init; }
    public int DeleteMode { get; init; }
    public string DeleteMarker { get; init; } = "";

    // ---- Passe 7 — Déplacer ----
    public bool Move { get; init; }
    /// <summary>
    /// Moving is off by default, from 0 to 0 with count 1 and both end flags false.
    /// </summary>
    public int MoveFrom { get; init; }
    public int MoveTo { get; init; }
    public int MoveCount { get; init; } = 1;
    public bool MoveFromEnd { get; init; }
    public bool MoveToEnd { get; init; }
}

/// <summary>Une opération « déplacement » d'un fichier ou d'un dossier.</summary>
internal sealed record MediaRenameMove(
    string OldPath,
    string NewPath,
    bool IsDirectory,
    long ExpectedLength = -1,
    long ExpectedWrittenTicks = 0);
