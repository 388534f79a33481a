using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Automation;
using GardeLia.Kernel;
using GardeLia.RealEstate;

namespace GardeLia.Shell;

/// <summary>The lease tab, in the same furniture as every other surface: headings, named rows, a table only where the data is a table, and actions that leave the tab rather than opening a window.</summary>
internal static partial class LeaseSurfaces
{
    /// <summary>The tab heading of the charge-codes page.</summary>
    internal const string ChargeCodesTitle = "Charge codes";

    /// <summary>
    /// Every typed box, combo and date box shares this height so a row of mixed fields lines up.
    /// </summary>
    private const double FieldHeight = 30;

    /// <summary>Tagged on every limit line a surface tints, because a TextBlock carries no property of its own to find it by.</summary>
    internal const string HintTag = "field-hint";

    /// <summary>A limit line's own words, kept the first time the line is marked so a problem can take their place and give it back. A ConditionalWeakTable so a line carries its own words and is gone with them.</summary>
    private static readonly ConditionalWeakTable<System.Windows.Controls.TextBlock, string> HintWords = new();

    /// <summary>The lease's details and how it recognises the rent, read back from what was just saved.</summary>
    internal static FrameworkElement ReviewPane(LeaseReviewVm vm, System.Action? onClose = null)
    {
        // Paper background and side margins match the other lease surfaces; the tab supplies the
        // heading above.
        var stack = Panel(new(18, 0, 18, 6));
        // The heading names this lease; the lease can change without the tab changing.
        stack.Children.Add(Surfaces.Heading("Lease " + vm.LeaseId));
        // The facts sit side by side in one horizontal row, so a long tenant or property name
        // widens the row rather than wrapping it.
        var details = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 0, 0, 8) };
        details.Children.Add(Fact("Property", vm.Property));
        details.Children.Add(Fact("Tenant", vm.Tenant));
        details.Children.Add(Fact("Type", vm.Type));
        details.Children.Add(Fact("Term", vm.Term));
        details.Children.Add(Surfaces.Pair("Contracted", vm.ContractedText));
        stack.Children.Add(details);

        // An empty note means the lease renews nothing, and then no line is drawn at all.
        if (vm.RenewalNote.Length > 0)
        {
            stack.Children.Add(Surfaces.Line(vm.RenewalNote, Colors.Transparent));
        }

        stack.Children.Add(Surfaces.Heading("Rent steps"));
        stack.Children.Add(Surfaces.Grid(
            vm.Steps,
            ("Step", nameof(RentStepRowVm.Step), true, false, true),
            ("Months", nameof(RentStepRowVm.Months), true, false, true),
            ("Monthly rent", nameof(RentStepRowVm.MonthlyRent), true, false, true),
            ("Step total", nameof(RentStepRowVm.StepTotal), true, false, true), rowTint: nameof(RentStepRowVm.IsRentFree)));

        stack.Children.Add(Surfaces.Heading("How it recognises"));
        stack.Children.Add(Surfaces.Line(vm.RecognitionNote, Colors.Transparent));
        stack.Children.Add(Surfaces.Line(vm.StraightLineNote, Colors.Transparent));
        // An empty cash note draws no line, so the recognition section keeps only what applies.
        if (vm.CashReceivedNote.Length > 0) { stack.Children.Add(Surfaces.Line(vm.CashReceivedNote, Colors.Transparent)); }

        // The total row is appended only when there is one, so the grid's last row is a total only
        // for a schedule that sums; the total row is tinted through IsTotal.
        var rows = vm.ScheduleTotal is null
            ? vm.Schedule.ToList()
            : vm.Schedule.Append(vm.ScheduleTotal).ToList();
        stack.Children.Add(Surfaces.Grid(
            rows,
            ("Month", nameof(ScheduleRowVm.Month), false, false, false),
            ("Period", nameof(ScheduleRowVm.Period), false, false, false),
            ("Days", nameof(ScheduleRowVm.Days), true, false, true),
            ("Cash rent", nameof(ScheduleRowVm.CashRent), true, false, true),
            ("Recognised", nameof(ScheduleRowVm.Recognised), true, false, true),
            ("Straight-line adjustment", nameof(ScheduleRowVm.Adjustment), true, false, true),
            rowTint: nameof(ScheduleRowVm.IsPartPeriod), totalTint: nameof(ScheduleRowVm.IsTotal)));

        // The line turns to the flag tint only when the note starts with this exact phrase,
        // compared ordinally; rewording the note elsewhere silently drops the tint.
        var tie = Surfaces.Line(vm.TieNote, vm.TieNote.StartsWith("RECOGNITION DOES NOT TIE", StringComparison.Ordinal)
            ? Surfaces.FlagTint : Colors.Transparent);
        tie.FontFamily = Surfaces.BodySemiBold;
        stack.Children.Add(tie);

        stack.Children.Add(Surfaces.Heading("Charges on this lease"));
        // An empty charge list shows a sentence instead of an empty grid with bare headers.
        if (vm.Charges.Count > 0)
        {
            stack.Children.Add(Surfaces.Grid(vm.Charges,
                ("Charge", nameof(LeaseChargeRowVm.Label), false, false, false),
                ("Amount", nameof(LeaseChargeRowVm.Amount), true, false, true),
                ("Period covered", nameof(LeaseChargeRowVm.Period), false, false, false),
                ("VAT treatment", nameof(LeaseChargeRowVm.Treatment), false, false, false),
                ("Defers", nameof(LeaseChargeRowVm.Defers), false, false, false)));
        }
        else
        {
            stack.Children.Add(Surfaces.Line("No charges beyond rent on this lease. A deposit, service charge or fee is a payment on the schedule when the lease is entered.", Colors.Transparent));
        }

        // Without a close action the pane has no buttons at all, so it can be embedded where
        // leaving makes no sense.
        if (onClose is not null)
        {
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 10, 0, 0) };
            actions.Children.Add(AppSurfaces.Button("Back to leases", false, onClose));
            stack.Children.Add(actions);
        }

        return stack;
    }

    /// <summary>A review fact — a plain word on the left (Body), the value after it in Medium — so the pair never crowds, whatever the value and whatever the window.</summary>
    private static StackPanel Fact(string label, string value)
    {
        // Pair is expected to hold the label first and the value second; if it ever has fewer than
        // two children the value keeps Pair's own face.
        var pair = Surfaces.Pair(label, value);
        if (pair.Children.Count > 1 && pair.Children[1] is TextBlock text) { text.FontFamily = Surfaces.BodyMedium; }
        return pair;
    }

    private static StackPanel Panel(Thickness margin) => new() { Margin = margin, Background = Surfaces.PaperBrush };

    /// <summary>
    /// The label, the box, and any limit note stack in one column; MarkHeaderFields later finds the
    /// box and the note inside this column, so both must stay its descendants.
    /// </summary>
    private static StackPanel TextField(string label, string path, double width, bool enabled = true, bool rtl = false,
        Func<TextBox, FrameworkElement>? pick = null, string? hint = null)
    {
        var column = new StackPanel { Margin = new(0, 0, 12, 0) };
        column.Children.Add(new System.Windows.Controls.TextBlock { Text = label, FontFamily = Surfaces.Body, FontSize = 11, Foreground = Surfaces.InkSoftBrush });
        // The field's accessible name is its label, not the text lines around it.
        var box = Surfaces.Dressed(new TextBox
        {
            Width = width, Height = FieldHeight, FontFamily = rtl ? Surfaces.Arabic : Surfaces.Body, FontSize = 12.5,
            Padding = new(6, 4, 6, 4), Margin = new(0, 3, 0, 0), VerticalContentAlignment = VerticalAlignment.Center,
            BorderBrush = Surfaces.RuleBrush, IsEnabled = enabled, FlowDirection = rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
            Foreground = enabled ? Surfaces.InkBrush : Surfaces.InkSoftBrush,
        });
        // PropertyChanged pushes every keystroke to the view model, which is what lets the entry
        // page refresh its preview as the person types.
        box.SetBinding(TextBox.TextProperty, new Binding(path) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        // Assistive technology reads the label as the field's name; MarkHeaderFields also reuses
        // this name when it writes a problem onto the limit line.
        AutomationProperties.SetName(box, label);
        // A picker wraps the box rather than replacing it, so Find still reaches the TextBox
        // through the logical tree.
        column.Children.Add(pick is null ? box : pick(box));
        // The field's limit note, in plain words, under the box.
        if (hint is not null)
        {
            column.Children.Add(Hint(hint, width));
        }
        return column;
    }

    /// <summary>Marks each header field with the problem found for it: its limit line carries the message and its border turns warm.</summary>
    private static void MarkHeaderFields(Panel header, IReadOnlyList<LeaseProblem> problems)
    {
        // Only StackPanel children are columns; anything else in the header row is passed over.
        foreach (var column in header.Children.OfType<StackPanel>())
        {
            var box = Find<TextBox>(column);
            var hint = column.Children.OfType<TextBlock>().FirstOrDefault(t => Equals(t.Tag, HintTag));
            // A column with no box or no tagged limit line, such as an enum combo or a field
            // without a hint, is never marked.
            if (box is null || hint is null) { continue; }
            // Problems are matched to a field by its binding path, so LeaseProblem.Field must
            // equal the bound property name exactly, for example "LeaseId".
            var path = BindingOperations.GetBinding(box, TextBox.TextProperty)?.Path?.Path;
            // Only the first problem for a field shows; a field with none has its limit line given
            // back its own words.
            var problem = problems.FirstOrDefault(p => p.Part == LeasePart.Header && p.Field == path);
            // The line's own words, kept from the first time it was marked, so a problem's message can replace and restore them.
            Surfaces.FieldErrorLine(hint, HintWords.GetValue(hint, h => h.Text), AutomationProperties.GetName(box), problem?.Message);
            // A field with a problem takes the warm rule colour, twice as thick.
            box.BorderBrush = problem is null ? Surfaces.FieldRuleBrush : Surfaces.EndpaperBrush;
            // A clean field is put back to the normal rule brush and width, so marking is undone
            // on the next refresh rather than left behind.
            box.BorderThickness = new(problem is null ? 1 : 2);
        }
    }

    /// <summary>
    /// Depth-first over the logical tree, returning the first match; null when the subtree holds
    /// none.
    /// </summary>
    private static T? Find<T>(DependencyObject root) where T : DependencyObject
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (child is T found) { return found; }
            if (Find<T>(child) is T deeper) { return deeper; }
        }
        return null;
    }

    /// <summary>The lease was saved, with its label and how it books, always visible.</summary>
    internal static Border SaveBanner(bool saved, string text)
    {
        // A banner that is not saved takes the warm border, the flag background and warm text; the
        // tag lets other code find the banner in the tree.
        var banner = new Border
        {
            Tag = "lease-save-banner",
            BorderBrush = saved ? Surfaces.AffirmBrush : Surfaces.EndpaperBrush,
            BorderThickness = new(1),
            Background = saved ? Surfaces.CardBrush : new SolidColorBrush(Surfaces.FlagTint),
            Padding = new(12, 8, 12, 8),
            Margin = new(18, 18, 18, 0),
            MaxWidth = 860,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new System.Windows.Controls.TextBlock
            {
                Text = text, FontFamily = Surfaces.BodySemiBold, FontSize = 12, TextWrapping = TextWrapping.Wrap,
                Foreground = saved ? Surfaces.InkBrush : Surfaces.EndpaperBrush,
            },
        };
        return banner;
    }

    /// <summary>A limit note's words, tagged so MarkHeaderFields can tint the line in place.</summary>
    internal static System.Windows.Controls.TextBlock Hint(string text, double width = double.NaN)
    {
        // With no width given the note wraps at 720; otherwise it wraps at its field's width so it
        // never runs past the box above.
        return new System.Windows.Controls.TextBlock
        {
            Text = text,
            FontFamily = Surfaces.Body, FontSize = 10.5, Foreground = Surfaces.InkSoftBrush,
            TextWrapping = TextWrapping.Wrap, MaxWidth = double.IsNaN(width) ? 720 : width, HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new(0, 3, 0, 0),
            Tag = HintTag,
        };
    }

    /// <summary>A combo box over a fixed set of words — <typeparamref name="T"/> holds the stored value (an enum name), shown through its display form.</summary>
    private static StackPanel EnumField<T>(string label, Func<T> get, Action<T> set, double width, bool enabled = true, string? hint = null) where T : struct, Enum
    {
        // The combo's items are the enum's display words in declaration order, so an item's index
        // is also that value's position in the values array.
        var column = new StackPanel { Margin = new(0, 0, 12, 0) };
        column.Children.Add(new System.Windows.Controls.TextBlock { Text = label, FontFamily = Surfaces.Body, FontSize = 11, Foreground = Surfaces.InkSoftBrush });
        var combo = Surfaces.Picker(width);
        combo.Margin = new(0, 3, 0, 0);
        combo.Height = FieldHeight;
        combo.IsEnabled = enabled;
        var values = Enum.GetValues<T>();
        foreach (var value in values) { combo.Items.Add(SurfaceData.EnumWords(value)); }
        // If the current value is not among the enum's values, IndexOf gives -1 and nothing is
        // selected.
        combo.SelectedIndex = Array.IndexOf(values, get());
        // A cleared selection (index -1) writes nothing back.
        combo.SelectionChanged += (_, _) => { if (combo.SelectedIndex >= 0) { set(values[combo.SelectedIndex]); } };
        column.Children.Add(combo);
        if (hint is not null) { column.Children.Add(Hint(hint, width)); }
        return column;
    }

    /// <summary>An editable grid for the lease's own rows, with any read-only columns after the typed ones.</summary>
    private static DataGrid EditableGrid<T>(IEnumerable<T> items, (string Header, string Path, double Width, bool Figures)[] editable,
        (string Header, string Path, double Width)[]? readOnly = null)
    {
        // CanUserAddRows is off, so rows come only from the view model's add and remove actions.
        var grid = new DataGrid
        {
            ItemsSource = items,
            AutoGenerateColumns = false, CanUserAddRows = false, IsReadOnly = false,
            HeadersVisibility = DataGridHeadersVisibility.Column, GridLinesVisibility = DataGridGridLinesVisibility.All,
            Background = Surfaces.CardBrush, RowHeight = 32, FontFamily = Surfaces.Body, FontSize = 12, SelectionUnit = DataGridSelectionUnit.Cell,
            HorizontalAlignment = HorizontalAlignment.Left, MaxHeight = Surfaces.GridHeightFor(6), BorderBrush = Surfaces.RuleBrush,
        };
        Surfaces.PaintGrid(grid, ruled: true);
        // Store what was typed when the cell edit commits, so nothing keyed is lost when the view is refreshed.
        grid.CellEditEnding += (_, e) =>
        {
            if (e.EditAction == DataGridEditAction.Commit && e.EditingElement is TextBox box)
            {
                box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            }
        };
        // Every column, editable or read-only, needs a fixed numeric Width, because the grid's own
        // width is summed from them below.
        foreach (var (header, path, width, figures) in editable)
        {
            var column = new DataGridTextColumn
            {
                Header = header, Binding = new Binding(path) { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus }, Width = width,
                HeaderStyle = Surfaces.GridHeaderStyle(figures), EditingElementStyle = Surfaces.GridEditingStyle(figures),
            };
            var style = new System.Windows.Style(typeof(System.Windows.Controls.TextBlock))
            {
                Setters =
                {
                    new Setter(FrameworkElement.MarginProperty, new Thickness(6, 0, 6, 0)),
                    new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(System.Windows.Controls.TextBlock.ForegroundProperty, Surfaces.InkBrush),
                },
            };
            // Figures sit to the right of their column, in the figure face.
            if (figures)
            {
                style.Setters.Add(new Setter(System.Windows.Controls.TextBlock.TextAlignmentProperty, TextAlignment.Right));
                style.Setters.Add(new Setter(System.Windows.Documents.TextElement.FontFamilyProperty, Surfaces.Figures));
            }
            column.ElementStyle = style;
            grid.Columns.Add(column);
        }

        // A null read-only list adds no columns.
        foreach (var (header, path, width) in readOnly ?? [])
        {
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = header, Binding = new Binding(path), Width = width, IsReadOnly = true, CellStyle = Surfaces.GridCellStyle(false, true),
                ElementStyle = new System.Windows.Style(typeof(System.Windows.Controls.TextBlock))
                {
                    Setters =
                    {
                        new Setter(FrameworkElement.MarginProperty, new Thickness(6, 0, 6, 0)),
                        new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center),
                        new Setter(System.Windows.Controls.TextBlock.ForegroundProperty, Surfaces.InkSoftBrush),
                    },
                },
            });
        }

        SpreadsheetGrid.Attach(grid);
        // The grid is as wide as its columns, so it never scrolls sideways.
        grid.Width = grid.Columns.Sum(c => c.Width.Value) + 2;
        ScrollViewer.SetHorizontalScrollBarVisibility(grid, ScrollBarVisibility.Disabled);
        return grid;
    }
}
