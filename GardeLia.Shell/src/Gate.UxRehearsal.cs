using System.IO;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using GardeLia.Kernel;
using GardeLia.Rendering;

namespace GardeLia.Shell;

/// <summary>
/// The gate: one PASS/FAIL per checkable exit criterion, stdout marked "gate:", exit code = failures.
/// </summary>
internal static partial class Gate
{
    /// <summary>
    /// Findings from the 2026-11-05 rehearsal that no routed screen could put in front of this
    /// file. Each is a property of a model or a service, and its gate name says which one. The
    /// finding for the Leases and Sales screens' empty registers is in the model where it is
    /// rendered: AdvanceNote is the text under Register advances; the register's rows are not it.
    /// </summary>
    static void UxRehearsalModels(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("The 1.0 rehearsal's UX findings, in the models (rehearsal 2026-11-05):");

        var work = Path.Combine(dir, "ux-rehearsal-models");
        Directory.CreateDirectory(work);

        // About and Settings described a downloadable pack; the models that read a contract
        // live in the app's own assemblies, nothing to download.
        var aboutSays = new AboutVm().LaterTouchpoints;
        var settingsGroups = new SettingsVm().Groups();
        // FirstOrDefault leaves null when no Packs group exists; the check reports that instead of
        // throwing.
        var packsGroup = settingsGroups.FirstOrDefault(g => g.Name == "Packs");
        Check("About: reading a tenancy contract needs no connection, its models come with the app; no download is promised",
            !aboutSays.Contains("download", StringComparison.OrdinalIgnoreCase)
            && aboutSays.Contains("the models that read it come with the app", StringComparison.Ordinal)
            && aboutSays.Contains("e-invoice", StringComparison.Ordinal),
            aboutSays);
        Check("Settings > Packs: the contract-reading models are not a pack to install later; they come with the app",
            packsGroup is not null && packsGroup.Value.Contains("the contract-reading models come with the app", StringComparison.Ordinal)
            && !packsGroup.Value.StartsWith("Bank formats, statutory versions, contract-reading models", StringComparison.Ordinal),
            packsGroup?.Value ?? "no Packs group");

        // The review queue offered its way back to Home only, regardless of where it was opened
        // from; its heading said "Lease accounting" under every back button. The word to say is
        // the home button's own label, one source (ReviewQueueVm.LabelOf).
        Check("the review queue opened from Home names Home's flagged line",
            ReviewQueueVm.OpenedFrom(Section.Home)
                == "You opened this from the \"flagged for review\" line on Home."
            && ReviewQueueVm.LabelOf(Section.Home) == "Home",
            "");
        Check("...from Leases, it names Open the review queue under Run lease accounting on Leases",
            ReviewQueueVm.OpenedFrom(Section.Leases)
                == "You opened this from \"Open the review queue\" under Run lease accounting on Leases."
            && ReviewQueueVm.LabelOf(Section.Leases) == "Leases",
            ReviewQueueVm.OpenedFrom(Section.Leases));
        Check("...from Monthly runs, the same button on Monthly runs, and never Home",
            ReviewQueueVm.OpenedFrom(Section.MonthlyRuns)
                == "You opened this from \"Open the review queue\" under Run lease accounting on Monthly runs."
            && !ReviewQueueVm.OpenedFrom(Section.MonthlyRuns).Contains("Home", StringComparison.Ordinal),
            ReviewQueueVm.OpenedFrom(Section.MonthlyRuns));

        // Restore moved a books file aside and did not say it had: the safety copy is named in
        // local time with its offset, as a backup taken then is.
        using var hub = LeaseBooks(work, "ux-models.books");
        // The registers here are empty in these fresh books, so the notes are the empty-register
        // text.
        var books = SurfaceData.BuildProperties(hub, "E1", new DateOnly(2026, 3, 31), "1230");
        var sales = MoneyPath.BuildSales(hub, "E1", "1200", "2210", new DateOnly(2026, 3, 31), null);

        // The asset, prepayment and advance registers said "the next version" where the form
        // a row below them saves working now.
        var registerNotes = new[] { books.AssetNote, books.PrepaymentNote, sales.AdvanceNote };
        Check("the empty asset, prepayment and advance registers no longer say adding one comes in the next version",
            registerNotes.All(n => !n.Contains("next version", StringComparison.OrdinalIgnoreCase)),
            string.Join(" | ", registerNotes));
        Check("...each names the working button below it: Add an asset, Add a prepayment, Record an advance",
            books.AssetNote.Contains("Add an asset, below, adds one", StringComparison.Ordinal)
            && books.PrepaymentNote.Contains("Add a prepayment, below, adds one", StringComparison.Ordinal)
            && sales.AdvanceNote.Contains("Record an advance, below, records one", StringComparison.Ordinal),
            string.Join(" | ", registerNotes));

        // Cheque clearance with nothing cleared or bounced read 0 cleared (0.00), 0 on hand and
        // (): the zero-count branch must fill its brackets too.
        var cheques = ChequeClearanceVm.Build(hub, "E1", null);
        Check("cheque clearance with nothing cleared or bounced reads 0.00 in its brackets, not ()",
            cheques.Summary == "0 cleared (0.00), 0 deposited and waiting to clear, 0 on hand, 0 bounced (0.00)."
            && !cheques.Summary.Contains("()", StringComparison.Ordinal),
            cheques.Summary);

        // A custom zone with a fixed offset makes the expected name independent of the computer
        // the check runs on.
        var dubai = TimeZoneInfo.CreateCustomTimeZone("gate-dubai-ux", TimeSpan.FromHours(4), "Dubai", "Dubai");
        // 06:30:17 UTC at a fixed +4 hours is 10:30:17 local, which is why both expected names
        // read 20261105T103017+0400.
        var taken = new DateTime(2026, 11, 5, 6, 30, 17, DateTimeKind.Utc);
        Check("restore's safety copy is named in local time with its offset, as a backup taken then is",
            Backups.ReplacedNameFor("demo.books", taken, dubai) == "demo.replaced-20261105T103017+0400.books"
            && Backups.NameFor("demo.books", taken, dubai) == "demo.backup-20261105T103017+0400.books",
            Backups.ReplacedNameFor("demo.books", taken, dubai));
        var previewTarget = Path.Combine(work, "restore", "demo.books");
        Directory.CreateDirectory(Path.GetDirectoryName(previewTarget)!);
        string previewBackupPath;
        using (var created = BooksFile.Create(previewTarget, ScalePass))
        {
            created.AddEntity(new Entity("E1", "Restore Co", "شركة", "AED", null));
            previewBackupPath = Backups.Create(created, ScalePass, Path.Combine(work, "restore-backups"));
        }
        var previewMoved = Path.GetFileName(Backups.Restore(previewBackupPath, previewTarget, ScalePass));
        // Name the date-time part only and carry this computer's offset by hand.
        var localNow = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);
        var localSign = localNow < TimeSpan.Zero ? "-" : "+";
        // The offset is built by hand from TimeZoneInfo.Local at check time, so the name must
        // carry whatever offset this computer has now; a negative offset such as -05:00 gives
        // "-0500", since Duration drops the sign and localSign restores it.
        Check("...and a real restore names the books it moves aside that way, with this computer's offset",
            Regex.IsMatch(previewMoved, @"^demo\.replaced-\d{8}T\d{6}[+-]\d{4}\.books$")
            && previewMoved.Contains(localSign + localNow.Duration().ToString("hhmm", CultureInfo.InvariantCulture) + ".books"),
            previewMoved);

