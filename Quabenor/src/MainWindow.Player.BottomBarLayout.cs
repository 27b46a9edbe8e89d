using System.Windows;
using FusePlayer.Models;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>The transport chain of the classic layout, in bar order.</summary>
    private static readonly string[] ClassicTransportIds = ["previous", "rewind", "play", "forward", "next"];

    /// <summary>
    /// Ids of a layout in bar order: left, center, then right; blanks dropped and each id once.
    /// </summary>
    private static IEnumerable<string> EnumerateBottomBarLayoutIds(BottomBarLayoutPresetData? preset)
        => preset is null
            ? []
            : (preset.LeftItems ?? []).Concat(preset.CenterItems ?? []).Concat(preset.RightItems ?? [])
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A built-in layout whose center holds the whole transport chain in its classic order.
    /// </summary>
    private static bool IsPrimaryClassicBottomBarPreset(BottomBarLayoutPresetData? preset)
    {
        if (preset is not { IsBuiltIn: true } || preset.CenterItems is null)
        {
            return false;
        }

        var transport = preset.CenterItems
            .Where(id => ClassicTransportIds.Contains(id, StringComparer.OrdinalIgnoreCase))
            .ToArray();
        return transport.SequenceEqual(ClassicTransportIds, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The bar's elements by layout id, so layouts and the editor find them.
    /// </summary>
    private void InitializeBottomBarLayoutHosts()
    {
        _bottomBarLayoutElements = new Dictionary<string, FrameworkElement>(StringComparer.Ordinal)
        {
            ["playlist"] = PlaylistButton,
            ["previous"] = PreviousButton,
            ["rewind"] = RewindButton,
            ["play"] = PlayButton,
            ["quit"] = QuitMediaButton,
            ["forward"] = ForwardButton,
            ["next"] = NextButton,
            ["title"] = NowPlayingTitleHost,
            ["time"] = TimelineTextHost,
            ["snapshot"] = ScreenshotButton,
            ["shuffle"] = ShuffleButton,
            ["repeat"] = RepeatButton,
            ["audio"] = AudioTracksButton,
            ["subtitles"] = SubtitleTracksButton,
            ["speed"] = SpeedButton,
            ["sync"] = TrackSynchronizationButton,
            ["pan"] = VideoPanButton,
            ["options"] = OptionsBarPinButton,
            ["mute"] = MuteButton,
            ["volume"] = VolumeControlHost,
            ["fullscreen"] = FullscreenButton,
        };
    }

    /// <summary>
    /// The fallback layout: every known element, packed in the classic order (left group, the
    /// transport chain in the center, the rest on the right).
    /// </summary>
    private BottomBarLayoutPresetData CreateCompactBottomBarLayout()
    {
        string[] left = ["playlist", "title", "time"];
        var right = _bottomBarLayoutElements.Keys
            .Where(id => !left.Contains(id, StringComparer.OrdinalIgnoreCase)
                         && !ClassicTransportIds.Contains(id, StringComparer.OrdinalIgnoreCase)
                         && !string.Equals(id, "quit", StringComparison.OrdinalIgnoreCase))
            .ToList();
        return new BottomBarLayoutPresetData
        {
            Name = "Compact",
            IsBuiltIn = true,
            LeftItems = left.Where(_bottomBarLayoutElements.ContainsKey).ToList(),
            CenterItems = ClassicTransportIds.Where(_bottomBarLayoutElements.ContainsKey).ToList(),
            RightItems = right,
            Spacing = 8,
        };
    }
}
