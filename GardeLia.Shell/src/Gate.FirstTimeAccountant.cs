using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using GardeLia.ContractScan;
using GardeLia.Kernel;
using Kernel = GardeLia.Kernel;

namespace GardeLia.Shell;

internal static partial class Gate
{
    /// <summary>The review queue's ticks, the lease form's property refusal, the tax
    /// rates' dates and the reversal a senior accountant is held on.</summary>
    private static void ReviewTicksPropertyRatesReversal(string dir)
    {
        void Press(Button b) => b.RaiseEvent(new System.Windows.RoutedEventArgs(Button.ClickEvent));

        System.Console.WriteLine();
        System.Console.WriteLine("N9 round 2: the rows a first-time senior accountant could not get past (D-226(d)):");

        var rd = Path.Combine(dir, "n9-round-2");
        Directory.CreateDirectory(rd);
        using var dbA = BooksFile.Create(Path.Combine(rd, "demo.books"), ScalePass);
        DemoBooks.SeedDemoBooks(dbA);
        DemoBooks.SeedReviewQueue(new ReviewQueue(dbA));
        var settings = Path.Combine(rd, "settings.json");
        new AppSettings { DateOrder = DateOrder.DayMonthYear }.Save(settings);
        MainWindow window = new(dbA, "PCP", ScalePass, new DateOnly(2025, 6, 30), settings);
        window.RouteToReviewQueue();
        FrameworkElement Routed() => Measured(window.RoutedContent);

        // ── the review queue gives every entry its own tick box, none ticked ─────────
        var reviewGrid = VisualAll<DataGrid>(Routed()).FirstOrDefault(g => g.ItemsSource is IEnumerable<ReviewItemVm>);
        List<CheckBox> ticks = VisualAll<CheckBox>(Routed())
            .Where(c => (AutomationProperties.GetName(c) ?? "").StartsWith("Tick ", StringComparison.Ordinal)).ToList();
        Check("the review queue gives every entry its own tick box, none ticked on open (L3, now D-237(d))",
            reviewGrid is not null && ticks.Count > 0 && ticks.Count == reviewGrid.Items.Count && ticks.All(c => !c.IsChecked.GetValueOrDefault()),
            $"{ticks.Count} boxes for {reviewGrid?.Items.Count ?? 0} entries");
        Check("...and the post button names what it acts on, off with nothing ticked; no Confirm and post",
            VisualAll<Button>(Routed()).Any(b => LabelOf(b) == "Post ticked (0)" && !b.IsEnabled)
            && !VisualAll<Button>(Routed()).Any(b => LabelOf(b) == "Confirm and post"), "");

        // ── a property added after the lease form was made is found: no false refusal ─
        window.RouteToTab(Section.Leases, "New lease");
        dbA.AddProperty(new Property("PCP-09", "PCP", "Harbour Annex", "Dubai", 'C'));
        window.RouteToTab(Section.Leases, "New lease");
        LeaseEntryVm lease = window.LiveLeaseEntry;
        lease.LeaseId = "L-GATE-09";
        lease.PropertyId = "PCP-09";
        Check("a property added after the lease form was made is not refused by it (L4)",
            !lease.Problems().Any(p => p.Field == "PropertyId"),
            string.Join("; ", lease.Problems().Select(p => p.Message)));

        // ── the lease form refuses an unknown property ON the Property field ─────────
        // The refusal is the field's hint on the measured line the grid
        // already uses (the hint line is the same control on a clean field in this same panel), the
        // reason once at the foot; the "$" tag stays the grid's, the hint's tag is its own.
        lease.PropertyId = "NOPE-1";
        window.RefreshLeases();
        FrameworkElement afterLease = Routed();
        Check("...control: an unknown property is refused ON its field, in place of the field's hint, the reason once at the foot",
            VisualAll<TextBlock>(afterLease).Any(t => Equals(t.Tag, "field-hint") && t.Text == FieldErrors.Short("Property"))
            && VisualAll<TextBlock>(afterLease).Count(t => t.Text.Contains("There is no property NOPE-1", StringComparison.Ordinal)) == 1, "");
        lease.PropertyId = "PCP-09";
        window.RefreshLeases();
        Check("...and the hint comes back once it is fixed", VisualAll<TextBlock>(Routed()).Any(t => Equals(t.Tag, "field-hint") && t.Text == "Its code or name"), "");

        // ── tax rates by date, dates by the book's preference; charge code word ─────
        MasterDataVm vat = new(dbA, "PCP") { DateFormat = "dd/MM/yyyy" };
        IReadOnlyList<MasterRow> rates = vat.Rows(MasterKind.TaxRate);
        Check("a tax rate says whether it is in force, in the book's date order (L5)",
            rates.Count > 0 && rates.All(r => r.Status == "In force" || r.Status.StartsWith("Replaced") || r.Status.StartsWith("Applies"))
            && rates.All(r => !r.Detail.Contains("-01-01")),
            string.Join("; ", rates.Select(r => $"{r.Detail} | {r.Status}")));
        Check("a charge code's VAT treatment reads as Leases writes it, never an enum spelling (D5)",
            vat.Rows(MasterKind.ChargeCode).Any(c => c.Detail.StartsWith("Out of scope"))
            && !vat.Rows(MasterKind.ChargeCode).Any(c => c.Detail.Contains("OutOfScope") || c.Detail.Contains("ZeroRated")), "");

        // ── the reversal control sits under the journal list ───────────────────
        window.RouteTo(Section.Journals);
        FrameworkElement afterJournals = Routed();
        DataGrid journalGrid = VisualAll<DataGrid>(afterJournals).First(g => g.ItemsSource is IEnumerable<JournalRowVm>);
        var journalRows = journalGrid.Items.Cast<JournalRowVm>().ToList();
        JournalRowVm target = journalRows.First(r => !r.IsReversal && !r.IsReversed);
        Button? reverseButton = VisualAll<Button>(afterJournals).FirstOrDefault(b => LabelOf(b) == "Reverse the selected entry");
        Check("Journals offers to reverse the selected entry (L9)", reverseButton is not null, "");

        long entriesBefore = dbA.GetJournalHeaders().Count;
        Check("...a reversal without a reason is refused, and nothing posts",
            JournalReversal.Reverse(dbA, target, new DateOnly(2025, 6, 30), " ") is not null
            && dbA.GetJournalHeaders().Count == entriesBefore, "");
        Check("...with one, it posts a linked REV- entry", JournalReversal.Reverse(dbA, target, new DateOnly(2025, 6, 30), ScalePass) is null
            && dbA.GetJournalHeaders().Any(h => h.DocNo == "REV-" + target.Doc), "");
        JournalRowVm target2 = SurfaceData.BuildJournals(dbA, "PCP").Rows.First(r => r.JournalId == target.JournalId);
        Check("...and the same entry is not reversed twice", target2.IsReversed
            && JournalReversal.Reverse(dbA, target2, new DateOnly(2025, 6, 30), "again") is not null
            && dbA.GetJournalHeaders().Count == entriesBefore + 1, "");

        // And the button on a nil selection says what it is waiting for (a dead control explains itself).
        journalGrid.SelectedItem = null;
        Press(reverseButton!);
        Check("...pressed with nothing selected, it says to select one",
            HasText(Measured(afterJournals), "Select the entry to reverse in the list above."), "");
    }

