/*
 * Lays out the pieces of a settings page. SettingDependencies enables or disables target controls
 * from predicates, re-evaluated when a source toggle or selector fires, or when a refresh is asked
 * for. SettingGroup and SettingItem are content controls with a title and description, styled from
 * dynamic resources, and SettingItem can label its content for automation. SettingPresentation
 * attached properties switch a TextBlock or Control foreground between a given brush and a themed
 * disabled brush as IsEnabled changes.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace FusePlayer.Controls;

/// <summary>
/// Keyed, per-row availability for settings that depend on another control.
/// Rules re-evaluate only from their own source event or an explicit parent
/// refresh, so ordinary spin turns cannot rebuild the settings page.
/// </summary>
internal sealed class SettingDependencies : IDisposable
{
    /// <summary>
    /// Each source gets handlers only the first time it is seen, so a source shared by many rules
    /// raises one handler call per event. Sources that are neither ToggleButton nor Selector get no
    /// handlers and update only through RefreshFor or Refresh. A rule with no sources lives only in
    /// _rules.
    /// </summary>
    public void Add(
        FrameworkElement target,
        Func<bool> applies,
        params FrameworkElement[] sources)
    {
        Rule rule = new(target, applies);
        _rules.Add(rule);
        // Distinct keeps a source passed twice from listing the same rule twice among its
        // dependents.
        foreach (FrameworkElement source in sources.Distinct())
        {
            if (!_bySource.TryGetValue(source, out List<Rule>? dependents))
            {
                _bySource[source] = dependents = [];

                if (source is ToggleButton toggle)
                {
                    toggle.Checked += SourceChanged;
                    toggle.Unchecked += SourceChanged;
                    toggle.Indeterminate += SourceChanged;
                }
                else if (source is Selector selector)
                {
                    selector.SelectionChanged += SelectionChanged;
                }
            }

            dependents.Add(rule);
        }

        // Evaluating at once gives the target the right state before any source event fires.
        Apply(rule);
    }

    /// <summary>
    /// Sources never passed to Add are skipped. A rule depending on both A and B appears twice for
    /// RefreshFor(A, B), and Distinct reduces that to one Apply.
    /// </summary>
    public void RefreshFor(params FrameworkElement[] sources)
    {
        foreach (Rule rule in sources
            .Where(_bySource.ContainsKey)
            .SelectMany(source => _bySource[source])
            .Distinct())
        {
            Apply(rule);
        }
    }

    /// <summary>
    /// Reevaluates rules whose state is a parent's derivation rather than a
    /// control event. Cost is bounded by the page, so call only on the boundary
    /// (entering a page, changing modes) and never inside a binding converter.
    /// </summary>
    public void Refresh()
    {
        foreach (Rule rule in _rules)
        {
            Apply(rule);
        }
    }

    /// <summary>
    /// SetCurrentValue changes the effective IsEnabled without replacing its value source, so a
    /// binding or local value on the target survives.
    /// </summary>
    private static void Apply(Rule rule)
    {
        bool applies = rule.Applies();
        rule.Target.SetCurrentValue(UIElement.IsEnabledProperty, applies);
    }

    /// <summary>
    /// Checked, Unchecked and Indeterminate all refresh only the rules of the toggle that raised
    /// them.
    /// </summary>
    private void SourceChanged(object sender, RoutedEventArgs args) =>
        RefreshFor((FrameworkElement)sender);

    private void SelectionChanged(object sender, SelectionChangedEventArgs args) =>
        RefreshFor((FrameworkElement)sender);

    /// <summary>
    /// The walk starts at the control itself, so passing a SettingItem returns that item. If no
    /// logical ancestor is a SettingItem, it throws, naming the control.
    /// </summary>
    public static SettingItem Item(FrameworkElement control)
    {
        for (DependencyObject? element = control; element is not null;
            element = LogicalTreeHelper.GetParent(element))
        {
            if (element is SettingItem item)
            {
                return item;
            }
        }

        throw new InvalidOperationException($"No SettingItem for {control.Name}.");
    }

    /// <summary>
    /// Handlers are detached before the maps are cleared, because the keys of _bySource are the
    /// only record of which controls were subscribed.
    /// </summary>
    public void Dispose()
    {
        foreach (FrameworkElement source in _bySource.Keys)
        {
            if (source is ToggleButton toggle)
            {
                toggle.Checked -= SourceChanged;
                toggle.Unchecked -= SourceChanged;
                toggle.Indeterminate -= SourceChanged;
            }
            else if (source is Selector selector)
            {
                selector.SelectionChanged -= SelectionChanged;
            }
        }

        _bySource.Clear();
        _rules.Clear();
    }

    /// <summary>
    /// Presence of a key means handlers are attached to that source, and its list holds every rule
    /// that names it.
    /// </summary>
    private readonly Dictionary<FrameworkElement, List<Rule>>
        _bySource = [];
    /// <summary>
    /// All rules, in the order they were added, including rules without sources; Refresh walks this
    /// list.
    /// </summary>
    private readonly List<Rule> _rules = [];

    /// <summary>
    /// As a record, two Rules are equal when Target and Applies are equal, which is what Distinct
    /// in RefreshFor compares.
    /// </summary>
    private sealed record Rule(FrameworkElement Target, Func<bool> Applies);
}

/// <summary>
/// One titled region of a setting page.
/// </summary>
public sealed class SettingGroup : ContentControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(
            nameof(Title),
            typeof(string),
            typeof(SettingGroup),
            new PropertyMetadata(string.Empty));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public static readonly DependencyProperty DescriptionProperty =
        DependencyProperty.Register(
            nameof(Description),
            typeof(string),
            typeof(SettingGroup),
            new PropertyMetadata(string.Empty));

    public string Description
    {
        get => (string)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    /// <summary>
    /// A resource reference is resolved dynamically, so the style follows a resource change at
    /// runtime.
    /// </summary>
    public SettingGroup() => SetResourceReference(StyleProperty, "FuseSettingGroup");
}

/// <summary>
/// A labeled setting row. An unnamed control is labeled by the visible
/// title, so existing controls keep their names.
/// </summary>
public sealed class SettingItem : ContentControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(
            nameof(Title),
            typeof(string),
            typeof(SettingItem),
            new PropertyMetadata(string.Empty));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public static readonly DependencyProperty DescriptionProperty =
        DependencyProperty.Register(
            nameof(Description),
            typeof(string),
            typeof(SettingItem),
            new PropertyMetadata(string.Empty));

    public string Description
    {
        get => (string)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    /// <summary>
    /// The property only stores a flag here, and any layout effect comes from the style.
    /// </summary>
    public static readonly DependencyProperty IsStackedProperty =
        DependencyProperty.Register(
            nameof(IsStacked),
            typeof(bool),
            typeof(SettingItem),
            new PropertyMetadata(false));

    public bool IsStacked
    {
        get => (bool)GetValue(IsStackedProperty);
        set => SetValue(IsStackedProperty, value);
    }

    /// <summary>
    /// The "FuseSettingItem" style is resolved dynamically, like the group's.
    /// </summary>
    public SettingItem() => SetResourceReference(StyleProperty, "FuseSettingItem");

    /// <summary>
    /// This runs on each template application. Labeling happens only when the template has a
    /// "SettingTitle" part, the content is a FrameworkElement, and it has neither a name nor a
    /// LabeledBy already.
    /// </summary>
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // Name fallback: a visual title whose element stayed unnamed reads
        // as the control's accessible name; an explicit name always wins.
        if (GetTemplateChild("SettingTitle") is FrameworkElement titleElement &&
            Content is FrameworkElement content &&
            string.IsNullOrWhiteSpace(AutomationProperties.GetName(content)) &&
            AutomationProperties.GetLabeledBy(content) is null)
        {
            AutomationProperties.SetLabeledBy(content, titleElement);
        }
    }
}

/// <summary>
/// The palette used by presentation-only list rows. Foreground colors change
/// what those glyphs mean, so they must follow the resolved palette like the
/// brush resources their containers already use.
/// </summary>
public static class SettingPresentation
{
    /// <summary>
    /// No change callback is attached, so setting it updates nothing here.
    /// </summary>
    public static readonly DependencyProperty IsSelectedProperty =
        DependencyProperty.RegisterAttached(
            "IsSelected",
            typeof(bool),
            typeof(SettingPresentation),
            new PropertyMetadata(false));

    public static bool GetIsSelected(DependencyObject value) =>
        (bool)value.GetValue(IsSelectedProperty);

    public static void SetIsSelected(DependencyObject value, bool selected) =>
        value.SetValue(IsSelectedProperty, selected);

    /// <summary>
    /// Changing this brush runs ColorChanged, which sets up and refreshes the element.
    /// </summary>
    public static readonly DependencyProperty ForegroundProperty =
        DependencyProperty.RegisterAttached(
            "Foreground",
            typeof(System.Windows.Media.Brush),
            typeof(SettingPresentation),
            new PropertyMetadata(null, ColorChanged));

    public static System.Windows.Media.Brush? GetForeground(DependencyObject value) =>
        (System.Windows.Media.Brush?)value.GetValue(ForegroundProperty);

    public static void SetForeground(
        DependencyObject value,
        System.Windows.Media.Brush? brush) =>
        value.SetValue(ForegroundProperty, brush);

    /// <summary>
    /// Bound to the "TextDisabled" resource on first use, so a theme change re-runs ColorChanged
    /// and repaints disabled elements.
    /// </summary>
    private static readonly DependencyProperty DisabledForegroundProperty =
        DependencyProperty.RegisterAttached(
            "DisabledForeground",
            typeof(System.Windows.Media.Brush),
            typeof(SettingPresentation),
            new PropertyMetadata(null, ColorChanged));

    /// <summary>
    /// Marks elements already set up, so the IsEnabledChanged handler is attached at most once per
    /// element.
    /// </summary>
    private static readonly DependencyProperty InitializedProperty =
        DependencyProperty.RegisterAttached(
            "Initialized",
            typeof(bool),
            typeof(SettingPresentation),
            new PropertyMetadata(false));

    /// <summary>
    /// Elements other than a TextBlock or Control are ignored, as is a change to the same brush
    /// instance.
    /// </summary>
    private static void ColorChanged(
        DependencyObject target,
        DependencyPropertyChangedEventArgs args)
    {
        if (target is not FrameworkElement element
            || target is not (TextBlock or Control))
        {
            return;
        }
        if (ReferenceEquals(args.OldValue, args.NewValue))
        {
            return;
        }

        if (!(bool)element.GetValue(InitializedProperty))
        {
            // The flag is set before the resource reference, because that reference can itself
            // raise ColorChanged; the re-entrant call then skips setup and only runs Update.
            element.SetValue(InitializedProperty, true);
            element.SetResourceReference(DisabledForegroundProperty, "TextDisabled");
            element.IsEnabledChanged += (_, _) => Update(element);
        }

        Update(element);
    }

    /// <summary>
    /// Enabled elements show the attached Foreground, and disabled ones show the DisabledForeground
    /// brush. For example, a disabled TextBlock gets the TextDisabled brush on
    /// TextBlock.ForegroundProperty, while a Control uses Control.ForegroundProperty.
    /// </summary>
    private static void Update(FrameworkElement element)
    {
        // Preserve any local foreground used elsewhere by the templates.
        element.SetCurrentValue(
            element is TextBlock
                ? TextBlock.ForegroundProperty
                : Control.ForegroundProperty,
            element.IsEnabled
                ? GetForeground(element)
                : element.GetValue(DisabledForegroundProperty));
    }
}
