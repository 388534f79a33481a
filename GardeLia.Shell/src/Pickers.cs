using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace GardeLia.Shell;

/// <summary>
/// Pickers attached to text fields: a lookup list that filters as the field is typed into, and a
/// calendar for dates. Each field keeps its own list or calendar in a popup beneath it.
/// </summary>
internal static class Pickers
{
    private static readonly DependencyProperty AttachedProperty =
        DependencyProperty.RegisterAttached(
            "PickerAttached", typeof(bool), typeof(Pickers), new PropertyMetadata(false));

    internal static readonly DependencyProperty ListProperty =
        DependencyProperty.RegisterAttached(
            "PickerList", typeof(ListBox), typeof(Pickers), new PropertyMetadata(null));

    private static readonly DependencyProperty PopupProperty =
        DependencyProperty.RegisterAttached(
            "PickerPopup", typeof(Popup), typeof(Pickers), new PropertyMetadata(null));

    private static readonly DependencyProperty AcceptProperty =
        DependencyProperty.RegisterAttached(
            "PickerAccept", typeof(Func<bool>), typeof(Pickers), new PropertyMetadata(null));

    private static readonly DependencyProperty SourceProperty =
        DependencyProperty.RegisterAttached(
            "PickerSource", typeof(Func<IReadOnlyList<LookupItem>>), typeof(Pickers),
            new PropertyMetadata(null));

    private static readonly DependencyProperty OpenCalendarProperty =
        DependencyProperty.RegisterAttached(
            "OpenCalendar", typeof(Action), typeof(Pickers), new PropertyMetadata(null));

    private static readonly DependencyProperty CalendarPopupProperty =
        DependencyProperty.RegisterAttached(
            "CalendarPopup", typeof(Popup), typeof(Pickers), new PropertyMetadata(null));

    internal static readonly DependencyProperty MarkProperty =
        DependencyProperty.RegisterAttached(
            "PickerMark", typeof(bool), typeof(Pickers), new PropertyMetadata(false));

    internal const double MarkWidth = 24;

    /// <summary>
    /// A lookup field: typed, scrolled, and offering the codes that match what is typed, with a
    /// chevron mark that shows the whole list.
    /// </summary>
    internal static FrameworkElement TypeAhead(
        TextBox box, Func<IReadOnlyList<LookupItem>> source, bool closed = true)
    {
        var (list, popup) = Attach(box, source, closed);
        return WithMark(box, Chevron(), () =>
        {
            Show(list, popup, source(), "");
            box.Focus();
        }, "Show the list");
    }

    /// <summary>
    /// The lookup inside a table's cell: the list and its keys without the mark. A field that
    /// already carries a picker is left as it is.
    /// </summary>
    internal static void TypeAheadInCell(
        TextBox box, Func<IReadOnlyList<LookupItem>> source, bool closed = true, bool opensOnFocus = false)
    {
        // One field carries one picker, so a cell reused for a second edit keeps its first list or
        // calendar.
        if (box.GetValue(AttachedProperty) is true) return;
        Attach(box, source, closed);
        // A cell whose list opens on focus offers it as soon as the cell is entered.
        if (opensOnFocus) box.GotKeyboardFocus += (_, _) => ShowFor(box);
    }

    /// <summary>
    /// The list a field offers, for the surface that opens it somewhere else. A field with no
    /// lookup attached has none.
    /// </summary>
    internal static ListBox? ListOf(TextBox box) => box.GetValue(ListProperty) as ListBox;

    private static (ListBox list, Popup popup) Attach(
        TextBox box, Func<IReadOnlyList<LookupItem>> source, bool closed)
    {
        // Set before anything else, so the cell entry points see this field as already taken.
        box.SetValue(AttachedProperty, true);

        var list = new ListBox
        {
            Focusable = false,
            Background = Surfaces.CardBrush,
            Foreground = Surfaces.InkBrush,
            BorderThickness = new Thickness(0),
            MaxHeight = 260,
            MinWidth = 220,
            FontFamily = Surfaces.Body,
            FontSize = 12.5,
            ItemContainerStyle = RowStyle()
        };
        // With horizontal scrolling off, long names are clipped to the list's width and the row
        // text trims with an ellipsis.
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        var popup = new Popup
        {
            PlacementTarget = box,
            Placement = PlacementMode.Bottom,
            Child = new Border
            {
                Background = Surfaces.CardBrush,
                BorderBrush = Surfaces.FieldRuleBrush,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 2, 0, 0),
                Child = list
            },
            AllowsTransparency = true,
            StaysOpen = true
        };
        box.SetValue(ListProperty, list);
        box.SetValue(PopupProperty, popup);
        box.SetValue(SourceProperty, source);
        bool writing = false;
        // Stored on the field so AcceptHighlighted can reach this closure, with its Choose and
        // writing flag, from outside.
        box.SetValue(AcceptProperty, new Func<bool>(() =>
        {
            // Not open means nothing was offered, so nothing is taken and the caller can give the
            // key its usual meaning.
            if (!popup.IsOpen) { popup.IsOpen = false; return false; }
            if (list.SelectedItem is not LookupItem item) { popup.IsOpen = false; return false; }
            Choose(item);
            return true;
        }));