    /// <summary>The lease-form property and tenant fields, the journal-line button and
    /// the Post refusal, Banking's query labels and Settings' base-currency advice, and Export's row.</summary>
    private static void LeaseFormsJournalButtonsAndAdvice(string dir)
    {
        void Press(Button b) => b.RaiseEvent(new System.Windows.RoutedEventArgs(Button.ClickEvent));

        System.Console.WriteLine();
        System.Console.WriteLine("N9 round 3: the rows a first-time senior accountant could not get past, second look (D-226(d)):");

        var rd = Path.Combine(dir, "n9-round-3");
        Directory.CreateDirectory(rd);
        using var dbA = BooksFile.Create(Path.Combine(rd, "demo.books"), ScalePass);
        DemoBooks.SeedDemoBooks(dbA);
        var settings = Path.Combine(rd, "settings.json");
        new AppSettings { DateOrder = DateOrder.DayMonthYear }.Save(settings);
        MainWindow window = new(dbA, "PCP", ScalePass, new DateOnly(2025, 6, 30), settings);
        FrameworkElement Routed() => Measured(window.RoutedContent);

        // ── on the lease form a tenant nobody has typed before is accepted,
        // and the field says it can be typed ─────────────────────────────────────────────────────────
        window.RouteToTab(Section.Leases, "New lease");
        LeaseEntryVm form = window.LiveLeaseEntry;
        form.LeaseId = "L-GATE-NEW";
        form.PropertyId = "PCP-01";
        form.TenantName = "A Tenant Not In The Books Ltd";
        Check("a tenant name nobody has used before is accepted by the lease form (L2)",
            !form.Problems().Any(p => p.Field == "TenantName"), "");
        Check("...and the field says it can be typed, not only picked",
            VisualAll<TextBlock>(Routed()).Any(t => Equals(t.Tag, "field-hint") && t.Text.StartsWith("Type the name")), "");

        // ── a fresh lease form opens on the books' date ─────────────────
        Check("a new lease starts on the books' date, not the wall clock (L16)",
            window.LiveLeaseEntry.StartDateText == "30/06/2025", window.LiveLeaseEntry.StartDateText);

        // ── Journals' button to add a line, and Post dimmed while the entry cannot post
        window.RouteToTab(Section.Journals, "New journal");
        FrameworkElement afterJournals = Routed();
        Check("Journals has an Add a line button under the grid (L3)",
            VisualAll<Button>(afterJournals).Any(b => LabelOf(b) == "Add a line"), "");
        int linesBefore = window.LiveEntry.Lines.Count;
        Press(VisualAll<Button>(afterJournals).First(b => LabelOf(b) == "Add a line"));
        Check("...and it adds a line", window.LiveEntry.Lines.Count == linesBefore + 1, $"{linesBefore} -> {window.LiveEntry.Lines.Count}");
        Button postButton = VisualAll<Button>(Routed()).First(b => LabelOf(b) == "Post");
        Check("Post is dimmed while the journal cannot post (D3)", !postButton.IsEnabled, "");

        // ── …and is live once it balances ──────────────────────────────────────────────────────────
        window.LiveEntry.Description = "Gate journal";
        window.LiveEntry.Lines[0].AccountCode = "1100";
        window.LiveEntry.Lines[0].PropertyId = "PCP-01";
        window.LiveEntry.Lines[0].DebitText = "100.00";
        window.LiveEntry.Lines[1].AccountCode = "4100";
        window.LiveEntry.Lines[1].PropertyId = "PCP-01";
        window.LiveEntry.Lines[1].CreditText = "100.00";
        window.RouteTo(Section.Journals);
        Check("...and live once it balances", VisualAll<Button>(Routed()).First(b => LabelOf(b) == "Post").IsEnabled,
            string.Join("; ", window.LiveEntry.Problems().Select(p => p.Message)));

        // ── Reverse is dimmed until the editor selects an entry in the list ────────
        window.RouteToTab(Section.Journals, "Posted journals, most recent first");
        FrameworkElement afterJournalTab = Routed();
        Button reverseButton = VisualAll<Button>(afterJournalTab).First(b => LabelOf(b) == "Reverse the selected entry");
        Check("Reverse the selected entry is dimmed until an entry is selected (L8)", !reverseButton.IsEnabled, "");

        // ── and the refusal inline is drawn in the error colour ─────────────────────────
        window.RouteToNewBill();
        PurchaseEntryVm bill = window.LiveBill;
        bill.Description = "Gate bill";
        bill.Refresh(dbA);
        window.RouteTo(Section.Purchases);
        TextBlock? refusal = VisualAll<TextBlock>(Routed()).FirstOrDefault(t => t.Text.Contains("needs"));
        // The refusal the editor writes into Preview is drawn in the error colour, not the attention tint.
        Check("a refusal is drawn in the error colour, not the attention tint (L4)",
            refusal is not null && refusal.Foreground is SolidColorBrush fg && fg.Color == Surfaces.Endpaper
            && (refusal.Background is not SolidColorBrush bg || bg.Color != Surfaces.FlagTint), "");
        // The bill names every plain error it holds, not only the first.
        Check("...and the bill lists every missing item at once (L17)",
            bill.PreviewProblem.Contains("supplier") && bill.PreviewProblem.Contains("invoice")
            || bill.PreviewProblem.Split('.', StringSplitOptions.RemoveEmptyEntries).Length > 1, bill.PreviewProblem);

        // ── the Banking count is made of counts it names ────────────────────────────
        window.AdoptStatement(DemoBooks.DemoStatement(dbA, "PCP"), "account …3456, from the file statement-2025-06.sta", null);
        window.RouteTo(Section.Banking);
        Check("Banking names the payments it leaves alone, so its counts add up to Home's (L6)",
            HasText(Routed(), "Payments out, not considered"), "");

        // ── the settings advice no longer names the base
        // currency the chart now fixes ─────────────────────────────────────────────────────────────
        SettingsVm sv = new();
        sv.Load(settings);
        Check("Settings no longer promises a control for the base currency (L10)",
            !sv.Groups().Any(g => g.Name == "Base currency" && g.Value.Contains("can still be changed")), "");

        // ── the Settings step is marked optional ──────────────────────────
        IReadOnlyList<StartStep> start = MoneyPath.StartHere(dbA, "PCP");
        Check("Start here's settings step is marked optional (L1)", start[0].Title.Contains("optional"), "");

        // ── the export says what it covers ──────────────────────────────────
        window.RouteToExport("Trial balance");
        Check("the Trial balance export says what it covers (L9; dated since D-228(b))",
            HasText(Routed(), "dated on or before this date"), "");

        // ── the Properties page has a button to add a property once there are some ─────────────
        window.RouteTo(Section.Properties);
        Check("Properties keeps an Add a property button once properties exist (D8)",
            VisualAll<Button>(Routed()).Any(b => LabelOf(b) == "Add a property"), "");
        Check("...and says what Net position is, so nil does not read as broken (D9)",
            HasText(Routed(), "Net position is all posted debits"), "");

        // ── the wizard refuses Continue over a property that was typed but not added ──────────
        FirstRunVm wiz = new() { Step = WizardStep.Properties, DraftPropertyId = "X1", DraftPropertyName = "Tower X" };
        const string id = "the wizard refuses Continue over a property typed but not added (D13)";
        string? held = wiz.ValidateStep();
        Check(id, held is not null && held.Contains("not added"), "");
    }

