/*
 * Keeps the current normalized context-menu settings plus a display plan for each context, and
 * rebuilds WPF context menus from those plans. Views tag a menu with its context through Register
 * and each item with its action id through Identify. Apply then reorders, hides and separates the
 * tagged items using the plan set by the latest Load, and the constructor loads the defaults.
 * Apply caches a menu's item references the first time it sees that menu, so later calls can
 * restore items an earlier plan removed. ContextMenuIconService gives each item that has no icon
 * one derived from its action id.
 */
using System.Windows;
using System.Windows.Controls;
using FusePlayer.Models;

namespace FusePlayer.Services;

/// <summary>
/// Applique la source unique des profils de menus contextuels.
/// </summary>
public sealed class ContextMenuConfigurationService
{
    private static readonly DependencyProperty ContextProperty =
        DependencyProperty.RegisterAttached("Context", typeof(ContextMenuContext?), typeof(ContextMenuConfigurationService));
    private static readonly DependencyProperty ActionIdProperty =
        DependencyProperty.RegisterAttached("ActionId", typeof(string), typeof(ContextMenuConfigurationService));
    /// <summary>
    /// Caches the menu's original MenuItem array, so items one Apply removes from Items are still
    /// there for the next Apply.
    /// </summary>
    private static readonly DependencyProperty BindingsProperty =
        DependencyProperty.RegisterAttached("Bindings", typeof(MenuItem[]), typeof(ContextMenuConfigurationService));
    private ContextMenuSettings _current = ContextMenuCatalog.Normalize(null);
    private IReadOnlyDictionary<ContextMenuContext, PresentedAction[]> _plans = new Dictionary<ContextMenuContext, PresentedAction[]>();

    public ContextMenuConfigurationService() => Load(null);
    public ContextMenuSettings Snapshot => _current.Clone();

    public void Load(ContextMenuSettings? settings)
    {
        var normalized = ContextMenuCatalog.Normalize(settings);
        // Each plan keeps only visible actions, primary ones first and each group in saved order.
        // The definitions lookup cannot miss, because Normalize keeps only catalog ids.
        var plans = normalized.Profiles.ToDictionary(
            profile => profile.Context,
            profile =>
            {
                var definitions = ContextMenuCatalog.For(profile.Context).ToDictionary(action => action.Id);
                return profile.Actions
                    .Where(action => action.IsVisible)
                    .OrderByDescending(action => action.IsPrimary)
                    .ThenBy(action => action.Order)
                    .Select(action => new PresentedAction(action, definitions[action.ActionId]))
                    .ToArray();
            });
        // Both fields are replaced only after every plan has been built.
        _current = normalized;
        _plans = plans;
    }

    public static void Register(ContextMenu menu, ContextMenuContext context)
        => menu.SetValue(ContextProperty, context);

    public static void Identify(MenuItem item, string actionId)
        => item.SetValue(ActionIdProperty, actionId);

    /// <summary>
    /// Returns null when the matching item is disabled, even if it carries the id.
    /// </summary>
    public static MenuItem? FindAction(ContextMenu menu, string actionId)
        => menu.Items.OfType<MenuItem>().FirstOrDefault(item =>
            Equals(item.GetValue(ActionIdProperty), actionId) && item.IsEnabled);

    public void Apply(ContextMenu menu, Func<Separator> separatorFactory)
    {
        // Menus never passed to Register, and contexts without a plan, are left unchanged.
        if (menu.GetValue(ContextProperty) is not ContextMenuContext context ||
            !_plans.TryGetValue(context, out var actions)) return;
        // Les éléments d’origine du menu sont capturés une seule fois, au premier affichage.
        var bindings = menu.GetValue(BindingsProperty) as MenuItem[];
        if (bindings is null)
        {
            bindings = menu.Items.OfType<MenuItem>().ToArray();
            menu.SetValue(BindingsProperty, bindings);
        }
        var byActionId = bindings
            .Where(item => item.GetValue(ActionIdProperty) is string)
            .DistinctBy(item => (string)item.GetValue(ActionIdProperty)!, StringComparer.Ordinal)
            .ToDictionary(item => (string)item.GetValue(ActionIdProperty)!, StringComparer.Ordinal);
        // Disabled items without an id are set aside and added back at the very end.
        var ruleItems = bindings
            .Where(item => item.GetValue(ActionIdProperty) is not string && !item.IsEnabled)
            .ToArray();
        // Enabled items that have no id, or an id outside this context's catalog, are appended
        // after the planned actions rather than dropped.
        var unregistered = bindings
            .Where(item => item.IsEnabled &&
                           (item.GetValue(ActionIdProperty) is not string id ||
                            !ContextMenuCatalog.For(context).Any(definition => definition.Id == id)))
            .ToArray();
        menu.Items.Clear();
        string? currentGroup = null;
        foreach (var action in actions)
        {
            // A planned action with no tagged item, or whose item is disabled, is skipped for this
            // showing.
            if (!byActionId.TryGetValue(action.Settings.ActionId, out var item) || !item.IsEnabled) continue;
            // All primary actions share the group "Primary", and a separator goes in only where
            // the group changes, never first. For example, a non-primary DeleteLibrary gets one
            // when it follows an "Actions" item.
            var group = action.Settings.IsPrimary ? "Primary" : action.Definition.Group;
            if (currentGroup is not null && currentGroup != group) menu.Items.Add(separatorFactory());
            menu.Items.Add(item);
            currentGroup = group;
        }
        foreach (var item in unregistered)
        {
            menu.Items.Add(item);
            UiPerformanceTrace.Event("CONTEXT_MENU_ACTION_UNREGISTERED", $"context={context} id={item.GetValue(ActionIdProperty)}");
        }
        foreach (var item in ruleItems) menu.Items.Add(item);
        // An empty result gets a single disabled placeholder item.
        if (menu.Items.Count == 0)
            menu.Items.Add(new MenuItem { Header = LocalizationService.Get("Aucune action disponible dans ce menu."), IsEnabled = false });
        foreach (var item in menu.Items.OfType<MenuItem>()) { ContextMenuIconService.Ensure(item, item.GetValue(ActionIdProperty) as string); }
    }

    private sealed record PresentedAction(ContextMenuActionSettings Settings, ContextMenuActionDefinition Definition);
}

internal static class ContextMenuIconService
{
    internal static bool RecoveryRendering { get; set; }
    internal static void Apply(MenuItem item, string? actionId, bool active = false)
        => Apply(item, ContextMenuCatalog.ResolveIcon(actionId ?? "", active), ContextMenuCatalog.IsDestructive(actionId ?? ""));
    internal static void Apply(MenuItem item, CardActionIcon icon, bool destructive)
    {
        // RecoveryRendering forces the Information icon for every item. The style is looked up by
        // resource key, and destructive ids get the destructive style.
        var actionIcon = new Controls.FuseActionIcon
        {
            Icon = RecoveryRendering || icon == CardActionIcon.Unknown ? CardActionIcon.Information : icon
        };
        actionIcon.SetResourceReference(FrameworkElement.StyleProperty, destructive ? "QuabenorDestructiveContextActionIconStyle" : "QuabenorContextActionIconStyle");
        item.Icon = actionIcon;
    }
    /// <summary>
    /// Only items without an icon get one, so icons set elsewhere are kept.
    /// </summary>
    internal static void Ensure(MenuItem item, string? actionId)
    { if (item.Icon is null) Apply(item, actionId, false); }
}