        // Back up now says what it did: the backup's file name and the folder it went to, or
        // why it did not.
        var taken1 = Path.Combine(work, "now", "demo.backup-20261105T103017+0400.books");
        var settings = new SettingsVm { TakeBackup = () => taken1 };
        var words = settings.BackUpNow();
        Check("Back up now says the backup's file name and the folder it went to",
            words == "Backed up as demo.backup-20261105T103017+0400.books, in " + Path.GetDirectoryName(taken1)
            + ". It opens with the same password as these books.", words);
        var refused = new SettingsVm { TakeBackup = () => throw new UnauthorizedAccessException("Access to the folder is denied.") }.BackUpNow();
        Check("...and a folder it cannot write in is said, with the fix",
            refused.StartsWith("Not backed up: Access to the folder is denied.", StringComparison.Ordinal)
            && refused.Contains("then press Back up now again", StringComparison.Ordinal), refused);
        Check("...and with no books open it says to open them, rather than doing nothing",
            new SettingsVm().BackUpNow() == "Open a books file first: Back up now copies the books that are open.", "");

        // A payment row could be added and never taken out. The model under the screen: what
        // the button does, and that what it leaves is what the schedule saves.
        var payable = NewLease(hub, "yyyy-MM-dd", "E1");
        payable.AddPayment();
        payable.AddPayment();
        var aPayment = payable.Payments[1];
        var rowCount = payable.Payments.Count;
        payable.RemovePayment(aPayment);
        Check("removing a payment row takes out that row and only that one",
            payable.Payments.Count == rowCount - 1 && !payable.Payments.Contains(aPayment),
            $"{rowCount} -> {payable.Payments.Count}");
        // The same row a second time: the count must stay one fewer, so removing a row that is
        // gone is a no-op.
        payable.RemovePayment(aPayment);
        Check("...and removing one no longer in the schedule changes nothing",
            payable.Payments.Count == rowCount - 1, "");

