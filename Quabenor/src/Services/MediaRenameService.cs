/*
 * Types for a rename plan: a candidate carries the parsed metadata of one file, folder or
 * associated subtitle; a row pairs that candidate with its proposed path, inclusion flag, status
 * and expected file details; folder members hold source and destination pairs with length and
 * write ticks.
 */
using System.Collections.Concurrent;
using System.IO;

namespace FusePlayer.Services;

/// <summary>
/// Only Path, MediaType and Title are non-nullable; by default a candidate is a plain,
/// non-associated file with an empty ParentPath and MissingSource false.
/// </summary>
internal sealed record MediaRenameCandidate(
    string Path,
    string? MediaId,
    string? LibraryRoot,
    string MediaType,
    string Title,
    string? OriginalTitle,
    string? Year,
    string? Series,
    int? Season,
    int? Episode,
    int? EpisodeEnd,
    int? AbsoluteNumber,
    string? EpisodeTitle,
    string? Resolution,
    string? Edition,
    string? Version,
    string? Language,
    bool IsDirectory = false,
    bool IsAssociated = false,
    string ParentPath = "",
    bool MissingSource = false);

internal sealed record MediaRenameFormatToken(string Key, string Syntax, int? Digits);

internal sealed class MediaRenameRow
{
    public required MediaRenameCandidate Source { get; init; }
    public string CurrentPath => Source.Path;
    public string CurrentName => Path.GetFileName(CurrentPath);
    /// <summary>
    /// Derived from ProposedPath, which starts empty, so ProposedName is empty until a path is
    /// assigned.
    /// </summary>
    public string ProposedName => Path.GetFileName(ProposedPath);
    public string ProposedPath { get; set; } = string.Empty;
    public bool Included { get; set; } = true;
    public string Status { get; set; } = string.Empty;

    /// <summary>
    /// Statut localisé à partir du statut interne.
    /// </summary>
    public string StatusLabel => LocalizationService.Get(Status);

    public bool CanApply { get; set; }
    public int Order { get; set; }
    /// <summary>
    /// IsDirectory is checked first, so a candidate flagged both directory and associated is
    /// labelled "Dossier".
    /// </summary>
    public string Kind => LocalizationService.Get(Source.IsDirectory ? "Dossier" : Source.IsAssociated ? "Sous-titre" : "Vidéo");
    /// <summary>
    /// Stays at -1 until a caller sets it.
    /// </summary>
    public long ExpectedLength { get; set; } = -1;
    public long ExpectedWrittenTicks { get; set; }
    public string AssociatedParentTarget { get; set; } = "";
    /// <summary>
    /// Starts as an empty list, never null.
    /// </summary>
    public IReadOnlyList<MediaRenameFolderMember> FolderMembers { get; set; } = [];
}

/// <summary>État d'un élément source et sa destination dans le plan de
/// renommage.</summary>
internal sealed record MediaRenameFolderMember(
    string SourcePath,
    string DestinationPath,
    bool IsDirectory,
    long Length,
    long WrittenTicks);