        void Choose(LookupItem item)
        {
            writing = true;                         // setting the code is not a keystroke
            box.Text = item.Code;
            box.CaretIndex = box.Text.Length;
            writing = false;
            popup.IsOpen = false;
        }

        box.TextChanged += (_, _) =>
        {
            // The list follows typing only while the field holds focus, so text set from code or a
            // binding while the field is idle never pops it open; Choose sets writing so its own
            // write does not reopen the list it is closing.
            if (writing || !(box.IsKeyboardFocusWithin
                || FocusManager.GetFocusedElement(FocusManager.GetFocusScope(box)!) == box)) return;
            Show(list, popup, source(), box.Text);
        };

        // Alt+Down or F4 opens the whole list; Down opens it for what is typed. While it is open,
        // Up and Down move the highlight, Tab takes it and moves on, Enter takes it, and Escape
        // closes the list.
        box.PreviewKeyDown += (_, e) =>
        {
            // Alt+Down arrives as Key.System with the real key in SystemKey, so both forms are
            // read the same way.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // The Alt test binds tighter than the F4 test: F4 opens the whole list with any
            // modifiers, Down only with Alt alone.
            if (key == Key.Down && Keyboard.Modifiers == ModifierKeys.Alt || key == Key.F4)
            {
                Show(list, popup, source(), "");
                e.Handled = true;
                return;
            }
            if (!popup.IsOpen)
            {
                if (key == Key.Down)
                {
                    Show(list, popup, source(), box.Text);
                    // The key is claimed only if something matched and the list opened; otherwise
                    // Down keeps its usual meaning in the field.
                    e.Handled = popup.IsOpen;
                }
                return;
            }
            switch (key)
            {
                case Key.Down:
                    // Clamped at the last row; with no highlight, SelectedIndex is -1 and the
                    // first Down lands on row 0.
                    list.SelectedIndex = Math.Min(list.SelectedIndex + 1, list.Items.Count - 1);
                    list.ScrollIntoView(list.SelectedItem);
                    e.Handled = true;
                    break;
                case Key.Up:
                    // Clamped at the first row, so Up on the top row or on no highlight stays on
                    // or selects row 0.
                    list.SelectedIndex = Math.Max(list.SelectedIndex - 1, 0);
                    list.ScrollIntoView(list.SelectedItem);
                    e.Handled = true;
                    break;
                case Key.Tab:
                    // Tab is left unhandled so focus still moves on after the code is taken.
                    if (list.SelectedItem is LookupItem tabbed) Choose(tabbed);
                    popup.IsOpen = false;
                    break;
                case Key.Enter:
                    // Enter with nothing highlighted is left unhandled, so the key reaches the
                    // field and whatever surrounds it.
                    if (list.SelectedItem is LookupItem chosen)
                    {
                        Choose(chosen);
                        e.Handled = true;
                    }
                    break;
                case Key.Escape:
                    popup.IsOpen = false;
                    e.Handled = true;
                    break;
            }
        };

