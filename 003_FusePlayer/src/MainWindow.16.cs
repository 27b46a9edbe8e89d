using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.IO.Pipes;
using System.Net.WebSockets;
using System.Runtime;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.RateLimiting;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using FusePlayer.Models;
using FusePlayer.Services;
using Microsoft.Win32;
using Microsoft.Data.Sqlite;

namespace FusePlayer;

public partial class MainWindow
{
}
