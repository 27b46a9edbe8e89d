/*
 * Maps card and context-menu action ids to icons and glyph strings, and defines which quick
 * actions can occupy the four corners of a card. Action ids are plain strings shared by these
 * catalogs. Resolve turns an id plus an active flag into a CardActionIcon, and Glyph turns that
 * icon into display text. CardQuickActionCatalog lists the selectable ids with French labels, and
 * Normalize repairs stored corner settings so that each card has four slots holding known,
 * non-duplicated ids with both mandatory actions present.
 */
using FusePlayer.Models;

namespace FusePlayer.Services;

public static class CardActionIconCatalog
{
    public const string RenameGlyph = "\uE8AC";
    public const string DeleteGlyph = "\uE74D";
    public const string SettingsGlyph = "\uE713";
    /// <summary>
    /// Icons without an entry here, such as Play or Menu, yield an empty string, so callers get no
    /// glyph rather than an exception.
    /// </summary>
    public static string Glyph(CardActionIcon icon)=>icon switch{CardActionIcon.OpenLocation=>"\uE8B7",CardActionIcon.Rename=>RenameGlyph,CardActionIcon.MarkWatched=>"\uE7B3",CardActionIcon.MarkUnwatched=>"\uED1A",CardActionIcon.Hide=>"\uED1A",CardActionIcon.Show=>"\uE890",CardActionIcon.Delete=>DeleteGlyph,CardActionIcon.Settings=>SettingsGlyph,_=>""};
    /// <summary>
    /// The active flag picks between paired icons: for example, WatchStateToggle gives
    /// MarkUnwatched when active and MarkWatched otherwise, and HiddenToggle gives Show or Hide.
    /// Unrecognised ids resolve to None.
    /// </summary>
    public static CardActionIcon Resolve(string actionId,bool active=false)=>actionId switch{"SelectionMode"=>active?CardActionIcon.SelectionModeOn:CardActionIcon.SelectionModeOff,"ContextMenu"=>CardActionIcon.Menu,"WatchStateToggle"=>active?CardActionIcon.MarkUnwatched:CardActionIcon.MarkWatched,"AddToPlaylist"=>CardActionIcon.AddToPlaylist,"WatchlistToggle"=>active?CardActionIcon.WatchlistOff:CardActionIcon.WatchlistOn,"HiddenToggle"=>active?CardActionIcon.Show:CardActionIcon.Hide,"Play"=>CardActionIcon.Play,"OpenLocation"=>CardActionIcon.OpenLocation,"Synchronize"=>CardActionIcon.Synchronize,"Rename"=>CardActionIcon.Rename,"AdvancedRename"=>CardActionIcon.AdvancedRename,"DeleteLibrary"or"DeletePlaylist"=>CardActionIcon.Delete,"AdvancedSettings"=>CardActionIcon.Settings,"EditDetails"=>CardActionIcon.EditDetails,"OpenTmdb"=>CardActionIcon.OpenExternal,"ChangeAssociation"=>CardActionIcon.Reassociate,"AdaptSeriesOrganization"=>CardActionIcon.Reorder,"MediaInformation"=>CardActionIcon.Information,"OpenEpisodes"=>CardActionIcon.Episodes,"EditPlaylist"=>CardActionIcon.EditPlaylist,"ReorderLibraries"=>CardActionIcon.Reorder,"AddFile"=>CardActionIcon.AddFile,"Desynchronize"=>CardActionIcon.Desynchronize,"EditLibrary"=>CardActionIcon.EditLibrary,_=>CardActionIcon.None};
}
public static class CardQuickActionCatalog
{
    /// <summary>
    /// Order matters: indexes 0 to 3 of a normalized Actions list map to these corners in this
    /// sequence.
    /// </summary>
    public static IReadOnlyList<FusePlayer.Models.CardQuickActionCorner> Corners{get;}=Array.AsReadOnly([FusePlayer.Models.CardQuickActionCorner.TopLeft,FusePlayer.Models.CardQuickActionCorner.TopRight,FusePlayer.Models.CardQuickActionCorner.BottomLeft,FusePlayer.Models.CardQuickActionCorner.BottomRight]);
    public const string Selection="SelectionMode",Menu="ContextMenu",AddToPlaylist="AddToPlaylist";
    public static string CornerLabel(FusePlayer.Models.CardQuickActionCorner corner)=>corner switch{FusePlayer.Models.CardQuickActionCorner.TopLeft=>"En haut à gauche",FusePlayer.Models.CardQuickActionCorner.TopRight=>"En haut à droite",FusePlayer.Models.CardQuickActionCorner.BottomLeft=>"En bas à gauche",_=>"En bas à droite"};
    /// <summary>
    /// The empty id stands for an unused corner labelled Aucune; Normalize treats it as known and
    /// lets it repeat.
    /// </summary>
    public static IReadOnlyList<Choice> Optional{get;}=Array.AsReadOnly(new Choice[]{new(string.Empty,"Aucune"),new("WatchStateToggle","Vu / Non vu"),new(AddToPlaylist,"Ajouter à une playlist"),new("WatchlistToggle","À regarder"),new("HiddenToggle","Masquer / Afficher de nouveau"),new("Play","Lecture directe"),new("OpenLocation","Ouvrir l’emplacement")});
    public static IReadOnlyList<Choice> Choices{get;}=Array.AsReadOnly(new Choice[]{new(Selection,"Mode sélection"),new(Menu,"Trois petits points")}.Concat(Optional).ToArray());
    public static bool IsMandatory(string? id)=>id==Selection||id==Menu;
    /// <summary>
    /// Ids found in neither the mandatory nor the optional list, including null, fall back to the
    /// Aucune label.
    /// </summary>
    public static string Label(string? id)=>id switch{Selection=>"Mode sélection",Menu=>"Trois petits points",_=>Optional.FirstOrDefault(choice=>choice.Id==id)?.Label??"Aucune"};
    /// <summary>
    /// Mandatory ids are supported in every context. Optional ids are supported only when non-empty
    /// and the context is one of the four listed, so any other context accepts only the mandatory
    /// pair.
    /// </summary>
    public static bool Supports(string? id,FusePlayer.Models.ContextMenuContext context)=>IsMandatory(id)||(context is FusePlayer.Models.ContextMenuContext.Library or FusePlayer.Models.ContextMenuContext.Playlist or FusePlayer.Models.ContextMenuContext.LeftSidebar or FusePlayer.Models.ContextMenuContext.TrayMenu&&Optional.Any(choice=>choice.Id==id&&id.Length>0))||(context==FusePlayer.Models.ContextMenuContext.Playlist&&id=="Play");
    public static FusePlayer.Models.CardQuickActionSettings Normalize(FusePlayer.Models.CardQuickActionSettings? settings)
    {
        settings??=new();
        HashSet<string> known=Optional.Select(choice=>choice.Id).Append(Selection).Append(Menu).ToHashSet(StringComparer.Ordinal);
        HashSet<string> used=new(StringComparer.Ordinal);
        bool hasNamedCorners=settings.TopLeft!=null||settings.TopRight!=null||settings.BottomLeft!=null||settings.BottomRight!=null;
        // Named corners take precedence over the Actions list. An id is kept only if it is
        // non-null, known, and either empty or seen for the first time; otherwise its slot becomes
        // empty. For example, [Play, Play, X, HiddenToggle] becomes [Play, "", "", HiddenToggle].
        var normalized=(hasNamedCorners?Corners.Select(settings.ActionAt):(settings.Actions??new CardQuickActionSettings().Actions).Take(4)).Select(id=>id!=null&&known.Contains(id)&&(id.Length==0||used.Add(id))?id:"").ToList();
        // Lists from before version 2 that have no named corners are compacted, so the example
        // becomes [Play, HiddenToggle] before it is padded to four slots.
        if(!hasNamedCorners&&settings.Version<2)normalized=[.. normalized.Where(id=>id.Length>0)];
        while(normalized.Count<4)normalized.Add("");
        // A missing mandatory id takes the first empty slot, or else replaces the last
        // non-mandatory one. Because duplicates were removed, at most one mandatory id is already
        // present, so such a slot always exists. The example ends as [Play, HiddenToggle,
        // SelectionMode, ContextMenu].
        foreach(string id in new[]{Selection,Menu})if(!normalized.Contains(id)){int empty=normalized.FindIndex(string.IsNullOrEmpty);if(empty<0)empty=normalized.FindLastIndex(value=>!IsMandatory(value));normalized[empty]=id;}
        // The result is stamped as version 2, so a later pass never compacts it again, and the
        // corner properties mirror Actions.
        return new CardQuickActionSettings{Version=2,Actions=normalized,TopLeft=normalized[0],TopRight=normalized[1],BottomLeft=normalized[2],BottomRight=normalized[3]};
    }
    /// <summary>
    /// Compares the corner values, taken in Corners order, with the Actions of a freshly
    /// constructed instance.
    /// </summary>
    public static bool IsDefault(FusePlayer.Models.CardQuickActionSettings settings)=>Corners.Select(settings.ActionAt).SequenceEqual(new CardQuickActionSettings().Actions);
    public sealed record Choice(string Id,string Label){public CardActionIcon Icon=>CardActionIconCatalog.Resolve(Id);}
}
/// <summary>
/// Icon and IconKey both resolve the inactive icon; call ResolveIcon(true) to get the active
/// variant.
/// </summary>
public sealed record ContextMenuActionDefinition(string Id,string Label,int DefaultOrder,bool IsProtected=false,string Group="Actions",bool DefaultVisible=true,bool DefaultPrimary=false){public CardActionIcon Icon=>ResolveIcon();public CardActionIcon IconKey=>ResolveIcon();public CardActionIcon ResolveIcon(bool active=false)=>ContextMenuCatalog.ResolveIcon(Id,active);}
public sealed record ContextMenuActionBinding(string ActionId,string Label,Action? Command,bool IsActive=false,bool IsAvailable=true)
{
    /// <summary>
    /// Unlike the definition, the binding passes its own IsActive, so a toggle gets the icon that
    /// matches its current state.
    /// </summary>
    public CardActionIcon IconKey=>ContextMenuCatalog.ResolveIcon(ActionId,IsActive);
}
