using FusePlayer.Models;
using FusePlayer.Services;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;

namespace FusePlayer
{
    public partial class MainWindow
    {
    }
}
