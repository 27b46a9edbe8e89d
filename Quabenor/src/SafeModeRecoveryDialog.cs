using System.Windows;
using System.Windows.Controls;
using FusePlayer.Services;

namespace FusePlayer;

/// <summary>
/// Explains why Quabenor started in safe mode and lets the user turn the suspended components back
/// on one at a time, open the health center, the backups or the settings, or restart normally.
/// Shown modeless; each action is the window's.
/// </summary>
internal sealed class SafeModeRecoveryDialog : Window
{
    private static readonly (SafeModeComponent Component, string Label)[] Components =
    [
        (SafeModeComponent.AutomaticAnalysis, "Analyse automatique"),
        (SafeModeComponent.Synchronization, "Synchronisation"),
        (SafeModeComponent.Preloading, "Préchargement"),
        (SafeModeComponent.TmdbAutomation, "Automatisation TMDB"),
        (SafeModeComponent.Maintenance, "Maintenance")
    ];

    private readonly SafeModeService _safeMode;
    private readonly Action<SafeModeComponent> _reenable;
    private readonly StackPanel _components = new();

    internal SafeModeRecoveryDialog(SafeModeService safeMode, Action<SafeModeComponent> reenable, Action openHealth,
        Action openBackups, Action openSettings, Action restartNormally)
    {
        Width = 540;
        _safeMode = safeMode;
        _reenable = reenable;
        var body = new StackPanel();
        body.Children.Add(DialogLayout.Text(LocalizationService.Get(
            "Quabenor a démarré en mode sans échec : les tâches automatiques sont suspendues.")));
        if (!string.IsNullOrWhiteSpace(safeMode.Reason))
            body.Children.Add(DialogLayout.Text(LocalizationService.Format("Raison : {0}", safeMode.Reason), secondary: true));
        if (safeMode.ConsecutiveFailures > 0)
            body.Children.Add(DialogLayout.Text(LocalizationService.Format("Démarrages échoués consécutifs : {0}", safeMode.ConsecutiveFailures), secondary: true));
        body.Children.Add(_components);
        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        foreach (var (label, action) in new (string, Action)[]
                 { ("Centre de santé", openHealth), ("Sauvegardes", openBackups), ("Paramètres", openSettings) })
        {
            var button = DialogLayout.Button(label, action);
            button.Margin = new Thickness(0, 0, 8, 8);
            actions.Children.Add(button);
        }
        body.Children.Add(actions);
        DialogLayout.Frame(this, "Mode sans échec", body,
            DialogLayout.Button("Fermer", Close),
            DialogLayout.Button("Redémarrer normalement", restartNormally, accent: true));
        FillComponents();
    }

    private void FillComponents()
    {
        _components.Children.Clear();
        foreach (var (component, label) in Components)
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            bool enabled = _safeMode.IsEnabled(component);
            if (!enabled)
            {
                var button = DialogLayout.Button("Réactiver", () =>
                {
                    _reenable(component);
                    FillComponents();
                });
                DockPanel.SetDock(button, Dock.Right);
                row.Children.Add(button);
            }
            row.Children.Add(DialogLayout.Text(LocalizationService.Get(label) + " — " +
                LocalizationService.Get(enabled ? "actif" : "suspendu")));
            _components.Children.Add(row);
        }
    }
}
