using Microsoft.Win32;
using FusePlayer.Models;
using FusePlayer.Services;
using QRCoder;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace FusePlayer;

public partial class MainWindow : Window
{
}
