/*
 * Holds one snapshot of the application's settings as a positional record, so each value is set
 * once through the constructor, exposed as an init-only property, and changed copies come from a
 * with expression.
 */
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json;
using System.Windows;
using FusePlayer.Models;
namespace FusePlayer
{
    /// <summary>
    /// Record equality compares every positional value, but the two list parameters compare by
    /// reference, not by contents. The last five parameters default to null or false, so callers
    /// may leave them out.
    /// </summary>
    public sealed record PrimaryApplicationSettingsData(
        string InterfaceLanguage,
        string TopmostBehavior,
        bool AutoAnalyzeLibraries,
        bool DisableApplicationToolTips,
        bool DisablePlayerToolTips,
        bool ShowMediaCast,
        bool ShowOtherMedia,
        bool ShowOtherMediaSameGenre,
        bool ShowRelatedMedia,
        bool ShowMediaTrailer,
        string PreferredCertificationCountry,
        bool FileAssociationsEnabled,
        IReadOnlyList<string> FileAssociationExtensions,
        IReadOnlyList<CustomFileAssociationData> CustomFileAssociationTypes,
        bool RememberMediaSettings,
        int RecentMediaRetentionDays,
        bool DiagnosticLoggingEnabled,
        bool AutoSelectPreferredAudio,
        string PreferredAudioProfile,
        bool AutoSelectPreferredSubtitle,
        string PreferredSubtitleProfile,
        bool AlwaysPrioritizeForcedSubtitles,
        string PreferredForcedSubtitleProfile,
        BigInteger? NavigationHistoryRetentionDays = null,
        bool DisableAudioByDefault = false,
        bool DisableSubtitlesByDefault = false,
        bool SubtitleAutoAlignmentEnabled = false,
        bool AudioAutoAlignmentEnabled = false);
}
