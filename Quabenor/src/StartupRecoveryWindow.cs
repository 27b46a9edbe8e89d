/*
 * Shows a safe-startup recovery screen after normal startup fails. A window hosts a view that
 * shows the failure reason and diagnostic details, and offers buttons to retry, open or copy the
 * diagnostic, check catalog integrity, or close. When the view loads, it probes the catalog
 * database off the UI thread over a read-only, unpooled connection that reads only the schema
 * version; the integrity button reuses that probe with quick_check. Both probes run under the
 * coordinator's cancellation token. The load probe and every button report into one shared status
 * line.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using FusePlayer.Services;
using Microsoft.Data.Sqlite;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace FusePlayer;

internal sealed class StartupRecoveryView : UserControl
{
    /// <summary>
    /// Shared by the load probe and every button action, so whichever finishes last decides what
    /// the user sees.
    /// </summary>
    private readonly TextBlock _status;

    private readonly StartupCoordinator _startup;

    internal StartupRecoveryView(StartupCoordinator startup, string reason)
    {
        _startup = startup;
        Style = new Style(typeof(UserControl));
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        // Colors are copied into new brushes once here, so the view does not follow palette
        // changes made after construction.
        var palette = StartupVisualPalette.Capture();

        Background = new SolidColorBrush(palette.Background);
        Foreground = new SolidColorBrush(palette.Foreground);
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/Quabenor;component/Themes/StartupChrome.xaml", UriKind.Relative) });
        // These keys live in the view's own dictionary, which WPF searches before the merged theme
        // dictionary, so they override any same-named entries in it.
        Resources["TextOnImage"] = Foreground;
        Resources["IconAccentBrush"] = new SolidColorBrush(palette.Accent);
        Resources["MenuItemHoverBackground"] = new SolidColorBrush(palette.Hover);
        Resources["StartupHoverForeground"] = new SolidColorBrush(palette.HoverForeground);
        Resources["CornerShape003"] = palette.Corner;
        var panel = new StackPanel { Margin = new Thickness(28), MaxWidth = 720 };
        panel.Children.Add(Text("Démarrage sécurisé", 24));
        panel.Children.Add(Text("Centre de santé / récupération", 16));
        panel.Children.Add(Text(StartupRecoveryCopy.Reason(reason)));
        // The phase and diagnostic lines appear only when the coordinator has recorded a non-blank
        // diagnostic id.
        if (!string.IsNullOrWhiteSpace(startup.DiagnosticId))
            panel.Children.Add(Text(LocalizationService.Format("Étape : {0}", LocalizationService.Get(startup.FailurePhaseLabel)) + "\n" + LocalizationService.Format("Diagnostic : {0}", startup.DiagnosticId)));
        panel.Children.Add(Text("Vos médias, états de lecture, playlists et paramètres ne sont pas modifiés. Ce mode ne lance aucune synchronisation, migration, aucun préchargement ni travail de maintenance."));
        panel.Children.Add(Text(LocalizationService.Format("Paramètres essentiels (lecture seule) : thème {0} · accent {1}", ThemeService.Current.Selected, ThemeService.Current.Effective.Accent)));

        _status = Text("Catalogue : vérification d’accès en lecture seule…");
        // Polite makes screen readers announce each status change without interrupting current
        // speech.
        AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);
        panel.Children.Add(_status);

        Button("Réessayer un démarrage normal",
            () => { ((App)Application.Current).RestartStartup(false); return Task.CompletedTask; });
        Button("Ouvrir le diagnostic", async () =>
        {
            var message = await StartupRecoveryActions.OpenDiagnosticAsync(startup);
            // A null message leaves the current status text unchanged.
            if (message is not null) _status.Text = LocalizationService.Get(message);
        });
        Button("Copier le diagnostic", async () =>
        {
            var message = await StartupRecoveryActions.CopyDiagnosticAsync(startup);
            if (message is not null) _status.Text = LocalizationService.Get(message);
        });
        Button("Vérifier l’intégrité du catalogue (lecture seule)", ProbeIntegrityAsync);
        Button("Fermer Quabenor", () => { ((App)Application.Current).RequestStartupClose(); return Task.CompletedTask; });

        Content = new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };

        // Cancellation is ignored only while the coordinator is closing; any other exception,
        // including cancellation at another time, is shown and logged.
        Loaded += async (_, _) =>
        {
            try
            {
                _status.Text = await Task.Run(() => ProbeDatabase(false), startup.Cancellation);
            }
            catch (OperationCanceledException) when (startup.IsClosing)
            {
                // The closing window owns lifetime; do not reopen or retry.
            }
            catch (Exception error)
            {
                _status.Text = LocalizationService.Format("Catalogue inaccessible en lecture seule : {0}", error.Message);
                startup.Diagnostic("SAFE_STARTUP_READ_ONLY_PROBE_FAILED", error.ToString());
            }
        };

        // Buttons are appended in call order after the status line, so the order of the calls
        // below is the on-screen order.
        void Button(string label, Func<Task> action)
        {
            var button = new Button { Content = LocalizationService.Get(label), Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Stretch };
            button.Click += async (_, _) =>
            {
                // Disabling the button blocks a second click while the action is still awaited.
                button.IsEnabled = false;
                try { await action(); }
                catch (Exception error)
                {
                    // Failures are caught here rather than rethrown, because an exception escaping
                    // this async void handler would reach the dispatcher.
                    _status.Text = LocalizationService.Format("L’action n’a pas pu être terminée : {0}", error.Message);
                    _startup.Diagnostic("STARTUP_RECOVERY_ACTION_FAILED", error.ToString());
                }
                finally { button.IsEnabled = true; }
            };
            panel.Children.Add(button);
        }
    }

    /// <summary>
    /// Every string passes through LocalizationService.Get, so callers pass source text rather than
    /// translated text.
    /// </summary>
    private static TextBlock Text(string value, double size = 14) => new()
    {
        Text = LocalizationService.Get(value),
        FontSize = size,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 12),
    };

    /// <summary>Integrity verification reads every page, so it runs off the UI
    /// thread on its own read-only connection and cannot block the window.</summary>
    private async Task ProbeIntegrityAsync()
    {
        // Exceptions, including cancellation, propagate to the shared button handler, which
        // reports them in the status line.
        _status.Text = LocalizationService.Get("Vérification du catalogue en cours. Vous pouvez toujours fermer Quabenor.");
        _status.Text = await Task.Run(() => ProbeDatabase(integrity: true), _startup.Cancellation);
    }

    /// <summary>
    /// Static and free of UI access, so it can run on a thread-pool thread and return only a
    /// display string.
    /// </summary>
    private static string ProbeDatabase(bool integrity)
    {
        var path = QuabenorCatalogDatabase.DatabasePath;
        // The existence check comes first, so a missing catalog is reported along with its path,
        // and no file is opened or created.
        if (!System.IO.File.Exists(path)) return LocalizationService.Get("Aucun catalogue présent à cet emplacement. Aucune base vide n’a été créée.") + "\n" + path;
        // Read-only, pooling off, a temporary connection invisible to the singleton
        // manager and with a bounded wait. This proves openability rather than
        // triggering the schema migration or maintenance a normal initialization can.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
            DefaultTimeout = 2,
        };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        // user_version yields one row; quick_check yields "ok" or one row per problem found.
        command.CommandText = integrity ? "PRAGMA quick_check" : "PRAGMA user_version";
        using var reader = command.ExecuteReader();
        // Bounded: the known `quick_check` output has at most 100 rows, but this
        // must not buffer an unbounded result if a pathological file were hostile.
        var values = new List<string>();
        while (reader.Read() && values.Count < 20) values.Add(reader.GetValue(0).ToString() ?? "");
        // Values are joined one per line, and the database path is appended on a final line.
        return LocalizationService.Format(integrity ? "Vérification SQLite : {0}" : "Catalogue accessible en lecture seule — schéma {0}", string.Join("\n", values)) + "\n" + path;
    }
}

internal sealed class StartupRecoveryWindow : Window
{
    internal StartupRecoveryWindow(StartupCoordinator startup, string reason)
    {
        Style = new Style(typeof(Window));
        // The minimum size keeps the scrolling view usable when the window is shrunk.
        Title = LocalizationService.Get("Quabenor — Récupération"); Width = 780; Height = 620; MinWidth = 420; MinHeight = 320;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var palette = StartupVisualPalette.Capture();
        Icon = palette.Icon;
        Content = new StartupRecoveryView(startup, reason);
        SecondaryWindowService.SetExempt(this, true);
        // Every way of closing, including the title bar, goes through the app's startup-close
        // request, just as the close button does.
        Closing += (_, _) => ((App)Application.Current).RequestStartupClose();
    }
}