    /// <summary>What Confirm all and Outstanding mean, and what master data's Block
    /// and Delete do, explained on the screen next to the calls themselves.</summary>
    private static void ButtonsExplainedOnScreen(string dir)
    {
        System.Console.WriteLine();
        System.Console.WriteLine("N9 round 4: what Confirm all, Outstanding and master data's buttons do, said on the screen (D-226(d)):");

        var rd = Path.Combine(dir, "n9-round-4");
        Directory.CreateDirectory(rd);
        using var dbA = BooksFile.Create(Path.Combine(rd, "demo.books"), ScalePass);
        DemoBooks.SeedDemoBooks(dbA);
        DemoBooks.SeedReviewQueue(new ReviewQueue(dbA));
        var settings = Path.Combine(rd, "settings.json");
        new AppSettings { DateOrder = DateOrder.DayMonthYear }.Save(settings);
        MainWindow window = new(dbA, "PCP", ScalePass, new DateOnly(2025, 6, 30), settings);
        window.RouteToReviewQueue();
        FrameworkElement Routed() => Measured(window.RoutedContent);
        List<ReviewItem> queued = new ReviewQueue(dbA).Pending("PCP").ToList();
        Check("the review queue has more than one entry waiting, so Confirm all reaches past the preview",
            (queued.Count > 1), queued.Count.ToString());
        // Confirm all posts EVERY entry it lists, so the screen names all of
        // them as they will post – not only the first one the preview highlights.
        Check("...and the screen names every entry Confirm all will post beyond the highlighted one (L7)",
            queued.Skip(1).All(item => HasText(Routed(), ReviewRow(item)))
            && HasText(Routed(), $"Confirm all posts all {queued.Count} entries listed"), "");

        // ── Outstanding has a source the accountant can go to (Sales, the customers) ─────────────
        window.RouteTo(Section.Sales);
        Check("Sales says where Outstanding comes from and names the open invoice (D7)",
            HasText(Routed(), "Outstanding is what customers still owe after receipts and applied advances")
            && HasText(Routed(), "INV-2025-0402 37,700.00"), "");
        window.RouteTo(Section.Purchases);
        Check("...and Purchases says the same of bills",
            HasText(Routed(), "Outstanding is what you still owe after payments")
            || HasText(Routed(), "Nothing is outstanding"), "");

        // ── master data says what deleting and blocking do, and dims a Delete on a used item ────
        window.RouteTo(Section.MasterData);
        FrameworkElement afterMaster = Routed();
        Check("master data says what Block and Delete do (D15)",
            HasText(afterMaster, "Block stops an item being picked for new entries")
            && HasText(afterMaster, "Delete is only for an item"), "");
        // A dimmed Delete says why in its tooltip, shown even though the button is disabled.
        Button? disabled = VisualAll<Button>(afterMaster).FirstOrDefault(b => LabelOf(b) == "Delete" && !b.IsEnabled);
        Check("...and a dimmed Delete shows why even though it is disabled",
            disabled is not null && disabled.ToolTip is string tip && tip.Length > 0 && ToolTipService.GetShowOnDisabled(disabled), "");
    }

