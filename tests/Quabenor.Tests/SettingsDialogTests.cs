using FusePlayer.Models;
using FusePlayer.Services;
using Xunit;

namespace Quabenor.Tests;

/// <summary>
/// What the settings dialog is given on a new profile, through the classes the window and the
/// dialog use for it.
/// </summary>
public sealed class SettingsDialogTests
{
    [Fact]
    public void A_new_profile_has_selection_and_menu_in_the_top_corners_of_its_cards()
    {
        // The window normalizes the session's (absent) quick actions at start, and the dialog's
        // editor and Save normalize them again.
        var start = CardQuickActionCatalog.Normalize(new PlayerSession().CardQuickActions);
        var saved = CardQuickActionCatalog.Normalize(start.Clone());
        Assert.Equal(["SelectionMode", "ContextMenu", "", ""],
            CardQuickActionCatalog.Corners.Select(saved.ActionAt));
        Assert.True(CardQuickActionCatalog.IsDefault(saved));
    }
}
