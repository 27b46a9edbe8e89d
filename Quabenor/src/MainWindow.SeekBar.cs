/*
 * Filters navigation menu items and keys by whether they are in the wanted set.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using FusePlayer.Models;
using FusePlayer.Playback;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    private sealed class NavigationMenuScope
    {
        public HashSet<NavigationDestinationKey> wanted;

        internal bool IsWantedItem(MenuItem item)
        {
            // Items whose Tag isn't a NavigationDestinationKey never count as wanted.
            return item.Tag is NavigationDestinationKey key && wanted.Contains(key);
        }

        internal bool IsUnwanted(NavigationDestinationKey key)
        {
            return !wanted.Contains(key);
        }
    }
}