    /// <summary>Every entry Confirm all posts is shown, and the counts say what they count.</summary>
    /// <remarks>Every entry Confirm all posts is listed and named; no bracketed placeholders surface;
    /// the bank count names what it is made of; suspense reads as what it is, and a new
    /// property opens on the defaults the wizard names (through <see cref="MasterWords"/>); a closed
    /// year end says the figures are those before the close.</remarks>
    private static void ConfirmAllShownAndCountsNamed(string dir)
    {
        System.Console.WriteLine();
        System.Console.WriteLine("N9 round 5: every entry Confirm all posts is shown, the counts say what they count (D-226(d)):");

        var rd = Path.Combine(dir, "n9-round-5");
        Directory.CreateDirectory(rd);
        using var dbA = BooksFile.Create(Path.Combine(rd, "demo.books"), ScalePass);
        DemoBooks.SeedDemoBooks(dbA);
        DemoBooks.SeedReviewQueue(new ReviewQueue(dbA));
        var settings = Path.Combine(rd, "settings.json");
        new AppSettings { DateOrder = DateOrder.DayMonthYear }.Save(settings);
        MainWindow window = new(dbA, "PCP", ScalePass, new DateOnly(2025, 6, 30), settings);
        window.RouteToReviewQueue();
        List<ReviewItem> queued = new ReviewQueue(dbA).Pending("PCP").ToList();
        FrameworkElement queue = Measured(window.RoutedContent);
        const string QueueId = "the review queue shows how EVERY waiting entry will post, not only the first (L2/D7)";
        Check(QueueId, queued.Count > 1 && queued.All(item => HasText(queue, ReviewRow(item))), queued.Count.ToString());
        window.RouteTo(Section.Purchases);
        FrameworkElement purchases = Measured(window.RoutedContent);
        Check("Purchases' Outstanding sentence never prints a bracketed placeholder (L1/D2)",
            HasText(purchases, "Outstanding is what you still owe")
            && !HasText(purchases, "((") && !HasText(purchases, "(unknown)"), "");
        window.AdoptStatement(DemoBooks.DemoStatement(dbA, "PCP"), "account …3456, from the file statement-2025-06.sta", null);
        window.RouteTo(Section.Home);
        Check("Home's bank count names the unmatched receipts and the payments out it is made of (L3)",
            HasText(Measured(window.RoutedContent), "unmatched receipt") && HasText(Measured(window.RoutedContent), "not considered"), "");
        window.RouteTo(Section.Banking);
        Check("Banking labels suspense as the unmatched receipts, held here and not posted (D3)",
            HasText(Measured(window.RoutedContent), "Suspense: unmatched receipts") && HasText(Measured(window.RoutedContent), "not posted to a ledger account"), "");
        Check("a new property in master data starts on Dubai, as the wizard does (L6/D5)",
            FirstRunVm.Emirates[MasterWords.DefaultChoice("Jurisdiction", FirstRunVm.Emirates)] == "Dubai", "");
        Check("...and on Residential use",
            new[] { "Commercial", "Residential" }[MasterWords.DefaultChoice("Use", ["Commercial", "Residential"])] == "Residential", "");
        window.RouteToExport("Trial balance");
        Check("the Trial balance export says a closed year end reads before the close (L4/D1, D-228(b))",
            HasText(Measured(window.RoutedContent), "figures before the close"), "");
    }