        // An account the chart does not hold is refused at entry, the fix named in the message.
        var prepayQueue = new ReviewQueue(hub);
        var openedBefore = hub.GetPrepayments("E1").Count;
        var pendingBefore = prepayQueue.PendingCount("E1");
        var asOfPrepayment = new DateOnly(2026, 3, 20);
        var prepaymentForm = Form(hub, RegisterForm.Prepayment, asOfPrepayment,
            ("Property", "P-TOWER"), ("Description", "Insurance"), ("Amount", "12,000"),
            ("Covers from", "2026-01-01"), ("Covers to", "2026-12-31"), ("Expense account", "9999"));
        Check("REFUSED at entry: a prepayment whose expense account the chart does not hold, the fix in the message",
            prepaymentForm.Save(prepayQueue) is null
            && prepaymentForm.Refusals.Contains(RegisterEntryVm.NoSuchExpenseAccount("9999"))
            && RegisterEntryVm.NoSuchExpenseAccount("9999").Contains("add it under Master data", StringComparison.Ordinal),
            string.Join(" ", prepaymentForm.Refusals));
        // The refused save must leave both the register and the review queue exactly as before.
        Check("...and nothing was written: no register row whose monthly releases would stick in Review",
            hub.GetPrepayments("E1").Count == openedBefore && prepayQueue.PendingCount("E1") == pendingBefore, "");
        var okPrepayment = Form(hub, RegisterForm.Prepayment, asOfPrepayment,
            ("Property", "P-TOWER"), ("Description", "Insurance"), ("Amount", "12,000"),
            ("Covers from", "2026-01-01"), ("Covers to", "2026-12-31"), ("Expense account", "5150"));
        // The control differs only in the account, so the refusal above is shown to come from the
        // account and nothing else.
        Check("control: the same prepayment with an account the chart holds saves",
            okPrepayment.Save(prepayQueue) is not null && hub.GetPrepayments("E1").Count == openedBefore + 1,
            string.Join(" ", okPrepayment.Refusals));
    }

    /// <summary>
    /// The 2026-11-05 rehearsal's findings, checked on the routed screens of the demo books.
    /// </summary>
    static void UxRehearsal(string dir)
    {
        // Runs on the application's dispatcher, as a double-click would.
        void Pump() => System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        // Raising the click event and then pumping lets handlers queued on the dispatcher finish
        // before anything is read back.
        void Press(ButtonBase b) { b.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); Pump(); }

        Console.WriteLine();
        Console.WriteLine("The 1.0 rehearsal's UX findings, on the screen (rehearsal 2026-11-05):");

        var work = Path.Combine(dir, "ux-rehearsal");
        Directory.CreateDirectory(work);
        var hub = BooksFile.Create(Path.Combine(work, "demo.books"), ScalePass);
        DemoBooks.SeedDemoBooks(hub);
        var window = new MainWindow(hub, "PCP", ScalePass, new DateOnly(2025, 6, 30), Path.Combine(work, "settings-never-written.json"));
        // Every read pumps first and measures the routed content, so text and buttons reflect the
        // latest route and click.
        FrameworkElement Shown() { Pump(); return Measured(window.RoutedContent); }
        List<Button> Labelled(string label)
            => VisualAll<Button>(Shown()).Where(b => LabelOf(b) == label).ToList();

        try
        {
            // Kept off screen so the window lays out and routes without being shown to anyone.
            OffScreen(window);

            // The payment schedule hint is one sentence.
            window.RouteToTab(Section.Leases, "New lease");
            Check("the payment schedule's hint reads \"in a date cell, F4 or the cell's calendar mark opens the calendar\"",
                HasText(Shown(), "in a date cell, F4 or the cell's calendar mark opens the calendar.")
                && !HasText(Shown(), "in a date cell it,"), "");

            // A payment row could be added and never taken out. What the button does is said
            // before the click.
            var lease = window.LiveLeaseEntry;
            // Without the entry form none of the payment or later checks in this block can run, so
            // one failure is recorded and the method returns.
            if (lease is null) { Check("the Leases screen carries the entry form", false, ""); return; }
            lease.AddPayment();
            lease.AddPayment();
            lease.AddPayment();
            // Routing again after adding rows redraws the grid with all of them before the Remove
            // buttons are counted.
            window.RouteToTab(Section.Leases, "New lease");
            var paymentsGrid = VisualAll<DataGrid>(Shown())
                .FirstOrDefault(g => g.ItemsSource is IEnumerable<PaymentEntryVm>);
            // The grid builds its rows lazily; without the layout pass and pump, the buttons of
            // the new rows may not exist yet.
            paymentsGrid?.UpdateLayout();
            Pump();
            var removes = Labelled("Remove");
            var rowCount = lease.Payments.Count;
            Check($"every payment row carries its own Remove ({removes.Count} for {rowCount} rows), saying what it does before the click",
                paymentsGrid is not null && rowCount >= 3 && removes.Count == rowCount
                && removes.All(b => AutomationProperties.GetHelpText(b) == "Takes this payment out of the schedule. Nothing is saved until Save this lease; the last row left is emptied, not removed."),
                $"{removes.Count} of {rowCount}");
            var theSecond = lease.Payments[1];
            // The button is found by the row it sits in, not by its position among the Remove
            // buttons, so a redraw that reorders them cannot press the wrong row.
            var removeSecond = removes.FirstOrDefault(b => DataGridRow.GetRowContainingElement(b)?.Item == theSecond);
            // A missing button is not pressed; the check below then fails on removeSecond being
            // null instead of throwing.
            if (removeSecond is not null) Press(removeSecond);
            Check("pressing the second row's Remove takes that payment out, and only it",
                removeSecond is not null && lease.Payments.Count == rowCount - 1
                && !lease.Payments.Contains(theSecond),
                $"{rowCount} -> {lease.Payments.Count}");
            Check("...and the grid redraws with one Remove fewer", Labelled("Remove").Count == rowCount - 1, "");

            // The review queue's back button went to Home regardless of where it was opened
            // from, and its heading said Lease accounting under every button. It now
            // names where it was opened from, and goes back there.
            foreach (var origin in new[] { Section.Leases, Section.MonthlyRuns, Section.Home })
            {
                var homeWord = ReviewQueueVm.LabelOf(origin);
                window.RouteToReviewQueue(origin);
                var back = Labelled("Back to " + homeWord).FirstOrDefault();
                Check($"the review queue opened from {homeWord} says so, heads itself {homeWord} · Entries to review, and offers Back to {homeWord}",
                    HasText(Shown(), ReviewQueueVm.OpenedFrom(origin))
                    && HasText(Shown(), homeWord + " · Entries to review")
                    && back is not null && (origin == Section.Home || !HasText(Shown(), "line on Home")), "");
                if (back is not null) Press(back);
                Check("...and Back to " + homeWord + " goes there",
                    window.ShownSection == origin, window.ShownSection?.ToString() ?? "none");
            }
            // With no origin given the queue falls back to Home's wording.
            window.RouteToReviewQueue();
            Check("control: opened from Home's line, it still names Home",
                HasText(Shown(), ReviewQueueVm.OpenedFrom(Section.Home)), "");

            // Back up now, on the routed screen: it names the file it wrote and the folder it
            // went to.
            var backupsBefore = Directory.GetFiles(work, "demo.backup-*.books").Length;
            window.RouteToSection(Section.Settings);
            var backUpNow = Labelled("Back up now").FirstOrDefault();
            Check("Settings > Backups has Back up now with books open, saying what it does before the click",
                backUpNow is not null && AutomationProperties.GetHelpText(backUpNow) == "Copies the open books, still encrypted, into the backup folder now, and says the file's name and where it went. Nothing is deleted.", "");
            if (backUpNow is not null) Press(backUpNow);
            // "demo.backup-" also matches other backups of these books - count the ones this
            // press wrote.
            var backupsAfter = Directory.GetFiles(work, "demo.backup-*.books");
            var acknowledged = VisualAll<TextBlock>(Shown())
                .FirstOrDefault(t => Equals(((FrameworkElement)t).Tag, "backup-now-notice"))?.Text ?? "";
            Check("pressing it writes one backup beside the books and says its file name and folder under the button",
                backupsAfter.Length == backupsBefore + 1
                && backupsAfter.Any(w => acknowledged == SettingsVm.BackedUpWords(w)),
                acknowledged);
        }
        finally
        {
            // Closed and disposed even when a check returns early or throws, so the books file is
            // released.
            window.Close();
            hub.Dispose();
        }

        // First Run offered the default books folder, which is now removed from Create: the
        // chosen destination always wins, the default is made on demand. The chooser is the
        // window's DestinationChooser seam.
        var saved = SampleBooks.FolderOverride;
        var defaultHome = Path.Combine(work, "default-never-made");
        // Pointing the default at a folder that does not exist lets the check prove it was never
        // created.
        SampleBooks.FolderOverride = defaultHome;
        try
        {
            var chosen = Path.Combine(work, "chosen", "Pearl Crescent.books");
            Directory.CreateDirectory(Path.GetDirectoryName(chosen)!);
            // The chooser returns a fixed path, so creation goes where the check expects without a
            // dialog.
            var firstRun = new MainWindow { DestinationChooser = _ => chosen };
            firstRun.StartWizardWith(new FirstRunVm
            {
                Step = WizardStep.Security,
                EntityId = "PCP",
                NameEn = "Pearl Crescent Properties LLC",
                Password = "goodpass1",
                PasswordConfirm = "goodpass1",
            });
            var created = ClickByText(firstRun, "Create my books");
            // Passes only if the books went to the chosen path and the default folder was still
            // never made.
            Check("D-301: books created through an injected chooser leave the default books folder unmade",
                created && File.Exists(chosen) && !Directory.Exists(defaultHome), defaultHome);
            firstRun.Close();
        }
        finally { SampleBooks.FolderOverride = saved; }
    }

    static readonly string[] ReferenceFields =
        ["Counterparty", "Supplier", "Line 1 account", "Line 1 property", "Property", "Tenant", "Renewal of", "Posts to", "Posts to account"];

    /// <summary>
    /// Screens that never appear as a tile and say so on purpose, each with its reason.
    /// </summary>
    static readonly Dictionary<string, string> UnroutedOnPurpose = new(StringComparer.Ordinal)
    {
        ["ExportDialog"] = "a modal raised from Reports, not a routed surface; wired with the export action",
        ["Refused"] = "the failure card: shown when creating or opening a file fails, which the gate cannot provoke through routing alone. A section merely waiting on another project routes to Awaiting instead",
        ["Awaiting"] = "the card for a section waiting on another project or a later phase; since C7 was built in 1.0 (D-253) no section waits, and the card stays for the next one that does",
    };

    static readonly DateOnly ScaleAsOf = new(2026, 6, 30);

    /// <summary>
    /// The accounting listing's finished-means examples, mapped to the routed routes that
    /// carry them. Every tile name and command label they name is
    /// asserted present.
    /// </summary>
    static readonly ListingFeature[] ListingMap =
    [
        new(1, "Works offline", "a property of the build, which the network gate proves; nothing to click", []),
        new(2, "One encrypted file, backed up automatically, restorable", null,
            [(Section.Settings, "Restore this backup", ["Restore from a backup"])]),
        new(3, "Double-entry general ledger", null,
            [(Section.Journals, "Post", []),
             (Section.Journals, "Reverse the selected entry", [])]),
        new(4, "Period locks, year-end close", null,
            [(Section.Settings, "Close months", []),
             (Section.Settings, "Close the year", [])]),
        new(5, "Post-dated cheque register", null,
            [(Section.PdcRegister, "Record the selected cheque as paid", [])]),
        new(6, "Straight-lined rental income across rent-free periods, step rents, modifications and terminations", null,
            [(Section.Leases, "Amend a lease", []),
             (Section.Leases, "End a lease early", [])]),
        new(7, "Contract scan reads a tenancy contract PDF", null,
            [(Section.ContractScan, "Choose a contract PDF", [])]),
        new(8, "Rent roll, owner statements, tenant and supplier ageing", null,
            [(Section.Reports, "Export the selected report", ["Rent roll", "Owner statement", "AR aging", "AP aging"])]),
        new(9, "No bank feeds", null,
            [(Section.Banking, "Import a bank statement", [])]),
        new(10, "Trial balance, profit and loss, balance sheet and cash flow", null,
            [(Section.Reports, "Export the selected report", ["Trial balance", "Profit and loss", "Balance sheet", "Cash flow"])]),
        new(11, "VAT201 workings, FAF export and e-invoice-ready data", null,
            [(Section.Reports, "Export the selected report", ["VAT 201 workings", "FTA audit file"])]),
    ];

    /// <summary>
    /// "There is always something there": every screen a practitioner can reach from the
    /// Home tiles in the demo books must present rows, not the EmptyHelp text; an empty screen
    /// where the seed made rows reads as "this journey does not work".
    /// Reports shows rows too: a catalogue is what a person goes there to choose from.
    /// </summary>
    static readonly (Section section, string because)[] TabbedScreens =
    [
        (Section.Journals, "Posted journals, most recent first"),
        (Section.Sales, "Invoices raised"),
        (Section.Purchases, "Bills received"),
        (Section.Leases, "Leases"),
        (Section.Properties, "Properties"),
        // Reports is a routed section, not a tile (RouteSlugs); the books' half stands on its own.
        (Section.Reports, "Available reports"),
    ];

    /// <summary>
    /// A word that is not English, as a person reads the screen. The "(s)" the 24 June wizard
    /// printed is the sign itself; "C3", "IsoCode" are the names of things they are not offered;
    /// language and schema are developer language a bookkeeper should not meet.
    /// </summary>
    static readonly Regex DeveloperWords = new(@"\(s\)|\bC[0-9]\b|\bB[0-9]+\.[0-9]|\bD-[0-9]|IsoCode|\bIso\b|schema|not built yet|[a-z]+_[a-z]+", RegexOptions.Compiled);

    /// <summary>
    /// A file path that a person did not choose and cannot use: the amber line after a
    /// successful restore named a temp directory and a copy in %LOCALAPPDATA% - a place the
    /// person cannot open, open a second time, or find again. Same notice widget for backup and
    /// restore; a path with slashes in it is the defect, not the word "restored".
    /// </summary>
    static readonly Regex PathOnScreen = new(@"(?<=^|\s)(?:[A-Za-z]:\\|~?/)\S*", RegexOptions.Compiled);

    /// <summary>A routable wizard page, on its own, nothing else.</summary>
    internal static FrameworkElement ShownWizardPage(WizardStep step)
        => AppSurfaces.Wizard(new FirstRunVm { Step = step, EntityId = "PCP", NameEn = "Pearl Crescent Properties LLC" });

    internal static List<string> ControlNames(IEnumerable<FrameworkElement> controls)
        => controls.Select(c => AutomationProperties.GetName(c) ?? "").Order(StringComparer.Ordinal).ToList();

    /// <summary>Settings' author combo box, routed.</summary>


    /// <summary>
    /// The header's identity mark is the app's mark, drawn, and it sits at the right of
    /// everything drawn in the bar. Measured on the rendered tree: positions, not what the
    /// markup says. The drawn controls counted are TextBlocks and Buttons.
    /// </summary>
    internal static void HeaderCarriesTheMark(string where, FrameworkElement? root)
    {
        if (root is null) { Check(where + ": something to look at", false, ""); return; }
        Measured(root);
        var marks = Descendants<Viewbox>(root).Where(v => AutomationProperties.GetName(v) == "GardeLia mark").ToList();
        if (marks.Count != 1) { Check(where + ": the header carries the mark once", false, $"{marks.Count} marks"); return; }
        var mark = marks[0];

        // The mark's bounds in the root's coordinates, so it compares directly with the other
        // controls' bounds.
        var inRoot = mark.TransformToAncestor(root).TransformBounds(new Rect(0, 0, mark.ActualWidth, mark.ActualHeight));
        var contentRight = Descendants<FrameworkElement>(root)
            .Where(e => e is TextBlock or Button && e.ActualWidth > 0)
            .Select(e => e.TransformToAncestor(root).TransformBounds(new Rect(0, 0, e.ActualWidth, e.ActualHeight)))
            .Where(r => r.Top < inRoot.Bottom && r.Bottom > inRoot.Top) // the bar's row
            .Select(r => r.Right)
            .DefaultIfEmpty(0).Max();

        Check(where + ": the mark sits at the header's right, after everything else in the bar",
            inRoot.Height >= 24 && inRoot.Right >= contentRight - 0.5 && inRoot.Right > root.ActualWidth - 60,
            $"mark {inRoot.Left:0}..{inRoot.Right:0} x {inRoot.Height:0} high, bar content to {contentRight:0}, surface {root.ActualWidth:0}");
    }

    /// <summary>A foreground designed for a background must clear AA text contrast on it.</summary>
    internal static void AndClearsContrast(string label, Brush? fg, Brush? bg)
    {
        // Only solid colours have one contrast ratio; gradients and missing brushes are skipped,
        // not failed.
        if (fg is not SolidColorBrush f || bg is not SolidColorBrush b) return;
        var ratio = Brand.ContrastRatio(Hex(f.Color), Hex(b.Color));
        // 4.5:1 is the WCAG AA threshold for normal-size text.
        Check(label + " clears AA text contrast", ratio >= 4.5, $"{ratio:0.00}:1");
    }
}
