/*
 * Builds the new-lease entry page: header fields bound to a LeaseEntryVm, an editable
 * payment-schedule grid, and below it the derived rent steps, preview figures, warnings and a
 * status line. A local Refresh recomputes all of those from the view model and marks header fields
 * that have problems. It runs once at build, after cell and row edits (deferred through the
 * dispatcher), on every header keystroke, on a lease-type change, and after add, spread, remove
 * and a refused save. Grid actions commit the edit in hand before touching the payments so typed
 * text is not lost, and RemoveColumn supplies the per-row Remove buttons.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Automation;
using GardeLia.Kernel;
using GardeLia.RealEstate;

namespace GardeLia.Shell;

internal static partial class LeaseSurfaces
{
    /// <summary>
    /// save reports success: on true onSaved takes over, on false the page refreshes to show why.
    /// </summary>
    internal static FrameworkElement EntryPanel(LeaseEntryVm vm, Func<bool> save, Action onSaved, Lookups? lookups = null)
    {
        var stack = Panel(new(18, 6, 18, 18));
        stack.Children.Add(Surfaces.TabHeading("New lease"));
        stack.Children.Add(Surfaces.Line(
            $"Type the payment schedule as the contract prints it, one row per payment: the rent cheques and everything else the tenant pays. GardeLia works out the rent steps, the cheque register and the charges from it. Dates read as {vm.DateFormat.ToLowerInvariant()}.",
            tint: Colors.Transparent));

        var who = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 4, 0, 6) };
        var when = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 0, 0, 8) };
        who.Children.Add(TextField("Lease", nameof(LeaseEntryVm.LeaseId), 130, hint: "e.g. L-T1-08"));
        // With no lookups, the property, tenant and renewal fields are plain text boxes with no
        // type-ahead.
        who.Children.Add(TextField("Property", nameof(LeaseEntryVm.PropertyId), 130,
            pick: lookups is null ? null : box => Pickers.TypeAhead(box, lookups.Properties), hint: "Its code or name"));
        who.Children.Add(TextField("Tenant", nameof(LeaseEntryVm.TenantName), 205,
            pick: lookups is null ? null : box => Pickers.TypeAhead(box, lookups.Counterparties), hint: "Type the name, or pick one used before"));
        who.Children.Add(EnumField("Type", () => vm.LeaseType, v => vm.LeaseType = v, 170, hint: "Decides the rent's VAT and how it is recognised"));
        when.Children.Add(TextField("Starts", nameof(LeaseEntryVm.StartDateText), 120,
            pick: box => Pickers.DateBox(box, () => vm.DateFormat), hint: $"First day, e.g. {vm.Show(new DateOnly(2026, 3, 15))}"));
        when.Children.Add(TextField("Ends", nameof(LeaseEntryVm.EndDateText), 120,
            pick: box => Pickers.DateBox(box, () => vm.DateFormat), hint: $"Last day, e.g. {vm.Show(new DateOnly(2027, 3, 14))}"));
        when.Children.Add(TextField("Renewal of", nameof(LeaseEntryVm.PredecessorLeaseId), 130,
            pick: lookups is null ? null : box => Pickers.TypeAhead(box, lookups.Leases), hint: "Blank unless a renewal"));
        var facts = new StackPanel { DataContext = vm }; // the header fields bind to vm
        facts.Children.Add(who);
        facts.Children.Add(when);
        stack.Children.Add(facts);

        stack.Children.Add(Surfaces.Heading("Payment schedule"));
        // Editable columns sit at indexes 0 to 5 in this order, with VAT treatment read-only at 6;
        // the date-column loop and the edit handler below rely on those indexes.
        var grid = EditableGrid(vm.Payments,
        [
            ("Charge", nameof(PaymentEntryVm.ChargeText), 190, false), ("Due", nameof(PaymentEntryVm.DueText), 110, false),
            ("Cheque", nameof(PaymentEntryVm.ChequeText), 110, false), ("Amount", nameof(PaymentEntryVm.AmountText), 120, true),
            ("From", nameof(PaymentEntryVm.FromText), 110, false), ("To", nameof(PaymentEntryVm.ToText), 110, false),
        ],
        [
            ("VAT treatment", nameof(PaymentEntryVm.Treatment), 120),
        ]);
        // The due, from and to columns hold dates.
        foreach (var i in new[] { 1, 4, 5 }) { SpreadsheetGrid.DateColumn(grid.Columns[i]); }
        // The charge cell offers the charge codes as it is typed; the date cells take the date picker.
        grid.PreparingCellForEdit += (_, e) =>
        {
            // Only text-box editors get helpers; anything else is left as the grid made it.
            if (e.EditingElement is not TextBox editing) { return; }
            var column = grid.Columns.IndexOf(e.Column);
            // The charge list is rebuilt each time it opens, so it reflects the current selectable
            // codes: lookup items whose code is selectable (compared case-insensitively) become
            // items built from their name, or their code when the name is empty, sorted
            // case-insensitively.
            if (column == 0 && lookups is not null)
            {
                Pickers.TypeAheadInCell(editing, () =>
                {
                    var selectable = vm.SelectableChargeCodes.Select(c => c.Code).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    return lookups.ChargeCodes().Where(i => selectable.Contains(i.Code))
                        .Select(i => new LookupItem(i.Name.Length > 0 ? i.Name : i.Code, ""))
                        .OrderBy(i => i.Code, StringComparer.OrdinalIgnoreCase).ToList();
                }, opensOnFocus: true);
            }
            else if (column == 1 || column is 4 or 5) { Pickers.DateInCell(editing, () => vm.DateFormat); }
        };
        // The remove callback calls through this variable, which is reassigned further down once
        // Refresh is wired, so a click runs whatever it holds at that moment.
        Action removed = () => { };
        // Removing a row from the schedule commits the edit in hand first.
        grid.Columns.Add(RemoveColumn(grid.Columns[0].HeaderStyle, payment =>
        {
            // Committing first stores a half-typed cell before the row list changes under it.
            grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
            vm.RemovePayment(payment);
            removed();
        }));
        // EditableGrid summed the column widths before this column existed, so its width is added
        // here to keep the grid from scrolling sideways.
        grid.Width += grid.Columns[^1].Width.Value;           // the remove column added after the grid was sized
        stack.Children.Add(grid);

        // The derived steps, the preview and the status lines are made before the buttons that
        // refresh them, and placed below them.
        var derived = new StackPanel();
        // These controls are created here so the button handlers and Refresh can reach them, and
        // are added to the page further down.
        var preview = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 10, 0, 0) };
        var months = Surfaces.Pair("Months", ""); var contracted = Surfaces.Pair("Contracted rent, net", "");
        preview.Children.Add(months);
        preview.Children.Add(contracted);
        var recognition = Surfaces.Line("", Colors.Transparent);
        var straightLine = Surfaces.Line("", Colors.Transparent);
        var warnings = Surfaces.Line("", Colors.Transparent);
        var status = Surfaces.Line("", Colors.Transparent);
        status.FontFamily = Surfaces.BodySemiBold;

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 6, 0, 4) };
        actions.Children.Add(AppSurfaces.Button("Add a payment", false, () =>
        {
            // Commit before adding so the edit in hand lands on its own row, then refresh the view
            // so the new row appears.
            grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
            vm.AddPayment();
            ((ICollectionView)grid.Items).Refresh();
            Refresh();
        }));
        var spread = AppSurfaces.Button("Spread the term evenly", false, () =>
        {
            grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
            // overwrite: true rewrites every rent row's From and To; the Refresh that follows
            // calls FillPeriods without it, which only fills blanks.
            vm.FillPeriods(overwrite: true);
            ((ICollectionView)grid.Items).Refresh();
            Refresh();
        });
        spread.ToolTip = "Splits the term again across the rent payments, in whole months and in date order, and writes each rent row's From and To, replacing any you typed. Use it after adding or removing a rent payment or changing the term.";
        AutomationProperties.SetHelpText(spread, "Splits the term again across the rent payments, in whole months and in date order, and writes each rent row's From and To, replacing any you typed. Use it after adding or removing a rent payment or changing the term.");
        actions.Children.Add(spread);
        stack.Children.Add(actions);
        // The schedule help takes the key name to quote, and each line is shown as a bullet.
        foreach (var line in vm.ScheduleHelp("Alt+Down"))
        {
            stack.Children.Add(Hint("• " + line, 860));
        }

        stack.Children.Add(Surfaces.Heading("Rent steps GardeLia derived"));
        stack.Children.Add(derived);

        stack.Children.Add(preview);

        stack.Children.Add(recognition);
        stack.Children.Add(straightLine);
        stack.Children.Add(warnings);
        stack.Children.Add(status);

        void Refresh()
        {
            // Fill the periods the rent rows leave blank, keeping what was typed.
            vm.FillPeriods();
            // Refresh the rows only when nothing is being edited: refreshing during the grid's own edit commit throws.
            if (grid.Items is not IEditableCollectionView { IsEditingItem: true } and not IEditableCollectionView { IsAddingNew: true })
            {
                ((ICollectionView)grid.Items).Refresh();
            }
            var steps = vm.DerivedSteps;
            // The step table is rebuilt from scratch on every refresh, with the text summary under
            // it.
            derived.Children.Clear();
            if (steps.Count > 0)
            {
                derived.Children.Add(Surfaces.Grid(steps,
                    ("Step", nameof(RentStepRowVm.Step), true, false, true),
                    ("Months", nameof(RentStepRowVm.Months), true, false, true),
                    ("Monthly rent, net", nameof(RentStepRowVm.MonthlyRent), true, false, true),
                    ("Step total", nameof(RentStepRowVm.StepTotal), true, false, true), rowTint: nameof(RentStepRowVm.IsRentFree)));
                derived.Children.Add(Surfaces.Line(vm.DerivedStepsText, Colors.Transparent));
            }
            else
            {
                derived.Children.Add(Surfaces.Line("None yet. They appear here once the term and the rent payments describe the whole lease.", Colors.Transparent));
            }
            ((System.Windows.Controls.TextBlock)months.Children[1]).Text = vm.TotalMonthsText;
            ((System.Windows.Controls.TextBlock)contracted.Children[1]).Text = vm.ContractedText;
            recognition.Text = vm.RecognitionText;
            straightLine.Text = vm.StraightLineText;
            // The preview shows when either figure has text, and each note line hides while its
            // text is empty.
            preview.Visibility = vm.TotalMonthsText.Length + vm.ContractedText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            recognition.Visibility = vm.RecognitionText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            straightLine.Visibility = vm.StraightLineText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            var warned = vm.Warnings();
            // Warnings join on two spaces into one tinted line, hidden when there are none.
            warnings.Text = warned.Count == 0 ? "" : string.Join("  ", warned);
            warnings.Visibility = warned.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            warnings.Background = warned.Count == 0 ? Brushes.Transparent : new SolidColorBrush(Surfaces.FlagTint);

            // A page with no save error, a blank lease, property and tenant (after trimming) and
            // only blank payments counts as untouched: problems are not computed, so a fresh page
            // shows the notice or a prompt instead of a list of faults.
            var untouched = vm.SaveError is null && vm.LeaseId.Trim().Length == 0 && vm.PropertyId.Trim().Length == 0 && vm.TenantName.Trim().Length == 0
                && vm.Payments.All(p => p.IsBlank);
            IReadOnlyList<LeaseProblem> problems = untouched ? [] : vm.Problems();

            // Mirror problems onto their fields so the person reads them next to the control, re-applied each refresh.
            status.Text = untouched ? (vm.Notice ?? "Fill in the lease above; Save checks it and says what is missing.")
                : vm.SaveError ?? (problems.Count == 0 ? "Ready to save."
                    : (problems.Count == 1 ? "To fix before saving: " : $"{problems.Count} things to fix before saving: ") + string.Join(" ", problems.Select(p => p.Message)));
            // A refused or failed save turns its message to the warm colour.
            var refusal = (problems.Count > 0 || vm.SaveError is not null) && !untouched;
            // A refusal takes the warm colour and semi-bold; anything else takes the plain ink and
            // face.
            status.Background = Brushes.Transparent;
            status.Foreground = refusal ? Surfaces.EndpaperBrush : Surfaces.InkBrush;
            status.FontFamily = refusal ? Surfaces.BodySemiBold : Surfaces.Body;
            // Both header rows are marked on every refresh, so a field whose problem is gone gets
            // its hint and border back.
            MarkHeaderFields(who, problems);
            MarkHeaderFields(when, problems);
        }

        // commit on cell/row edit-end so the schedule is recomputed from what the person typed
        grid.CellEditEnding += (_, _) => grid.Dispatcher.BeginInvoke(new Action(Refresh));
        // Row edits also refresh through the dispatcher, after the grid's commit has finished.
        grid.RowEditEnding += (_, _) => grid.Dispatcher.BeginInvoke(new Action(Refresh));
        foreach (var box in TextBoxesIn(facts))
        {
            // Header boxes refresh synchronously on every keystroke.
            box.TextChanged += (_, _) => Refresh();
        }
        // The lease-type combo is found as the first ComboBox inside the who row's columns; if
        // none is found, a type change does not refresh the page.
        if (who.Children.OfType<StackPanel>().Select(column => Find<ComboBox>(column)).OfType<ComboBox>().FirstOrDefault() is { } type)
        {
            type.SelectionChanged += (_, _) => grid.Dispatcher.BeginInvoke(new Action(Refresh));
        }
        // Removing a row refreshes the grid and the page.
        removed = () => { ((ICollectionView)grid.Items).Refresh(); Refresh(); };

        var commands = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 12, 0, 0) };
        commands.Children.Add(AppSurfaces.Button("Save this lease", true, () =>
        {
            grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
            // A refused save refreshes so its message and the field marks appear; a successful one
            // hands off to onSaved without refreshing.
            if (save()) { onSaved(); } else { Refresh(); }
        }));
        stack.Children.Add(commands);
        // The first refresh fills the derived area and the status line before the page is shown.
        Refresh();
        return stack;
    }

    /// <summary>A column of Remove buttons, one per payment row.</summary>
    private static DataGridTemplateColumn RemoveColumn(Style headerStyle, Action<PaymentEntryVm> onRemove)
    {
        var cell = new FrameworkElementFactory(typeof(ContentControl));
        // The cell host is skipped by Tab.
        cell.SetValue(Control.IsTabStopProperty, false);
        cell.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        cell.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 0, 4, 0));
        // The button is made once, when its cell loads, so it acts on the row it sits in.
        cell.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
        {
            // Loaded can fire again for the same cell, and the guard keeps it to one button; the
            // button reads the host's DataContext when clicked, so it removes whichever payment
            // the cell shows at that moment.
            if (sender is not ContentControl host || host.Content is Button) { return; }
            var remove = Surfaces.ActionButton("Remove", false, () =>
            {
                if (host.DataContext is PaymentEntryVm payment) { onRemove(payment); }
            }, true, false);
            remove.ToolTip = "Takes this payment out of the schedule. Nothing is saved until Save this lease; the last row left is emptied, not removed.";
            AutomationProperties.SetHelpText(remove, "Takes this payment out of the schedule. Nothing is saved until Save this lease; the last row left is emptied, not removed.");
            host.Content = remove;
        }));
        // Its width of 86 is what EntryPanel adds to the grid's width after appending the column.
        return new DataGridTemplateColumn
        {
            Header = "", HeaderStyle = headerStyle, Width = 86, IsReadOnly = true,
            CellTemplate = new DataTemplate { VisualTree = cell },
        };
    }

    private static IEnumerable<TextBox> TextBoxesIn(DependencyObject root)
    {
        // A depth-first walk of the logical tree; OfType drops children such as plain strings that
        // are not DependencyObjects, and boxes nested at any depth are yielded.
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (child is TextBox box) { yield return box; }
            foreach (var inner in TextBoxesIn(child)) { yield return inner; }
        }
    }
}
