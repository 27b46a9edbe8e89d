/*
 * Date entry control that pairs a text box with a popup month calendar and keeps both in step with
 * the SelectedDate dependency property. Typed text is parsed by CommitText on Enter or focus loss,
 * while calendar clicks and the Today button set the date directly; each path ends by calling
 * ShowDate so the text is reformatted and any error styling cleared. Every change of the property
 * passes through DateChanged, which refreshes the text, redraws the calendar if the popup is open
 * and raises the bubbling SelectedDateChanged event. The month on display lives in _month, reset
 * each time the popup opens and moved by the previous and next buttons.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Globalization;
using FusePlayer.Services;

namespace FusePlayer.Controls;

public partial class FuseDatePicker : UserControl
{
    /// <summary>
    /// Two-way by default, so a plain binding writes picked dates back to its source; every change
    /// runs DateChanged.
    /// </summary>
    public static readonly DependencyProperty SelectedDateProperty =
        DependencyProperty.Register(nameof(SelectedDate), typeof(DateTime?), typeof(FuseDatePicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, DateChanged));

    /// <summary>
    /// Bubbles up from the picker so ancestors can react to date changes without holding a
    /// reference to it.
    /// </summary>
    public static readonly RoutedEvent SelectedDateChangedEvent = EventManager.RegisterRoutedEvent(
        nameof(SelectedDateChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(FuseDatePicker));

    /// <summary>
    /// Always the first day of the displayed month; RenderCalendar counts the leading cells from
    /// this day's weekday.
    /// </summary>
    private DateTime _month = new(DateTime.Today.Year, DateTime.Today.Month, 1);

    public FuseDatePicker()
    {
        InitializeComponent();
        LocalizationService.ApplyToElement(this);
    }

    public DateTime? SelectedDate
    {
        get => (DateTime?)GetValue(SelectedDateProperty);
        // Strips the time of day, so a value set here compares equal to the midnight dates the
        // calendar buttons carry.
        set => SetValue(SelectedDateProperty, value?.Date);
    }

    /// <summary>
    /// Set by a failed CommitText and cleared by ShowDate, so it reflects only the last parse or
    /// assignment.
    /// </summary>
    public bool HasValidationError { get; private set; }

    public event RoutedEventHandler SelectedDateChanged
    {
        add => AddHandler(SelectedDateChangedEvent, value);
        remove => RemoveHandler(SelectedDateChangedEvent, value);
    }

    private static void DateChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        var self = (FuseDatePicker)sender;
        // The named elements are assigned by InitializeComponent, so a change arriving before that
        // has nothing to update.
        if (self.DateText is null)
        {
            return;
        }

        self.ShowDate();
        if (self.CalendarPopup.IsOpen)
        {
            self.RenderCalendar();
        }

        self.RaiseEvent(new RoutedEventArgs(SelectedDateChangedEvent, self));
    }

    private void ShowDate()
    {
        // Any successful assignment replaces whatever invalid text was showing, so the error
        // styling goes too; a null date shows an empty box.
        HasValidationError = false;
        DateText.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
        DateText.ToolTip = null;
        DateText.Text = SelectedDate?.ToString("d", LocalizationService.CurrentCulture) ?? "";
    }

    /// <summary>
    /// Tries the current culture first, then the year-month-day form in the invariant culture, so
    /// that form is accepted in any locale. On failure the typed text stays, shown in the error
    /// colour with a tooltip.
    /// </summary>
    public bool CommitText()
    {
        if (DateTime.TryParse(DateText.Text, LocalizationService.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out var date) ||
            DateTime.TryParseExact(DateText.Text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
        {
            SelectedDate = date.Date;
            // Called explicitly because assigning an unchanged date raises no property change, yet
            // the text still needs reformatting and the error state clearing.
            ShowDate();
            return true;
        }

        HasValidationError = true;
        DateText.SetResourceReference(Control.ForegroundProperty, "Error");
        DateText.ToolTip = LocalizationService.Get("Saisissez une date valide ou utilisez le calendrier.");
        return false;
    }

    private void DateText_OnLostFocus(object sender, KeyboardFocusChangedEventArgs args) => CommitText();

    private void DateText_OnKeyDown(object sender, KeyEventArgs args)
    {
        if (args.Key is not Key.Enter)
        {
            return;
        }

        // Marks Enter handled so the key goes no further up the tree once the text is committed.
        args.Handled = true;
        CommitText();
    }

    private void CalendarPopup_OnOpened(object sender, EventArgs args)
    {
        // Opens on the selected month, or on the current month when no date is chosen.
        var value = SelectedDate ?? DateTime.Today;
        _month = new DateTime(value.Year, value.Month, 1);
        RenderCalendar();
    }

    /// <summary>
    /// Rebuilds both grids from scratch: seven weekday headers rotated to the culture's first day
    /// of week, then 42 day cells, six rows of seven, enough for any month plus the days borrowed
    /// from its neighbours.
    /// </summary>
    private void RenderCalendar()
    {
        var culture = LocalizationService.CurrentCulture;
        MonthText.Text = _month.ToString("MMMM yyyy", culture);
        Weekdays.Children.Clear();
        Days.Children.Clear();
        var firstDay = (int)culture.DateTimeFormat.FirstDayOfWeek;
        // Rotates the day names: in a Monday-first culture the last offset gives (1 + 6) % 7 = 0,
        // putting Sunday last.
        for (var offset = 0; offset < 7; offset++)
        {
            var weekday = new TextBlock
            {
                Text = culture.DateTimeFormat.AbbreviatedDayNames[(firstDay + offset) % 7],
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 11
            };
            weekday.SetResourceReference(Control.ForegroundProperty, "TextSecondary");
            Weekdays.Children.Add(weekday);
        }

        // Cells before day 1: a month starting on Wednesday (3) in a Monday-first culture gives (3
        // - 1 + 7) % 7 = 2, so the grid opens with the previous month's last two days.
        var leading = ((int)_month.DayOfWeek - firstDay + 7) % 7;
        for (var index = 0; index < 42; index++)
        {
            // Works in ticks so the range can be checked before building a DateTime, whose
            // constructor throws outside it.
            var ticks = _month.Ticks + (index - leading) * TimeSpan.TicksPerDay;
            // Only the first and last supported months reach this; an empty Border keeps later
            // cells in their grid positions.
            if (ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks)
            {
                Days.Children.Add(new Border());
                continue;
            }

            var date = new DateTime(ticks);
            var button = new ToggleButton
            {
                Content = date.Day.ToString(culture),
                Height = 32,
                Margin = new Thickness(1),
                IsChecked = SelectedDate?.Date == date,
                ToolTip = date.ToString("D", culture),
                Style = (Style)FindResource("FuseCalendarButton")
            };
            // Days from neighbouring months get a dimmed style derived from the base one; its
            // trigger switches to accent text once checked, since a click toggles the button
            // before Click runs.
            if (date.Month != _month.Month && button.IsChecked != true)
            {
                button.Style = new Style(typeof(ToggleButton), button.Style)
                {
                    Setters = { new Setter(Control.ForegroundProperty, new DynamicResourceExtension("TextSecondary")) },
                    Triggers = { new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true, Setters = { new Setter(Control.ForegroundProperty, new DynamicResourceExtension("TextOnAccent")) } } }
                };
            }

            // Today is marked by border colour alone, independent of selection.
            if (date == DateTime.Today)
            {
                button.SetResourceReference(Control.BorderBrushProperty, "BorderActive");
            }

            // Each iteration declares its own date, so every handler captures its own cell's day.
            button.Click += (_, _) =>
            {
                SelectedDate = date;
                ShowDate();
                CalendarPopup.IsOpen = false;
            };
            Days.Children.Add(button);
        }
    }

    private void Previous_OnClick(object sender, RoutedEventArgs args)
    {
        // AddMonths throws below the first supported month, so navigation stops there.
        if (_month.Year == 1 && _month.Month == 1)
        {
            return;
        }

        _month = _month.AddMonths(-1);
        RenderCalendar();
    }

    private void Next_OnClick(object sender, RoutedEventArgs args)
    {
        // Likewise the last supported month is the upper stop.
        if (_month.Year == 9999 && _month.Month == 12)
        {
            return;
        }

        _month = _month.AddMonths(1);
        RenderCalendar();
    }

    private void Today_OnClick(object sender, RoutedEventArgs args)
    {
        SelectedDate = DateTime.Today;
        ShowDate();
        CalendarPopup.IsOpen = false;
    }
}
