/*
 * Nested helper types give the library settings dialog rows and choices to bind in its editors: a
 * toggleable context-menu action, a performance event with capped previews and formatted text, a
 * portable folder option and a quick-action corner slot. Each reads its data from a model or
 * definition when constructed; only the context-menu choice reports a change, and only for its
 * visibility.
 */
using FusePlayer.Models;
using FusePlayer.Services;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;

namespace FusePlayer;

public partial class LibrarySettingsDialog
{
    /// <summary>
    /// Only IsVisible raises PropertyChanged; IsPrimary is writable but raises no notification.
    /// </summary>
    private sealed class ContextMenuActionChoice : INotifyPropertyChanged
    {
        private bool _isVisible;

        public ContextMenuActionChoice(ContextMenuActionDefinition definition,
            ContextMenuActionSettings settings)
        {
            Id = definition.Id;
            Label = LocalizationService.Get(definition.Label);
            IconKey = definition.IconKey;
            // The style key depends on whether the catalog marks the action destructive;
            // FindResource throws if the key is not found.
            IconStyle = (Style)Application.Current.FindResource(
                ContextMenuCatalog.IsDestructive(definition.Id)
                    ? "QuabenorDestructiveContextActionIconStyle"
                    : "QuabenorContextActionIconStyle");
            CanHide = !definition.IsProtected;
            ProtectionLabel = definition.IsProtected
                ? LocalizationService.Get("Protégée — toujours visible")
                : string.Empty;
            // Protected definitions always start visible whatever the saved setting says, and
            // CanHide is false for them.
            _isVisible = definition.IsProtected || settings.IsVisible;
            IsPrimary = settings.IsPrimary;
        }

        public string Id { get; }
        public string Label { get; }
        public CardActionIcon IconKey { get; }
        public Style IconStyle { get; }
        public bool CanHide { get; }
        public string ProtectionLabel { get; }
        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                // Skipping equal values keeps bindings from getting redundant change events.
                if (_isVisible == value) return;
                _isVisible = value;
                PropertyChanged?.Invoke(this, new(nameof(IsVisible)));
            }
        }
        public bool IsPrimary { get; set; }
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Both previews are computed once at construction; the other display strings are rebuilt on
    /// each read.
    /// </summary>
    private sealed class PerformanceEventRow(PerformanceEvent item)
    {
        private const int NameBudget = 512;
        private const int DetailsBudget = 2048;

        public PerformanceEvent Event { get; } = item;
        public string NamePreview { get; } = CompactPreview(item.Name, NameBudget);
        public string DetailsPreview { get; } = CompactPreview(item.Details, DetailsBudget);
        /// <summary>
        /// This compares raw lengths with the same budgets CompactPreview uses, so it is true
        /// exactly when either preview was shortened.
        /// </summary>
        public bool PreviewCapped => Event.Name.Length > NameBudget || Event.Details.Length > DetailsBudget;

        public string LocalTimestamp => Event.Timestamp.ToLocalTime()
            .ToString("dd/MM HH:mm:ss", LocalizationService.CurrentCulture);
        public string Category => LocalizationService.Get(Event.Category);
        /// <summary>
        /// Durations of 1,000,000 ms or more use G6 (1234567 becomes 1.23457E+06), smaller ones
        /// keep up to three decimals (12.34567 becomes 12.346), and zero or negative shows a dash.
        /// </summary>
        public string DurationPreview => Event.DurationMs > 0
            ? LocalizationService.Format("{0} ms", Event.DurationMs.ToString(
                Event.DurationMs >= 1_000_000 ? "G6" : "0.###",
                LocalizationService.CurrentCulture))
            : "—";
        public string AccessibleName => $"{NamePreview} · {Category} · {LocalTimestamp} · {DurationPreview}";

        public string FullText
        {
            get
            {
                // The full text uses an invariant, millisecond-precise timestamp with UTC offset
                // instead of the short culture-specific one.
                string accessibilityTimestamp = Event.Timestamp.ToLocalTime()
                    .ToString("yyyy-MM-dd HH:mm:ss.fff zzz",
                        System.Globalization.CultureInfo.InvariantCulture);
                // The empty entry leaves a blank line between the header fields and the details.
                return string.Join(Environment.NewLine,
                    Event.Name,
                    LocalizationService.Format("Date : {0}", accessibilityTimestamp),
                    LocalizationService.Format("Catégorie : {0}", Category),
                    LocalizationService.Format("Durée : {0} ms",
                        Event.DurationMs.ToString("R", LocalizationService.CurrentCulture)),
                    LocalizationService.Format("Session : {0}", Event.Session),
                    LocalizationService.Format("Anomalie : {0}",
                        LocalizationService.Get(Event.Anomaly ? "Oui" : "Non")),
                    string.Empty,
                    Event.Details);
            }
        }

        /// <summary>
        /// A value longer than the budget is cut and gets an ellipsis; if the last kept character
        /// is a high surrogate it is dropped too, so a pair is never split (budget 512 with a high
        /// surrogate at index 511 keeps 511 characters).
        /// </summary>
        private static string CompactPreview(string value, int budget)
        {
            if (value.Length <= budget) return value;
            if (char.IsHighSurrogate(value[budget - 1])) budget--;
            return value[..budget] + "…";
        }
    }

    private sealed record PortableFolderChoice(
        QuabenorPortableTransfer.Folder Folder,
        string Label);

    /// <summary>
    /// Corner is fixed while Id can be reassigned; Selector and Preview stay null until controls
    /// are attached.
    /// </summary>
    private sealed class QuickActionSlot(CardQuickActionCorner corner, string id)
    {
        public CardQuickActionCorner Corner { get; } = corner;
        public string Id { get; set; } = id;
        public ComboBox? Selector { get; set; }
        public Button? Preview { get; set; }
    }
}