        // Clicking a row takes it.
        list.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (e.OriginalSource is not DependencyObject origin) return;
            // The release may land on the text inside a row, so the row is found from the element
            // that was hit rather than from the sender.
            if (ItemsControl.ContainerFromElement(list, origin) is ListBoxItem row
                && row.Content is LookupItem item)
            {
                Choose(item);
                box.Focus();
            }
        };

        // The click that takes focus selects the whole field, and its release opens the list.
        bool selectOnRelease = false;
        box.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Only the click that brings focus in selects everything; later clicks inside a
            // focused field place the caret as usual.
            if (box.IsKeyboardFocusWithin || !box.IsEnabled) return;
            selectOnRelease = true;
            box.Focus();
            box.SelectAll();
            // Handling the press stops the field from placing the caret and dropping the selection
            // that was just made.
            e.Handled = true;
        };
        box.PreviewMouseLeftButtonUp += (_, _) =>
        {
            // The release would otherwise clear the selection the press made, so it is made again
            // once.
            if (selectOnRelease) { selectOnRelease = false; box.SelectAll(); }
            OpenOnClick(box, list, popup, source);
        };
        // Focus taken while the pointer is pressed over the field counts as a click: open the
        // list and select the contents once the press has settled.
        box.GotKeyboardFocus += (_, _) =>
        {
            // Focus reached by the keyboard does not open the list; only a press that is still
            // down over the field counts as a click.
            if (Mouse.LeftButton != MouseButtonState.Pressed || !box.IsMouseOver) return;
            OpenOnClick(box, list, popup, source);
            selectOnRelease = true;                          // the up that follows is this one
            // Selecting is deferred to input priority so the field's own handling of the press,
            // which places the caret, runs first.
            box.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(box.SelectAll));
        };
        // Leaving the field closes the list and, for a closed list, completes what is typed to
        // the match that exists - the same outcome Enter gives - and leaves it alone when there
        // is none.
        box.LostKeyboardFocus += (_, _) =>
        {
            popup.IsOpen = false;
            // Once the field is no longer in a presentation source, source() and rewriting the
            // text are skipped.
            if (PresentationSource.FromVisual(box) is null) return;   // the shell is closing
            // Only a closed list rewrites the text, and only when the exact match differs from
            // what is typed once trimmed; " ab" becomes "AB" when "AB" is the match, while an
            // unmatched text is left as typed.
            if (closed && LookupFilter.Exact(source(), box.Text) is { } match
                && !string.Equals(match.Code, box.Text.Trim(), StringComparison.Ordinal))
            {
                writing = true;
                box.Text = match.Code;
                writing = false;
            }
        };

        return (list, popup);
    }

    /// <summary>
    /// Whether a picker list is open for this field.
    /// </summary>
    internal static bool IsListOpen(TextBox box)
        => box.GetValue(PopupProperty) is Popup popup && popup.IsOpen;

    /// <summary>
    /// Takes the highlighted code and closes the list. False where there is no list - or no list
    /// open - and nothing was taken.
    /// </summary>
    internal static bool AcceptHighlighted(TextBox box)
        => box.GetValue(AcceptProperty) is Func<bool> accept && accept();

    /// <summary>
    /// Offers the list filtered by the field's current text, and opens it if anything matches.
    /// </summary>
    internal static void ShowFor(TextBox box)
    {
        if (box.GetValue(ListProperty) is not ListBox list) return;
        if (box.GetValue(PopupProperty) is not Popup popup) return;
        if (box.GetValue(SourceProperty) is not Func<IReadOnlyList<LookupItem>> source) return;
        Show(list, popup, source(), box.Text);
    }

    /// <summary>Closes the list, for the surface that closes the cell holding it.</summary>
    internal static void CloseList(TextBox box)
    {
        if (box.GetValue(PopupProperty) is Popup popup) popup.IsOpen = false;
    }

    private static void OpenOnClick(
        TextBox box, ListBox list, Popup popup, Func<IReadOnlyList<LookupItem>> source)
    {
        // A click on an open list, or on a disabled or read-only field, leaves the list as it is.
        if (popup.IsOpen || !box.IsEnabled || box.IsReadOnly) return;
        ShowWhole(list, popup, source(), box.Text);
    }

    /// <summary>
    /// The whole list with the code the field holds highlighted, where it is in the list - the
    /// state a click opens it in.
    /// </summary>
    private static void ShowWhole(
        ListBox list, Popup popup, IReadOnlyList<LookupItem> all, string current)
    {
        // The whole list is shown unfiltered, and then the held code, if any, is highlighted and
        // scrolled into view.
        Show(list, popup, all, "");
        if (LookupFilter.Exact(all, current) is not { } held) return;
        if (list.ItemsSource is IReadOnlyList<LookupItem> shown
            && shown.ToList().FindIndex(i => i.Code == held.Code) is var index and >= 0)
        {
            list.SelectedIndex = index;
            list.ScrollIntoView(list.SelectedItem);
        }
    }

    /// <summary>
    /// Raises a press on the field, as the pointer would: it takes focus and selects the contents.
    /// </summary>
    internal static void Press(TextBox box)
    {
        box.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount,
            MouseButton.Left) { RoutedEvent = UIElement.PreviewMouseLeftButtonDownEvent });
    }

    /// <summary>
    /// Raises the release that completes a press on the field, which opens the list.
    /// </summary>
    internal static void Click(TextBox box)
    {
        box.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount,
            MouseButton.Left) { RoutedEvent = UIElement.PreviewMouseLeftButtonUpEvent });
    }

    private static void Show(
        ListBox list, Popup popup, IReadOnlyList<LookupItem> all, string typed)
    {
        // An empty or blank filter offers up to 200 codes, while typed text offers at most 12
        // matches, so a short prefix stays a short list.
        var matches = LookupFilter.Match(all, typed, string.IsNullOrWhiteSpace(typed) ? 200 : 12);
        list.ItemsSource = matches;
        // Typed text highlights the first match so Enter or Tab takes it at once; the whole list
        // starts with nothing highlighted, so Enter alone takes nothing.
        list.SelectedIndex = matches.Count > 0 && typed.Trim().Length > 0 ? 0 : -1;
        // With no match the list closes rather than showing an empty frame; with "zz" matching
        // nothing, the popup shuts while the text stays as typed.
        popup.IsOpen = matches.Count > 0;
    }

    private static Style RowStyle()
    {
        var face = new FrameworkElementFactory(typeof(TextBlock));
        face.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Shown"));
        face.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        var row = new FrameworkElementFactory(typeof(Border), "row");
        row.SetValue(Border.PaddingProperty, new Thickness(8, 4, 8, 4));
        row.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        row.AppendChild(face);
        var template = new ControlTemplate(typeof(ListBoxItem)) { VisualTree = row };
        template.Triggers.Add(new Trigger
        {
            Property = ListBoxItem.IsSelectedProperty, Value = true
        }.Also(t => t.Setters.Add(new Setter(Border.BackgroundProperty, Surfaces.SelectionBrush, "row"))));
        template.Triggers.Add(new Trigger
        {
            Property = UIElement.IsMouseOverProperty, Value = true
        }.Also(t => t.Setters.Add(new Setter(Border.BackgroundProperty, Surfaces.SelectionBrush, "row"))));
        var style = new Style(typeof(ListBoxItem));
        style.Setters.Add(new Setter(Control.TemplateProperty, template));
        style.Setters.Add(new Setter(Control.ForegroundProperty, Surfaces.InkBrush));
        // Rows never take focus, so the field keeps the keyboard while the list is open.
        style.Setters.Add(new Setter(UIElement.FocusableProperty, false));
        return style;
    }

    /// <summary>
    /// A date field with a calendar beneath it, opened from its mark or by Alt+Down or F4. A date
    /// picked in the calendar is written to the field in the given format.
    /// </summary>
    internal static FrameworkElement DateBox(TextBox box, Func<string> format)
    {
        var (calendar, popup) = AttachCalendar(box, format);
        return WithMark(box, CalendarMark(), () => OpenCalendar(box, calendar, popup, format()),
            "Open the calendar");
    }

    /// <summary>
    /// The calendar inside a table's cell, without the mark: opened by the keyboard or through
    /// <see cref="OpenCalendarIn"/>. A field that already carries a picker is left as it is.
    /// </summary>
    internal static void DateInCell(TextBox box, Func<string> format)
    {
        if (box.GetValue(AttachedProperty) is true) return;
        box.SetValue(AttachedProperty, true);
        var (calendar, popup) = AttachCalendar(box, format);
        box.SetValue(OpenCalendarProperty, new Action(() => OpenCalendar(box, calendar, popup, format())));
    }

    /// <summary>
    /// Opens the calendar of a date field attached in a cell. False where the field has no
    /// calendar and nothing was opened.
    /// </summary>
    internal static bool OpenCalendarIn(TextBox box)
    {
        if (box.GetValue(OpenCalendarProperty) is not Action open) return false;
        open();
        return true;
    }

    internal static bool IsCalendarOpen(TextBox box)
        => box.GetValue(CalendarPopupProperty) is Popup popup && popup.IsOpen;

    internal static bool HasList(TextBox box) => ListOf(box) is not null;

    internal static bool HasCalendar(TextBox box)
        => box.GetValue(CalendarPopupProperty) is Popup;

    /// <summary>The field's own calendar, for the surface that places it against a table.</summary>
    internal static Calendar? CalendarOf(TextBox box)
        => box.GetValue(CalendarPopupProperty) is Popup popup
            && popup.Child is Border border && border.Child is Calendar calendar ? calendar : null;

    private static (Calendar calendar, Popup popup) AttachCalendar(TextBox box, Func<string> format)
    {
        var calendar = new Calendar
        {
            Margin = new Thickness(4),
            IsTodayHighlighted = true
        };
        var popup = new Popup
        {
            PlacementTarget = box,
            Placement = PlacementMode.Bottom,
            Child = new Border
            {
                Background = Surfaces.CardBrush,
                BorderBrush = Surfaces.FieldRuleBrush,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 2, 0, 0),
                Child = calendar
            },
            StaysOpen = false,
            AllowsTransparency = true
        };
        box.SetValue(CalendarPopupProperty, popup);
        // A movement key moves the selection without writing it to the field; Enter or Space
        // writes the highlighted date. A pointer choice writes at once.
        bool moving = false;
        void Write(DateTime d)
        {
            // Written with the invariant culture so the format string alone decides the text,
            // whatever the user's locale.
            box.Text = DateOnly.FromDateTime(d).ToString(format(),
                System.Globalization.CultureInfo.InvariantCulture);
            box.CaretIndex = box.Text.Length;
            popup.IsOpen = false;
            box.Focus();
        }

        calendar.SelectedDatesChanged += (_, _) =>
        {
            // Movement keys set moving, so arrowing through days shifts the selection without
            // writing or closing; the IsOpen test keeps the selection set by OpenCalendar from
            // writing the field.
            if (!moving && calendar.SelectedDate is { } d && popup.IsOpen) Write(d);
        };
        calendar.PreviewKeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Left or Key.Right or Key.Up or Key.Down
                    or Key.PageUp or Key.PageDown or Key.Home or Key.End:
                    moving = true;
                    break;
                case Key.Enter or Key.Space:            // choose the highlighted date
                    // With no date selected, Enter takes the shown date, which OpenCalendar sets
                    // to the field's date or today.
                    Write(calendar.SelectedDate ?? calendar.DisplayDate);
                    e.Handled = true;
                    break;
                case Key.Escape:                        // keep the typed text; leave
                    popup.IsOpen = false;
                    box.Focus();
                    e.Handled = true;
                    break;
            }
        };
        // Once the calendar has dealt with the key, the movement is over.
        calendar.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler((_, _) => moving = false),
            handledEventsToo: true);
        // The calendar keeps the mouse captured after a date is picked; release it on every
        // release over the calendar, or the rest of the window stops taking the pointer.
        calendar.PreviewMouseUp += (_, _) =>
        {
            if (Mouse.Captured is System.Windows.Controls.Primitives.CalendarItem)
                Mouse.Capture(null);
        };
        box.PreviewKeyDown += (_, e) =>
        {
            // A field reports Alt+Down as SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key == Key.Down && Keyboard.Modifiers == ModifierKeys.Alt || key == Key.F4)
            {
                OpenCalendar(box, calendar, popup, format());
                e.Handled = true;
            }
        };
        return (calendar, popup);
    }


    private static void OpenCalendar(TextBox box, Calendar calendar, Popup popup, string format)
    {
        var current = DateInput.ParseDate(box.Text, format);
        // A field that does not parse opens on today's month with nothing selected.
        calendar.DisplayDate = (current ?? DateOnly.FromDateTime(DateTime.Today)).ToDateTime(TimeOnly.MinValue);
        calendar.SelectedDate = current?.ToDateTime(TimeOnly.MinValue);
        popup.IsOpen = true;
        // Focus goes to the calendar so its arrow keys and Enter work at once; the field's focus
        // is given back by Write or Escape.
        calendar.Focus();
    }

    /// <summary>
    /// The field with its picker's button at its right edge. The returned grid takes over the
    /// field's width, margin and alignment; the caller places it.
    /// </summary>
    private static FrameworkElement WithMark(TextBox box, UIElement mark, Action open, string name)
    {
        // The mark sits inside the field's face, so the text is kept clear of it.
        var padding = box.Padding;
        // The right padding grows by the mark's width, so text stops short of the button that sits
        // over the field's right edge.
        box.Padding = new Thickness(padding.Left, padding.Top, padding.Right + MarkWidth, padding.Bottom);
        var host = new Grid
        {
            Width = box.Width,
            Margin = box.Margin,
            HorizontalAlignment = box.HorizontalAlignment,
            VerticalAlignment = box.VerticalAlignment
        };
        // The grid now holds the field's width, margin and alignment; the field fills the grid so
        // the mark lines up with its right edge.
        box.Margin = new Thickness(0);
        box.Width = double.NaN;
        box.HorizontalAlignment = HorizontalAlignment.Stretch;
        // The mark is a pressable thing, not field content: its own face and its own template,
        // not the text-box style it would otherwise resolve from its target type.
        var button = new Button
        {
            Width = MarkWidth,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Stretch,
            Margin = new Thickness(0, 1, 1, 1),      // inside the field's frame, above its border
            Focusable = false,
            Cursor = Cursors.Hand,
            Template = MarkTemplate(),
            Content = mark,
            ToolTip = name
        };
        button.SetValue(Surfaces.ProductControlProperty, true);
        button.SetValue(MarkProperty, true);
        // The mark is named after its action and the field it belongs to.
        var fieldName = AutomationProperties.GetName(box);
        AutomationProperties.SetName(button,
            fieldName.Length == 0 ? name : name + ": " + fieldName);
        button.Click += (_, _) => open();
        button.IsEnabled = box.IsEnabled;
        // The mark follows the field's enabled state for as long as the field lives, and the
        // template hides it while disabled.
        box.IsEnabledChanged += (_, _) => button.IsEnabled = box.IsEnabled;
        host.Children.Add(box);
        host.Children.Add(button);
        return host;
    }

    /// <summary>
    /// Whether an element is a picker's mark - the lookup's chevron or the date's calendar - for
    /// a caller that steps past it when sizing.
    /// </summary>
    internal static bool IsMark(DependencyObject d)
        => d.GetValue(MarkProperty) is true;

    /// <summary>
    /// The mark's face and its states: highlighted on hover, ruled while pressed, and hidden
    /// while disabled.
    /// </summary>
    internal static ControlTemplate MarkTemplate()
    {
        var face = new FrameworkElementFactory(typeof(Border), "face");
        face.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        var pointer = new FrameworkElementFactory(typeof(ContentPresenter));
        pointer.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        pointer.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        face.AppendChild(pointer);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = face };
        template.Triggers.Add(new Trigger { Property = UIElement.IsMouseOverProperty, Value = true }
            .Also(t => t.Setters.Add(new Setter(Border.BackgroundProperty, Surfaces.SelectionBrush, "face"))));
        template.Triggers.Add(new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true }
            .Also(t => t.Setters.Add(new Setter(Border.BackgroundProperty, Surfaces.FieldRuleBrush, "face"))));
        // A disabled mark is made fully transparent rather than dimmed.
        template.Triggers.Add(new Trigger { Property = UIElement.IsEnabledProperty, Value = false }
            .Also(t => t.Setters.Add(new Setter(UIElement.OpacityProperty, 0.0, "face"))));
        return template;
    }

    private static UIElement Chevron()
    {
        var path = new Path
        {
            Data = Geometry.Parse("M 0,0 L 4.5,4.5 L 9,0"),
            Stroke = Surfaces.InkSoftBrush,
            StrokeThickness = 1.6,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            SnapsToDevicePixels = true
        };
        return path;
    }

    private static UIElement CalendarMark()
    {
        var path = new Path
        {
            Data = Geometry.Parse(CalendarMarkData),
            Stroke = Surfaces.InkSoftBrush,
            StrokeThickness = 1.2,
            SnapsToDevicePixels = true
        };
        return path;
    }


    internal const string CalendarMarkData =
        "M 0.5,2 H 11.5 V 11.5 H 0.5 Z M 0.5,5 H 11.5 M 3.5,0.5 V 3 M 8.5,0.5 V 3";
}

internal static class PresentationFrameworkExtensions
{
    /// <summary>Runs <paramref name="apply"/> on <paramref name="value"/> and returns it.</summary>
    internal static T Also<T>(this T value, Action<T> apply) { apply(value); return value; }
}
