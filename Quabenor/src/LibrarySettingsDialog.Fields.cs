using System.Windows.Controls;
using System.Windows.Threading;
using FusePlayer.Controls;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

/// <summary>
/// The state the settings dialog's partial files share: the menu options handed to the
/// constructor, the once-only initialization flags, the controls the editors build in code, and
/// the running operations (relay poll, portable transfer) that closing the dialog ends.
/// </summary>
public partial class LibrarySettingsDialog
{
    private readonly Action<string, MenuOptionPreferences> _optionsChanged;
    private readonly MenuOptionPreferences _displayOptions;
    private readonly MenuOptionPreferences _librarySortOptions;
    private readonly MenuOptionPreferences _playlistSortOptions;
    private readonly IReadOnlyList<string> _displayKeys;
    private readonly IReadOnlyList<string> _librarySortKeys;
    private readonly IReadOnlyList<string> _playlistSortKeys;

    // Set once each editor is filled, so the change events it raises while filling are ignored.
    private bool _primarySettingsInitialized;
    private bool _backupSettingsInitialized;
    private bool _textDisclosureInitialized;
    private bool _populatingQuickActions;
    private bool _updatingPerformanceRows;

    /// <summary>
    /// The category page on screen, whose scroll offset is kept when another page is chosen.
    /// </summary>
    private string? _activeSettingsCategory;

    private Panel? _performanceTipOwner;
    private ToolTip? _performanceTip;
    private ScrollViewer? _performanceTipViewport;

    private CancellationTokenSource? _relayStatusLifetime;
    private CancellationTokenSource? _portableTransferCts;
    private CancellationTokenSource? _portableTransferOperation;
    private bool _portableTransferCommitting;

    /// <summary>
    /// Shows the transfer's progress bar only when the transfer lasts, so a quick one does not
    /// flash it; the transfer stops it when it ends.
    /// </summary>
    private DispatcherTimer SettingsTransferProgressTimer
    {
        get
        {
            if (_settingsTransferProgressTimer is null)
            {
                _settingsTransferProgressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
                _settingsTransferProgressTimer.Tick += (_, _) =>
                {
                    _settingsTransferProgressTimer.Stop();
                    SettingsTransferProgress.Visibility = System.Windows.Visibility.Visible;
                };
            }
            return _settingsTransferProgressTimer;
        }
    }
    private DispatcherTimer? _settingsTransferProgressTimer;

    private ReorderListDragController<Border>? _homeReorder;
    private TextBlock _quickActionValidation = new();

    private ComboBox _themeChoice = new();
    private ComboBox _themeBase = new();
    private ComboBox _themeOrange = new();
    private ComboBox _themeBackground = new();
    private ComboBox _themeText = new();
    private ComboBox _themeCards = new();
    private ComboBox _themeCorners = new();
    private Button _themeAccent = new();
    private Border _themeAccentSwatch = new();
    private TextBlock _themeAccentValue = new();
    private TextBlock _themeContrastWarning = new();
    private TextBox _themeTransparency = new();
    private QuabenorNumericStepButtons? _themeTransparencySteps;

    /// <summary>
    /// Asked when the user retries restoring the screen after a refresh-rate change; by default
    /// the display service retries its own recovery.
    /// </summary>
    public Action? RequestDisplayRefreshRetry { get; set; } = () => _ = DisplayRefreshService.Shared.RetryRecoveryAsync();
}