    /// <summary>Control accounts kept, no route named that does not exist, the
    /// opening date read back as typed.</summary>
    /// <remarks>Delete is dimmed on the control accounts and the other accounts the
    /// locked rules post to, the set read from the table; Block stays offered on them.
    /// Banking names the way an unmatched receipt is confirmed (the review queue); the wizard shows its
    /// opening date as the accountant wrote it.</remarks>
    private static void ControlAccountsRoutesAndOpeningDate(string dir)
    {
        System.Console.WriteLine();
        System.Console.WriteLine("N9 round 6: control accounts kept, no route named that does not exist, the opening date shown (D-226(d)):");

        var rd = Path.Combine(dir, "n9-round-6");
        Directory.CreateDirectory(rd);
        using var dbA = BooksFile.Create(Path.Combine(rd, "demo.books"), ScalePass);
        DemoBooks.SeedDemoBooks(dbA);
        var settings = Path.Combine(rd, "settings.json");
        new AppSettings { DateOrder = DateOrder.DayMonthYear }.Save(settings);
        MainWindow window = new(dbA, "PCP", ScalePass, new DateOnly(2025, 6, 30), settings);
        IReadOnlyList<MasterRow> accounts = new MasterDataVm(dbA, "PCP").Rows(MasterKind.Account);
        Check("Delete is dimmed on 1200, 2100 and 2200, the accounts the rules post to (L1/D14)",
            new[] { "1200", "2100", "2200" }.All(code =>
                accounts.FirstOrDefault(r => r.Detail.StartsWith(code + " ", StringComparison.Ordinal)) is { MayDelete: false }), "");
        Check("...and the set is read from the template, not listed by hand",
            (MasterDataVm.AddressedByCode.Count > 50) && !MasterDataVm.AddressedByCode.Contains("6999"), "");
        Check("...while Block stays offered on them, as on every account (round 7, L1/D2)",
            new[] { "1200", "1930" }.All(code =>
                accounts.FirstOrDefault(r => r.Detail.StartsWith(code + " ", StringComparison.Ordinal)) is { MayBlock: true }), "");
        // The wizard's opening date has the same read-back as the journal entry form's dates.
        FirstRunVm first = new() { DateFormat = "dd/MM/yyyy" };
        first.OpeningDateText = "31/12/2024";
        Check("the wizard's opening date reads a typed dd/mm date (D2)", first.OpeningDate == new DateOnly(2024, 12, 31), first.OpeningDateText);
        first.OpeningDateText = "not a date";
        Check("...an unreadable one keeps the last good date and says why", first.OpeningDate == new DateOnly(2024, 12, 31) && first.ValidationError is not null, "");
        // A good date leaves a refusal it did not raise standing.
        first.ValidationError = "held";
        first.OpeningDateText = "31/12/2024";
        Check("...and a good one leaves another refusal standing", first.ValidationError == "held", "");
        // And Banking's unmatched receipt in the demo statement names a route that exists.
        window.AdoptStatement(DemoBooks.DemoStatement(dbA, "PCP"), "account …3456, from the file statement-2025-06.sta", null);
        window.RouteTo(Section.Banking);
        Check("Banking names the routes that exist for an unmatched receipt, not a Sales invoice entry (L2)",
            HasText(Measured(window.RoutedContent), "confirm the lease's rent in the review queue") && !HasText(Measured(window.RoutedContent), "entered under Sales"), "");
    }

    /// <summary>The heading the review queue draws over a waiting entry's lines, from its date on: the date,
    /// where it came from and what it is.</summary>
    private static string ReviewRow(ReviewItem item) =>
        $"{item.Draft.PostingDate:yyyy-MM-dd} · {ReviewQueueVm.PreparedFrom(item.Draft.SourceType, item.Draft.Description)}: {item.Draft.Description}";
}
