using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using GardeLia.Kernel;
using GardeLia.RealEstate;

namespace GardeLia.Shell;

internal static partial class Gate
{
    // ---- Leases and the review queue read as words, with actions ----

    private static void LeasesReadAsWords(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("Leases and the review queue read as words, with visible actions (D-226, review rows 19-46):");
        string d = Path.Combine(dir, "leases-words");
        Directory.CreateDirectory(d);
        using var a = BooksFile.Create(Path.Combine(d, "demo.books"), ScalePass);
        DemoBooks.SeedDemoBooks(a);
        DemoBooks.SeedReviewQueue(new ReviewQueue(a));

        var window = new MainWindow(a, "PCP", ScalePass, new DateOnly(2025, 6, 30),
            Path.Combine(d, "settings-never-written.json"));
        window.RouteTo(Section.Leases);

        // Read through a local function on every call, because each RouteTo or RouteToTab swaps
        // RoutedContent, so an element captured earlier would be the old screen.
        FrameworkElement Leases() => (FrameworkElement)window.RoutedContent!;

        // An Open action, and no lean on double-click.
        var openButton = Leases().VisualAll<Button>()
            .FirstOrDefault(b => Gate.LabelOf(b) == "Open the selected lease");
        var leaseGrid = Leases().VisualAll<DataGrid>()
            .FirstOrDefault(g => g.ItemsSource is IEnumerable<LeaseRowVm>);
        Check("the lease list carries an Open action",
            openButton != null && leaseGrid != null, "");
        Check("...offered only once a lease is selected (control: nothing selected, nothing to open)",
            openButton != null && !openButton.IsEnabled && leaseGrid?.SelectedItem == null,
            "");
        Check("...and no screen text leans on a double-click any more",
            !EveryTab(window, Section.Leases)
                .Any(t => HasText(t, "Double-click a lease to open it")),
            "");
        if (openButton != null && leaseGrid != null)
        {
            leaseGrid.SelectedItem = leaseGrid.Items[0];
            string first = ((LeaseRowVm)leaseGrid.Items[0]!).Id;
            Check("selecting a lease arms Open", openButton.IsEnabled, "");
            openButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Without the earlier check on the button and grid, the lease list must hold at least
            // two rows, or Items[1] below throws.
            Check($"Open opens that lease below the list ({first})", HasText(Leases(), $"Lease {first}"), "");

            // Open walks away, so the list is drawn afresh before the keyboard
            // on the list is tried against the fresh screen.
            window.RouteTo(Section.Leases);
            var freshGrid = Leases().VisualAll<DataGrid>().First(g => g.ItemsSource is IEnumerable<LeaseRowVm>);
            // The second row is used so the lease opened by Enter differs from the one opened by
            // the button, and the check cannot pass on the earlier screen.
            string second = ((LeaseRowVm)freshGrid.Items[1]!).Id;
            freshGrid.SelectedItem = freshGrid.Items[1];
            // A bare HwndSource is made only to give the KeyEventArgs a PresentationSource; it is
            // disposed straight after the event is raised.
            using (var source = new System.Windows.Interop.HwndSource(new System.Windows.Interop.HwndSourceParameters("gate-key")))
            {
                var key = new KeyEventArgs(Keyboard.PrimaryDevice, source,
                    0, System.Windows.Input.Key.Enter) { RoutedEvent = Keyboard.PreviewKeyDownEvent };
                freshGrid.RaiseEvent(key);
            }
            Check($"Enter on a selected lease opens it too ({second})", HasText(Leases(), $"Lease {second}"), "");
        }

        // The lease figures, soaked instead of eyeballed: every rent
        // is an amount; the zero-rent lease keeps an ordinary start and is
        // the one that stepped.
        var list = SurfaceData.BuildLeases(a, "PCP");
        // This accepts only grouped figures with exactly two decimals, such as 731,600.00; a bare
        // 731600 or a currency sign fails.
        var money = new Regex(@"^\d{1,3}(,\d{3})*\.\d{2}$");
        Check("every first monthly rent is an amount and nothing else (row 41)",
            list.Rows.All(r => money.IsMatch(r.MonthlyRent)),
            string.Join(" | ", list.Rows.Select(r => r.MonthlyRent)));
        var marina = list.Rows.Single(r => r.Id == "L-MARINA-11");
        Check("...a rent-free start reads 0.00, and the steps are counted in their own column",
            marina.MonthlyRent == "0.00" && marina.Steps == "3", "");
        Check("...and a lease starts on a day, not a month",
            list.Rows.All(r => DateOnly.TryParseExact(r.Start, "yyyy-MM-dd", out _)),
            string.Join(" | ", list.Rows.Select(r => r.Start)));

        // The demo cafe lease's contracted figure, and the lease list's total,
        // to the fils.
        var cafe = GardeLia.RealEstate.ReMasters.ToLease(
            a.GetLeases("PCP").Single(l => l.Id == "L-CEDAR-14"));
        Fils cafeAll = cafe.TotalNetConsideration;
        // 74,000.00 is 7,400,000 fils, at 100 fils to the unit.
        Check("the demo cafe lease is worth exactly the 74,000 it was invoiced for (row 9)",
            cafe.TotalNetConsideration == new Fils(7_400_000), $"{cafeAll}");
        Check("...and the lease list totals to the fils (731,600.00, was 731,599.92)",
            list.ContractedTotalText == "731,600.00", list.ContractedTotalText);

        // Each cheque's own "Net" is the net of the months it covers.
        // This is the two-instalment Marina lease and not the cafe's one
        // cheque, which has no split to get wrong.
        var marina07 = GardeLia.RealEstate.ReMasters.ToLease(
            a.GetLeases("PCP").Single(l => l.Id == "L-MARINA-07"));
        var pdcs = a.GetPdcs("PCP").Where(p => p.LeaseId == "L-MARINA-07")
            .OrderBy(p => p.CoveredFrom).ToList();
        Check("each Marina cheque's net is the rent of the months it covers (row 26)",
            pdcs.Count == 2 && pdcs.All(PdcNetTies), string.Join(" | ",
                pdcs.Select(p => $"{p.CoveredFrom:yyyy-MM-dd} {p.NetAmount} vs {NetForCoveredPeriod(p, marina07)}")));

        var chequeCovered = a.GetPdcs("PCP").Single(p => p.LeaseId == "L-CEDAR-14");
        Check("...and the cafe's cheque covers its term to the day",
            chequeCovered.CoveredFrom == cafe.StartDate && chequeCovered.CoveredTo == cafe.EndDate,
            $"{chequeCovered.CoveredFrom} to {chequeCovered.CoveredTo}, lease {cafe.StartDate} to {cafe.EndDate}");

        // The totals row, on the lease each shows.
        window.RouteToLease("L-MARINA-07");
        var opened = Leases();
        // The pane model is built on its own, apart from the window, so its figures are checked
        // separately from what is drawn.
        var pane = LeaseReviewVm.Build(a, "PCP", "L-MARINA-07");
        Check("the recognition schedule carries a totals row (row 25)",
            pane.ScheduleTotal is { IsTotal: true }
                && pane.ScheduleTotal.Recognised == pane.ContractedText
                && pane.ScheduleTotal.Adjustment == "0.00"
                && pane.ScheduleTotal.CashRent == pane.ContractedText
                && pane.ScheduleTotal.Days == "365",
            pane.ScheduleTotal is { } total
                ? $"{total.Days}/{total.CashRent}/{total.Recognised}/{total.Adjustment}"
                : "none");
        Check("...drawn on the opened lease, and the months alone are still the schedule",
            opened.VisualAll<DataGrid>().Any(g => g.ItemsSource is IEnumerable<ScheduleRowVm>)
                && pane.Schedule.Count == 12,
            "");

        // The adjustment column is headed in a whole word.
        var adjustment = opened.VisualAll<System.Windows.Controls.Primitives.DataGridColumnHeader>()
            .FirstOrDefault(h => h.Content as string == "Straight-line adjustment");
        double want = 0;
        if (adjustment != null)
        {
            var probe = new TextBlock { Text = "Straight-line adjustment",
                FontFamily = adjustment.FontFamily, FontSize = adjustment.FontSize,
                FontWeight = adjustment.FontWeight };
            // Measuring against infinite space gives the heading's natural unwrapped width; a
            // header at least that wide shows it uncut.
            probe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // want stays 0 when no header is found, but the check then fails on the null header,
            // not on the width.
            want = probe.DesiredSize.Width;
        }

        Check("...and its \"Straight-line adjustment\" heading is drawn whole, not cut to \"Stra\"",
            adjustment != null && adjustment.ActualWidth >= want,
            adjustment != null ? $"{adjustment.ActualWidth:0} wide for {want:0}" : "no such header");

        // The font split (the third face), its first runtime eyes.
        var tenant = OutlineLabel("Tenant");
        var contracted = OutlineLabel("Contracted");
        Check("the lease's tenant is in the body face, its contracted figure in the figure face (row 40)",
            tenant != null && tenant.Text == marina07.TenantName
                && !ReferenceEquals(tenant.FontFamily, Surfaces.FiguresMedium)
                && contracted != null && ReferenceEquals(contracted.FontFamily, Surfaces.FiguresMedium),
            $"{tenant?.Text} in {tenant?.FontFamily}, {contracted?.Text} in {contracted?.FontFamily}");
        // No snake_case key is drawn anywhere the person looks.
        var snake = new Regex(@"\b[a-z]+_[a-z_]+\b");
        Check("control: the books really do hold charge codes keyed in snake_case",
            a.GetChargeCodes("PCP").Count(c => snake.IsMatch(c.Code)) >= 5,
            string.Join(" ", a.GetChargeCodes("PCP").Select(c => c.Code)));
        // Choose an existing charge from the entry form so its chosen name is
        // resolved, before the screens below are listed.
        var cedarEntry = window.LiveLeaseEntry;
        if (cedarEntry != null)
        {
            cedarEntry.Payments[0].ChargeCode = "service_charge";
            cedarEntry.ResolveCharge(0);
        }
        window.RouteToChargeCode("service_charge");
        var snakeHits = EveryTab(window, Section.Leases)
            .SelectMany(t => t.VisualAll<TextBlock>()).Select(tb => tb.Text)
            .Where(t => snake.IsMatch(t)).Distinct().ToList();
        Check("nothing on Leases (list, opened lease, entry form, charge codes) shows a snake_case key",
            snakeHits.Count == 0, string.Join(" | ", snakeHits.Take(4)));

        // The entry grid's charge cell names the charge, and typing a name in
        // it is taken as the code. The entry grid is found by what
        // its rows are.
        window.RouteToTab(Section.Leases, "New lease");
        var entryForm = Leases();
        var entryGrid = entryForm.VisualAll<DataGrid>()
            .FirstOrDefault(g => g.ItemsSource is IEnumerable<PaymentEntryVm>);
        Check("...the entry grid's charge cell shows the charge's name",
            entryGrid != null && HasText(entryGrid, "Service charge"), "");
        var entry1 = window.LiveLeaseEntry;
        if (entry1 != null)
        {
            entry1.Payments[0].ChargeText = "service charge";
            entry1.ResolveCharge(0);
            Check("...and a name typed in the cell is stored as the code it names",
                entry1.Payments[0].ChargeCode == "service_charge" && entry1.Payments[0].ChargeText == "Service charge",
                $"{entry1.Payments[0].ChargeCode} / {entry1.Payments[0].ChargeText}");
        }

        // The combobox arrow: a closed picker has nothing to offer so it draws
        // none, and its text goes soft. The open one must still show
        // its arrow, which is the control group.
        var open = entryForm.VisualAll<ComboBox>().FirstOrDefault(c => c.IsEnabled);
        window.RouteToTab(Section.Leases, "Charge codes");
        var chargesPane = Leases();
        var closedBox = chargesPane.VisualAll<ComboBox>().FirstOrDefault(c => !c.IsEnabled);
        Check("a built-in's VAT treatment picker is closed, and draws no arrow and soft ink (row 20)",
            closedBox != null && !ArrowShown(closedBox) && closedBox.Foreground == Surfaces.InkSoftBrush,
            "");
        Check("...control: an open picker on the New lease tab still draws its arrow",
            open != null && ArrowShown(open), "");

        // The closed deferral checkbox is drawn dimmed.
        var deferral = chargesPane.VisualAll<CheckBox>()
            .FirstOrDefault(c => (c.Content as string)?.StartsWith("Billed for a period") ?? false);
        Check("...and its closed deferral checkbox is dimmed", deferral != null
            && !deferral.IsEnabled && deferral.Opacity < 1,
            "");

        var backButton = chargesPane.VisualAll<Button>()
            .FirstOrDefault(b => Gate.LabelOf(b) == "Back to charge codes");
        if (backButton != null) backButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        chargesPane = Leases();
        Check("the Arabic name's column is headed in English (row 45)",
            chargesPane.VisualAll<DataGridColumnHeader>().Any(h => h.Content as string == "Arabic name")
                && !chargesPane.VisualAll<DataGridColumnHeader>().Any(h => h.Content as string == "الوصف"),
            "");
        Check("...and the account a code posts to is named beside its number",
            HasText(chargesPane, "Service charge income"), "");
        var codeGrid = chargesPane.VisualAll<DataGrid>()
            .First(g => g.ItemsSource is IEnumerable<ChargeCodeRowVm>);
        var deleteButton = chargesPane.VisualAll<Button>()
            .First(b => Gate.LabelOf(b) == "Delete the selected code");
        codeGrid.SelectedItem = codeGrid.Items.Cast<ChargeCodeRowVm>().First(r => r.IsBuiltIn);
        // Delete's state on the built-in is read before the custom code is added, because a second
        // window is then built over the same books.
        bool deleteOnBuiltIn = deleteButton.IsEnabled;
        a.AddChargeCode(new ChargeCode("PCP", "parking", "Parking fee", "رسوم المواقف",
            VatTreatment.Standard, "4600", false, false, false));
        // A new window is built so the charge-code list is drawn afresh and includes the parking
        // code just added.
        var own = new MainWindow(a, "PCP", ScalePass, new DateOnly(2025, 6, 30),
            Path.Combine(d, "settings-3.json"));
        own.RouteToTab(Section.Leases, "Charge codes");
        var ownPane = Measured(own.RoutedContent);
        var ownGrid = ownPane.VisualAll<DataGrid>()
            .First(g => g.ItemsSource is IEnumerable<ChargeCodeRowVm>);
        var ownDelete = ownPane.VisualAll<Button>()
            .First(b => Gate.LabelOf(b) == "Delete the selected code");
        ownGrid.SelectedItem = ownGrid.Items.Cast<ChargeCodeRowVm>().First(r => r.Code == "parking");
        Check("Delete is not offered on a built-in code (row 46)", !deleteOnBuiltIn, "");
        Check("...control: it is offered on one of yours", ownDelete.IsEnabled, "");

        // A start between months says what the derivation will do to them.
        var entry2 = window.LiveLeaseEntry;
        if (entry2 != null)
        {
            LeaseEntrySample.Type(entry2);
            Check("a mid-month term explains its calendar months once, in the recognition line (row 43)",
                entry2.RecognitionText.Contains("prorated by day", StringComparison.Ordinal)
                    && !entry2.Warnings().Any(w => w.Contains("prorated", StringComparison.Ordinal)),
                entry2.RecognitionText);
        }

        window.RouteToTab(Section.Leases, "New lease");
        var formPane = Leases();
        Check("...Add a payment and Spread the term evenly sit directly under the payment schedule",
            IsJustBelow(formPane, typeof(PaymentEntryVm), "Add a payment")
            && IsJustBelow(formPane, typeof(PaymentEntryVm), "Spread the term evenly"),
            "");

        // An amount typed in a payment reads the way it is held, and a
        // typo is left as typed.
        var full = new PaymentEntryVm { AmountText = "9500" };
        var cents = new PaymentEntryVm { AmountText = "9500.5" };
        var typo = new PaymentEntryVm { AmountText = "95OO" };
        var zero = new PaymentEntryVm { AmountText = "0" };
        var fee = new PaymentEntryVm { AmountText = "14400" };
        Check("an amount typed 9500 reads 9,500.00 once committed (N2)",
            full.AmountText == "9,500.00", full.AmountText);
        Check("...and reads back as exactly 9,500.00",
            LeaseEntryVm.ParseAmount(full.AmountText) is { } got && got == new Fils(950_000), "");
        Check("...9500.5 reads 9,500.50; 0 reads 0.00 and is still a rent-free payment, not a blank row",
            cents.AmountText == "9,500.50" && zero.AmountText == "0.00" && !zero.IsBlank
                && LeaseEntryVm.ParseAmount(zero.AmountText) is { } rent && rent == Fils.Zero,
            "");
        // The letter O in "95OO" fails to parse, so the text is kept as typed rather than
        // reformatted.
        Check("...a typo is left as typed, so the refusal can quote it", typo.AmountText == "95OO", "");
        Check("...and a fee reads the same way", fee.AmountText == "14,400.00", fee.AmountText);

        var scheduleGrid = formPane.VisualAll<DataGrid>()
            .FirstOrDefault(g => g.ItemsSource is IEnumerable<PaymentEntryVm>);
        Check("...as drawn in the payment schedule",
            scheduleGrid != null && HasText(scheduleGrid, "29,925.00"), "");
        // Type in the live amount cell the way a person does: begin editing,
        // put a figure in the box the editing layer supplies, commit, and read
        // the vm. The dispatcher queue is pumped at ApplicationIdle before the
        // figures are read.
        if (scheduleGrid != null && ((ItemsControl)scheduleGrid).Items.Count > 0)
        {
            var amountColumn = scheduleGrid.Columns.FirstOrDefault(c => c.Header as string == "Amount");
            if (amountColumn != null)
            {
                object day = scheduleGrid.Items[0]!;
                // Layout is forced first so the grid has generated its rows and cells; without it
                // CurrentCell and BeginEdit can find no container for the item.
                scheduleGrid.UpdateLayout();
                scheduleGrid.CurrentCell = new DataGridCellInfo(day, amountColumn);
                bool began = scheduleGrid.BeginEdit();
                // A second layout pass realises the editing template, so GetCellContent returns
                // the edit box rather than the display text.
                scheduleGrid.UpdateLayout();

                FrameworkElement? cellContent = amountColumn.GetCellContent(day);
                // The editing element may be the TextBox itself or a panel holding one, so both
                // shapes are accepted.
                var editBox = cellContent as TextBox
                    ?? cellContent?.VisualAll<TextBox>().FirstOrDefault();
                if (editBox != null) editBox.Text = "31500";

                // The row is committed as a whole, not just the cell, so the row's binding pushes
                // AmountText into the vm and the amount is reformatted before it is read.
                bool committed = scheduleGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
                // Pumping an empty delegate at ApplicationIdle lets every queued binding, layout
                // and preview refresh at higher priority run first, so the checks below read
                // settled values rather than the pre-commit ones.
                scheduleGrid.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

                Check("N2: control: the amount cell really went into edit and took the typing",
                    began && editBox != null && committed,
                    $"began {began}, box {editBox != null}, committed {committed}");
                Check("N2: 31500 typed into the real payment schedule reads 31,500.00 once committed",
                    day is PaymentEntryVm real && real.AmountText == "31,500.00", (day as PaymentEntryVm)?.AmountText ?? "");
                // A typed figure must reach the preview: no instalment line may
                // still carry the old figure, and the refreshed total moves with it.
                Check("...and the preview refreshed from the NEW amount: Contracted 115,500.00, not 114,000.00",
                    HasText(formPane, "115,500.00") && !HasText(formPane, "114,000.00"),
                    $"{string.Join(" ; ", formPane.VisualAll<TextBlock>().Select(t => t.Text).Where(t => t.EndsWith(",000.00", StringComparison.Ordinal)).Distinct())}"
                        + $" ; model {window.LiveLeaseEntry?.ContractedText}");
            }
            else Check("N2: the lease form shows a payment schedule with an Amount column and a payment", false, "");
        }
        else Check("N2: the lease form shows a payment schedule with an Amount column and a payment", false, "");

        // The same proof on the sample's fee row, pumped through a real
        // editing cycle as well.
        var feeGrid = scheduleGrid;
        var entry = window.LiveLeaseEntry;
        // More than five payments are needed because the sample's fee is the sixth row, index 5.
        if (entry != null && feeGrid != null && entry.Payments.Count > 5)
        {
            feeGrid.UpdateLayout();
            object fees = feeGrid.Items[5]!;
            var amountColumn = feeGrid.Columns.First(c => c.Header as string == "Amount");
            feeGrid.CurrentCell = new DataGridCellInfo(fees, amountColumn);
            bool began = feeGrid.BeginEdit();
            feeGrid.UpdateLayout();
            FrameworkElement? cellContent = amountColumn.GetCellContent(fees);
            var editBox = cellContent as TextBox ?? cellContent?.VisualAll<TextBox>().FirstOrDefault();
            if (editBox != null) editBox.Text = "14400";
            bool committed = feeGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
            feeGrid.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            Check("N2: 14400 typed into a fee's row reads 14,400.00 once committed",
                began && editBox != null && committed
                    && fees is PaymentEntryVm feeRow && feeRow.AmountText == "14,400.00",
                $"began {began}, box {editBox != null}, committed {committed}, {(fees as PaymentEntryVm)?.AmountText}");
        }
        else Check("N2: the payment schedule holds the sample's fee", false, "");

        // The schedule ends at its last column, with no filler after it.
        Check("...which ends at its last column, with no blank filler column after it (row 42)",
            scheduleGrid != null
                && Math.Abs(scheduleGrid.ActualWidth - (scheduleGrid.Columns.Sum(c => c.ActualWidth) + 2)) < 1.5
                && ScrollViewer.GetHorizontalScrollBarVisibility(scheduleGrid) == System.Windows.Controls.ScrollBarVisibility.Disabled,
            scheduleGrid != null
                ? $"{scheduleGrid.ActualWidth:0} for {scheduleGrid.Columns.Sum(c => c.ActualWidth):0} of columns"
                : "");

        // Every labelled field on the form says what to put in it,
        // audited through the hint marker.
        int fields = 0, hinted = 0;
        foreach (var group in formPane.VisualAll<StackPanel>())
        {
            // A field group is recognised as a StackPanel whose first child is an 11-point
            // TextBlock label; any other panel is skipped, so a label drawn at another size is
            // never counted.
            if (group.Children.Count < 2 || group.Children[0] is not TextBlock { FontSize: 11 }) continue;
            var field = group.Children[1];
            // The second child must be a text box, a combo box, or hold a text box; groups whose
            // second child is some other control are not counted as fields.
            if (field is not TextBox and not ComboBox && field.VisualAll<TextBox>().Count == 0) continue;
            fields++;
            if (group.Children.OfType<TextBlock>().Any(tb => Equals(tb.Tag, "field-hint"))) hinted++;
        }
        Check($"every labelled field on the lease and charge-code forms carries a hint ({hinted}/{fields}) (N6)",
            fields >= 6 && hinted == fields, $"{hinted} of {fields}");

        // The queue offers no total that adds accruals to straight
        // lining, and its entries keep no fragment of the wire value.
        window.RouteToReviewQueue();
        var queue = Leases();
        var rejectReason = queue.VisualAll<TextBox>().FirstOrDefault(
            b => System.Windows.Automation.AutomationProperties.GetName(b) == "Reason for rejecting");
        Check("the reject reason box is labelled on screen (row 38)",
            rejectReason != null && HasText(queue, "Reason for rejecting"), "");
        Check("...no total adds recognition to straight-lining",
            !HasText(queue, "Total"), "");
        // The header is compared with whether any waiting proposal names a counterparty, so the
        // column shows exactly in that case and hides when every name is blank.
        Check("...the Counterparty column is drawn exactly when a waiting proposal names one, never all blank",
            queue.VisualAll<DataGridColumnHeader>().Any(h => h.Content as string == "Counterparty")
                == new ReviewQueue(a).Pending("PCP").Any(
                    i => !string.IsNullOrWhiteSpace(i.Draft.CounterpartyName)),
            "");
        // Draft text is words the shell says, posting lines in
        // particular.
        Check("...every source reads as words",
            !HasText(queue, "straight lining") && HasText(queue, "Straight-lining"), "");
        Check("...and the posting line says what it is in plain words",
            !HasText(queue, "the cheque's own monthly share"), "");

        // And the demo proposes nothing dated after the books' own date.
        var pendingSeed = new ReviewQueue(a).Pending("PCP");
        Check("the demo proposes nothing dated after the books' own date (row 39)",
            pendingSeed.Count > 0 && pendingSeed.All(p => p.Draft.PostingDate <= new DateOnly(2025, 6, 30)),
            string.Join(", ", pendingSeed.Select(p => p.Draft.PostingDate.ToString("yyyy-MM-dd"))));
        // ...and the manual says the button in the words it carries.
        var here = new DirectoryInfo(AppContext.BaseDirectory);
        while (here != null && !System.IO.File.Exists(Path.Combine(here.FullName, "GardeLia.sln"))) here = here.Parent;
        // The manual is read as text and searched with plain Contains, so the button words must
        // appear spelled exactly as on screen.
        string daily = here == null ? "" : System.IO.File.ReadAllText(Path.Combine(here.FullName, "manual", "03-the-daily-path.md"));
        string[] verbs = ["Post ticked", "Confirm all", "Reject ticked"];
        // With no manual found, the detail says so instead of listing missing verbs.
        Check("the manual names the review queue's buttons by the words on them (row 37)",
            verbs.All(daily.Contains), here == null ? "no source tree" : string.Join(", ", verbs.Where(v => !daily.Contains(v))));
        Check("...and no longer says Accept-all or Accepting",
            daily.Length > 0 && !daily.Contains("Accept-all", StringComparison.Ordinal) && !daily.Contains("Accepting", StringComparison.Ordinal), "");

        // Every list says there is nothing here, instead of holding an
        // empty grid.
        var emptyPath = Path.Combine(d, "empty.books");
        using var empty = BooksFile.Create(emptyPath, ScalePass);
        // The empty books hold an entity, a chart of accounts and one property but no leases or
        // documents, so each list falls back to its empty-state message.
        empty.AddEntity(new Entity("E0", "Empty Books LLC", "", "AED", null));
        CoaTemplate.SeedInto(empty, "E0");
        empty.AddProperty(new GardeLia.Kernel.Property("P-1", "E0", "Tower", "Dubai", 'C'));

        var window2 = new MainWindow(empty, "E0", ScalePass, new DateOnly(2025, 6, 30),
            Path.Combine(d, "settings-2.json"));
        window2.RouteTo(Section.Leases);
        // This content is passed through Measured, unlike the content from Leases().
        var bareLeases = Measured(window2.RoutedContent);
        Check("a book with no leases says how to add one instead of drawing an empty list",
            HasText(bareLeases, "No leases yet") && !bareLeases.VisualAll<DataGrid>()
                .Any(g => g.ItemsSource is IEnumerable<LeaseRowVm>), "");
        window2.RouteToTab(Section.Leases, "New lease");
        Check("...a fresh lease form says where the derived rent steps will appear",
            HasText(Measured(window2.RoutedContent), "None yet. They appear here once the term and the rent payments describe the whole lease."), "");
        window2.RouteToReviewQueue();
        var bareQueue = Measured(window2.RoutedContent);
        Check("...and an empty review queue says nothing is waiting, with no grid",
            HasText(bareQueue, "Nothing is waiting") && bareQueue.VisualAll<DataGrid>().Count == 0, "");
        // The demo queue must draw a grid, so the empty queue's missing grid is due to having no
        // documents, not to the grid never drawing.
        Check("...control: the demo's queue, which has documents, draws its grid",
            queue.VisualAll<DataGrid>().Count > 0, "");
        return;

        // Only the visible Path shapes count, so an arrow that is present in the template but
        // hidden reads as not drawn.
        static bool ArrowShown(ComboBox c) =>
            c.VisualAll<System.Windows.Shapes.Path>().Any(p => p.Visibility == Visibility.Visible);

        // The lease's own rent for the months a cheque covers: the cash rent of each schedule month
        // from the cheque's first covered day to its last.
        static Fils NetForCoveredPeriod(PdcMaster p, Lease lease) =>
            StraightLineEngine.Generate(lease).Where(m => m.Month >= p.CoveredFrom && m.Month <= p.CoveredTo)
                .Aggregate(Fils.Zero, (sum, m) => sum + m.CashRent);

        // A cheque's stored net is the rent of the months it covers on the Marina lease.
        bool PdcNetTies(PdcMaster p) => p.NetAmount == NetForCoveredPeriod(p, marina07);

        // The value drawn under a label in the opened lease's outline: the second text of the pair
        // whose first text is the label.
        TextBlock? OutlineLabel(string label) =>
            opened.VisualAll<StackPanel>()
                .Where(p => p.Children.Count > 1 && p.Children[0] is TextBlock { } l && l.Text == label)
                .Select(p => p.Children[1] as TextBlock).FirstOrDefault(t => t is not null);

        // The labelled button stands directly under the grid whose rows are of that type: below it,
        // in the very next thing the grid's panel holds, so nothing stands between them.
        static bool IsJustBelow(FrameworkElement pane, Type rowType, string label)
        {
            var grid = pane.VisualAll<DataGrid>()
                .FirstOrDefault(g => typeof(IEnumerable<>).MakeGenericType(rowType).IsInstanceOfType(g.ItemsSource));
            var button = pane.VisualAll<Button>().FirstOrDefault(b => Gate.LabelOf(b) == label);
            if (grid?.Parent is not Panel column || button is null) return false;
            int at = column.Children.IndexOf(grid);
            return at + 1 < column.Children.Count
                && (ReferenceEquals(column.Children[at + 1], button) || column.Children[at + 1].VisualAll<Button>().Contains(button))
                && Below(button, grid, pane);
        }
    }

}
