/*
 * Drives the shell's office screens through their view models against real books made by the
 * TestBooks helpers. The screens covered are register forms with the review queue, statement
 * loading and reconciliation, lease catch-up, month and year close, report export, password change
 * and licensing. Each test builds its own books with Create or a small builder such as WithJuly,
 * Quarter or Year2025. It acts as a user would, then checks both the wording shown and what
 * reached the books or disk. Amounts are kept in hundredths, so a typed 12,000 becomes 1,200,000,
 * and credit balances read negative.
 */
using GardeLia.Banking;
using GardeLia.RealEstate;
using GardeLia.Shell;
using static GardeLia.Tests.TestBooks;

namespace GardeLia.Tests;

/// <summary>The shell's office work through its view models, joined as MainWindow joins them.</summary>
public class ShellOfficeTests
{
    /// <summary>
    /// Fixed date for every form and screen here, so the open months and the choices offered stay
    /// the same from run to run.
    /// </summary>
    private static readonly DateOnly Today = D(2025, 4, 10);
    private static readonly DisplayFormat Format = new(new AppSettings());

    /// <summary>A register form as the strip opens it, each labelled field typed in.</summary>
    private static RegisterEntryVm Form(TestBooks t, RegisterForm form, params (string Label, string Value)[] typed)
    {
        // Fields are addressed by position, so the label is turned into its index in the form's
        // own field list before each value is set.
        var vm = new RegisterEntryVm(form, t.Books, EntityId, Today);
        foreach (var (label, value) in typed) vm.Set(vm.Fields.ToList().FindIndex(f => f.Label == label), value);
        return vm;
    }

    /// <summary>
    /// The default brought-into-use date falls in January 2025, which lets tests close that month
    /// and see the form refused.
    /// </summary>
    private static RegisterEntryVm Asset(TestBooks t, string inUse = "2025-01-10") => Form(t, RegisterForm.Asset,
        ("Property", Tower), ("Description", "Lobby chairs"), ("Category", "1900"), ("Cost", "12,000"), ("Brought into use", inUse));

    [Fact]
    public void RegisterFormsGoToTheReviewQueueAndPostOnceAccepted()
    {
        using var t = Create();
        // The lease is added first, because the termination form names L-1 and needs it to exist.
        t.AddLease(CommercialLease("L-1", new RentSegment(12, new Fils(1_000_000))));
        var q = t.Queue;

        var said = new[]
        {
            Asset(t).Save(q),
            Form(t, RegisterForm.Prepayment, ("Property", Tower), ("Description", "Building insurance"), ("Amount", "12000"),
                ("Covers from", "2025-04-01"), ("Covers to", "2026-03-31")).Save(q),
            Form(t, RegisterForm.Termination, ("Lease", "L-1"), ("Last day", "2025-03-31"), ("Penalty", "5,000")).Save(q),
        };

        Assert.All(said, Assert.NotNull);
        // The termination's message reports where its penalty went, and that nothing else had to
        // be adjusted.
        Assert.EndsWith("Its penalty went to the review queue; no true-up was needed.", said[2]);
        var review = new ReviewQueueVm(q, EntityId);
        // Saving only queues drafts. Here the queue lists them in the order the three forms were
        // saved.
        Assert.Equal(["ACQ-FA-0001", "PRE-PP-0001-OPEN", "INV-L-1"], review.Items.Select(i => i.Doc));
        foreach (var item in review.Items) item.IsTicked = true;

        // Each accepted item posts. The summary names every document and says the queue is empty.
        Assert.All(review.AcceptTicked(), o => Assert.True(o.Posted, o.Message));
        Assert.Equal("Posted 3 entries: ACQ-FA-0001, PRE-PP-0001-OPEN, INV-L-1. Nothing else is waiting.", review.LastMessage);
        Assert.Empty(review.Items);
        // Cost 12,000 and the insurance of 12000 each land as 1,200,000 on their accounts. The
        // 5,000 penalty lands as -500,000, a credit.
        Assert.Equal((1_200_000L, 1_200_000L, -500_000L), (t.Balance("1900"), t.Balance("1230"), t.Balance("4500")));
        Assert.Equal(D(2025, 3, 31), t.Books.GetLeases(EntityId).Single().TerminatedOn);
    }

    [Fact]
    public void ARefusedRegisterFormWritesNoRowAndQueuesNothing()
    {
        using var t = Create();
        var q = t.Queue;
        // Closing January puts the default asset date, 2025-01-10, into a closed period.
        t.Engine.ClosePeriod(EntityId, "2025-01");

        // A blank description counts as missing. The refusals list every missing required field at
        // once, in form order.
        var empty = Form(t, RegisterForm.Asset, ("Description", " "));
        var closed = Asset(t);
        var noExpense = Form(t, RegisterForm.Prepayment, ("Property", Tower), ("Description", "Insurance"), ("Amount", "1200"),
            ("Expense account", "9999"), ("Covers from", "2025-04-01"), ("Covers to", "2025-03-01"));

        Assert.Null(empty.Save(q));
        Assert.Equal(["Property is required.", "Description is required.", "Cost is required."], empty.Refusals);
        Assert.Null(closed.Save(q));
        // A form that is complete but dated in a closed month gets exactly one refusal, naming the
        // month.
        Assert.Contains("January 2025 is a closed period", Assert.Single(closed.Refusals));
        Assert.Null(noExpense.Save(q));
        // Both faults are reported together: the dates run backwards and the expense account 9999
        // is not on the books.
        Assert.Equal(["Covers to is before covers from.", RegisterEntryVm.NoSuchExpenseAccount("9999")], noExpense.Refusals);
        Assert.Empty(t.Books.GetAssets(EntityId));
        Assert.Empty(t.Books.GetPrepayments(EntityId));
        Assert.Equal(0, q.PendingCount(EntityId));
    }

    [Fact]
    public void TheQueueSaysWhatItCouldNotDoAndPointsAClosedMonthToTheLeaseRun()
    {
        using var t = Create();
        var q = t.Queue;
        // The asset goes into use in February, so closing January and February later blocks its
        // posting.
        Assert.NotNull(Asset(t, "2025-02-10").Save(q));
        var review = new ReviewQueueVm(q, EntityId);

        review.Items[0].IsTicked = true;
        // A reason that is only spaces rejects nothing and returns 0, and the ticked item stays in
        // the queue.
        Assert.Equal(0, review.RejectTicked("  "));
        Assert.StartsWith("Write the reason first", review.LastMessage);

        t.Engine.ClosePeriod(EntityId, "2025-01");
        t.Engine.ClosePeriod(EntityId, "2025-02");
        // The failed accept leaves the item waiting. Its message ends with the hint that points a
        // closed month to the lease run.
        var outcome = Assert.Single(review.AcceptAll());
        Assert.False(outcome.Posted);
        Assert.Contains("ACQ-FA-0001, ", review.LastMessage);
        Assert.Contains("1 entry still waiting.", review.LastMessage);
        Assert.EndsWith(ReviewQueueVm.ClosedMonthHint(outcome.Message), review.LastMessage);
        Assert.Equal((1, 0L), (review.PendingCount, t.Balance("1900")));
    }

    /// <summary>
    /// An MT940 statement with four :61: lines in comma decimals. Starting from 0, the balance goes
    /// -2,100 + 31,500 + 777 - 315 = 29,862, which is the closing :62F: figure.
    /// </summary>
    private const string July = """
        :20:STMT-2025-07
        :25:AE070331234567890123456
        :28C:7/1
        :60F:C250701AED0,00
        :61:250703D2100,00NTRFPAY-0042//BK2
        :86:SUPPLIER PAYMENT VERTEX
        :61:250705C31500,00NTRFNONREF//BK3
        :86:TFR IN NORTHWIND INTERIORS LLC
        :61:250706C777,00NTRFNONREF//BK4
        :86:TFR IN UNIDENTIFIED
        :61:250707D315,00NCHGCHG1//BK5
        :86:BANK CHARGES QTR
        :62F:C250707AED29862,00
        """;

    /// <summary>Books holding a July invoice and a supplier payment, and the July statement on disk.</summary>
    private static TestBooks WithJuly(out string file)
    {
        var t = Create();
        var lease = t.AddLease(CommercialLease("L-1", new RentSegment(12, new Fils(1_000_000))));
        // Posts the lease's July invoice from a cheque of 3,000,000 dated 2025-07-01, so the
        // statement has books to reconcile against.
        t.Engine.Post(LeaseDue.Invoice(t.Books, lease, QuarterCheque(lease, "CHQ-3", D(2025, 7, 1), 3_000_000), t.Books.GetProperty(Tower)!).Draft);
        // Carries the same document number, PAY-0042, that the statement's first :61: line gives
        // as its reference.
        t.Post("PAY-0042", D(2025, 7, 3), Dr("2100", 210_000), Cr("1100", 210_000));
        file = Path.Combine(t.Folder, "july.sta");
        File.WriteAllText(file, July);
        return t;
    }

    [Fact]
    public void TheHomePageCountsCashAsAtItsDateLeavingOutALaterReceipt()
    {
        using var t = Create();
        // The first receipt is on the home page's date and counts. The second, on 2 July, is after
        // it and must be left out.
        t.Post("RCT-1", D(2025, 6, 30), Dr("1100", 100_000), Cr("2100", 100_000));
        t.Post("RCT-2", D(2025, 7, 2), Dr("1100", 50_000), Cr("2100", 50_000));

        var home = MoneyPath.BuildHome(t.Books, EntityId, D(2025, 6, 30), ["1800", "2500"], "1100", "1200", "2300", null, "2310");

        // Only RCT-1's 100,000 is counted, shown as 1,000.00.
        Assert.Equal("1,000.00", home.CashText);
    }

    [Fact]
    public void AStatementLoadedThroughTheSessionIsReconciledWithEachLineListedOnce()
    {
        using var t = WithJuly(out var file);
        var session = new BankingSession();

        Assert.True(session.Load(t.Books, EntityId, file), session.Problem);
        var vm = session.Build(t.Books, EntityId, "1200");

        // Two lines matched, the 777.00 receipt unmatched, the bank charges not considered, and
        // one ledger item without a statement line.
        Assert.Equal((2, 1, 1, 1), (vm.MatchedCount, vm.UnmatchedCount, vm.NotConsideredCount, vm.InLedgerCount));
        Assert.Equal("777.00", vm.SuspenseText);
        // One row per statement line: four :61: lines give four rows, with no duplicates.
        Assert.Equal(4, vm.Rows.Count);
        Assert.Equal("Not considered", Assert.Single(vm.Rows, r => r.BankNarrative == "BANK CHARGES QTR").Status);
        Assert.Equal("Unmatched", Assert.Single(vm.Rows, r => !r.IsMatched && r.Status != "Not considered").Status);
        Assert.Contains("ledger account 1100", vm.BankAccountText);
        Assert.Equal("2 of 4 matched", Assert.Single(vm.Statements).Reconciled);
        // Left open afterwards: one of each of the three kinds, matching the counts above.
        Assert.Equal((1, 1, 1), session.Unreconciled(t.Books, EntityId, "1200"));
    }

    [Fact]
    public void AStatementTheBooksCannotTakeIsRefusedWholeAndSaysWhy()
    {
        using var t = WithJuly(out var file);
        var session = new BankingSession();
        Assert.True(session.Load(t.Books, EntityId, file));
        var dollars = Path.Combine(t.Folder, "usd.sta");
        // A copy in dollars with a new statement reference, so the duplicate check does not catch
        // it first.
        File.WriteAllText(dollars, July.Replace("STMT-2025-07", "STMT-USD").Replace("AED", "USD"));

        // Loading the same file a second time is refused as an earlier import, which must be
        // removed before it can be loaded again.
        Assert.False(session.Load(t.Books, EntityId, file));
        Assert.StartsWith("This statement (account ", session.Problem);
        Assert.EndsWith("Choose another file, or remove the earlier import from the list below first.", session.Problem);
        Assert.False(session.Load(t.Books, EntityId, dollars));
        Assert.StartsWith("This statement is in USD and these books are kept in AED", session.Problem);
        // Build carries the last load's problem, so the screen shows why nothing new appeared.
        Assert.Equal(session.Problem, session.Build(t.Books, EntityId, "1200").Problem);

        // With a second bank account on the books, the account question comes before the currency
        // check.
        t.Books.AddBankAccount(new BankAccount("BK-DEP-1", EntityId, "1150", BankArchetype.Pooled, null, "Deposit Bank", "AE460260001015333439101"));
        Assert.False(session.Load(t.Books, EntityId, dollars));
        Assert.StartsWith("Choose which bank account the statement is for", session.Problem);
        // Of all the loads tried, only the first import stands.
        Assert.Single(t.Books.GetBankStatements(EntityId));
    }

    [Fact]
    public void LeaseCatchUpFilesWhatFellDueOnceAndRefusesADateThatDoesNotRead()
    {
        using var t = Create();
        var l = CommercialLease("L-1", new RentSegment(12, new Fils(1_000_000)));
        // Four quarterly cheques of 3,000,000, dated 1 January, 1 April, 1 July and 1 October
        // 2025.
        t.AddLease(l, [.. Enumerable.Range(0, 4).Select(n => QuarterCheque(l, $"CHQ-{n + 1}", D(2025, 1, 1).AddMonths(3 * n), 3_000_000))]);
        var q = t.Queue;
        var asOf = D(2025, 2, 28);
        // Three postings are due by 28 February.
        Assert.Equal(3, LeaseCatchUpVm.Behind(t.Books, EntityId, asOf));
        Assert.StartsWith("Type the date", LeaseCatchUpVm.Describe(t.Books, EntityId, "31/02", "dd/MM/yyyy", asOf));
        // Spaces around the typed date are trimmed in the message. 31 February does not exist, so
        // nothing is queued.
        Assert.Equal((false, "\"31/02\" is not a date. Write it as dd/mm/yyyy."),
            LeaseCatchUpVm.Run(t.Books, q, EntityId, " 31/02 ", "dd/MM/yyyy", asOf));
        Assert.Equal(0, q.PendingCount(EntityId));

        // With no year typed, "28 feb" reads as 2025-02-28 here, the year of asOf.
        var (ok, message) = LeaseCatchUpVm.Run(t.Books, q, EntityId, "28 feb", "dd/MM/yyyy", asOf);

        Assert.True(ok, message);
        Assert.StartsWith("3 postings up to 2025-02-28 went to the review queue", message);
        Assert.True(LeaseCatchUpVm.WentToQueue(message));
        // The queue holds the three drafts, invoice first, and Behind drops to 0.
        Assert.Equal(["INV-CHQ-1", "REC-L-1-000", "REC-L-1-001"], q.Pending(EntityId).Select(i => i.Draft.DocNo));
        Assert.Equal(0, LeaseCatchUpVm.Behind(t.Books, EntityId, asOf));
        Assert.Contains("Last run up to 2025-02-28.", LeaseCatchUpVm.Describe(t.Books, EntityId, "28/02/2025", "dd/MM/yyyy", asOf));
        // A second run finds nothing due and queues nothing more; the pending count stays at 3.
        var again = LeaseCatchUpVm.Run(t.Books, q, EntityId, "28/02/2025", "dd/MM/yyyy", asOf);
        Assert.StartsWith("Nothing was due up to 2025-02-28", again.Message);
        Assert.False(LeaseCatchUpVm.WentToQueue(again.Message));
        Assert.Equal(3, q.PendingCount(EntityId));
    }

    /// <summary>A bill a month from January to March, and pooled money not yet given to a property.</summary>
    private static TestBooks Quarter()
    {
        var t = Create();
        // One bill of 1,000.00 on the 10th of each month from January to March.
        foreach (var m in new[] { 1, 2, 3 }) t.Post($"BILL-{m}", D(2025, m, 10), Dr("5100", 100_000), Cr("2100", 100_000));
        // Cash tagged to the unallocated bucket, which the close confirmation must mention.
        t.Post("POOL-1", D(2025, 2, 3), Dr("1100", 500_000, "__UNALLOCATED__"), Cr("2500", 500_000));
        return t;
    }

    [Fact]
    public void PeriodCloseLocksEveryOpenMonthUpToThePickAndNamesTheUnallocatedMoney()
    {
        using var t = Quarter();
        var vm = new PeriodCloseVm(t.Books, EntityId, D(2025, 4, 15), Format);
        // Only month ends through March are offered. April, the month of today, is not.
        Assert.Equal([D(2025, 1, 31), D(2025, 2, 28), D(2025, 3, 31)], vm.Choices);
        vm.Chosen = D(2025, 3, 31);

        Assert.True(vm.Ask(), vm.Problem);
        Assert.StartsWith("Lock January 2025 to March 2025? This cannot be undone. ", vm.Confirmation);
        Assert.Contains("in the Unallocated bucket", vm.Confirmation);
        // Lock succeeds after Ask and locks all three months at once.
        Assert.True(vm.Lock(), vm.Problem);

        Assert.Equal(["2025-01", "2025-02", "2025-03"], t.Books.GetLockedPeriods(EntityId));
        Assert.StartsWith("January 2025 to March 2025 are closed. Closed to 2025-03-31.", vm.Notice);
        // A successful lock clears the pick, so a second Ask is refused until a month is chosen
        // again.
        Assert.Null(vm.Chosen);
        Assert.False(vm.Ask());
        Assert.StartsWith("Pick the month to close up to.", vm.Problem);
    }

    [Fact]
    public void PeriodCloseStepsOverAMonthAlreadyClosedAndSaysSoUntilTheGapIsShut()
    {
        using var t = Quarter();
        // February is closed out of order, which leaves January open before it.
        t.Engine.ClosePeriod(EntityId, "2025-02");
        var vm = new PeriodCloseVm(t.Books, EntityId, D(2025, 4, 15), Format);

        Assert.Equal("The first month is still open. Also closed: February 2025.", vm.Status);
        // February, already closed, is neither offered nor locked again.
        Assert.Equal([D(2025, 1, 31), D(2025, 3, 31)], vm.Choices);
        vm.Chosen = D(2025, 3, 31);
        Assert.Equal(["2025-01", "2025-03"], vm.MonthsToLock());
        Assert.True(vm.Lock(), vm.Problem);
        // Once January and March are shut, the status no longer lists a closed month beyond the
        // run.
        Assert.Equal("Closed to 2025-03-31.", vm.Status);
    }

    /// <summary>A year with management fee income and a repair bill: a profit of 7,000.00.</summary>
    private static TestBooks Year2025()
    {
        var t = Create();
        // Fee income of 10,000.00 less a 3,000.00 repair gives the 7,000.00 profit.
        t.Post("MGT-1", D(2025, 6, 1), Dr("1800", 1_000_000), Cr("4200", 1_000_000));
        t.Post("BILL-1", D(2025, 7, 1), Dr("5100", 300_000), Cr("2100", 300_000));
        return t;
    }

    [Fact]
    public void YearCloseCarriesTheResultToRetainedEarningsAndALateEntryClosesUnderTheNextNumber()
    {
        using var t = Year2025();
        var vm = new YearCloseVm(t.Books, EntityId, D(2026, 1, 20), Format);
        // On 2026-01-20, only the 2025 year end is offered.
        Assert.Equal(D(2025, 12, 31), Assert.Single(vm.Choices));

        Assert.True(vm.Ask(), vm.Problem);
        Assert.StartsWith("Post CLOSE-2025 dated 2025-12-31? 2 profit and loss accounts go to nil and a profit of ", vm.Confirmation);
        Assert.True(vm.Post(), vm.Problem);
        // Retained earnings takes the profit as a credit of -700,000.
        Assert.Equal(-700_000, t.Balance("3100"));
        Assert.False(vm.Ask());
        Assert.Equal("Nothing to close: every profit and loss account is already nil at 2025-12-31.", vm.Problem);

        // A bill dated inside the already closed year: the next close takes the number
        // CLOSE-2025-2.
        t.Post("BILL-2", D(2025, 12, 20), Dr("5100", 50_000), Cr("2100", 50_000));
        Assert.True(vm.Ask(), vm.Problem);
        Assert.StartsWith("Post CLOSE-2025-2 dated 2025-12-31? 1 profit and loss account goes to nil and a loss of ", vm.Confirmation);
        Assert.True(vm.Post(), vm.Problem);
        // The 500.00 loss moves retained earnings from -700,000 to -650,000.
        Assert.Equal(-650_000, t.Balance("3100"));
    }

    [Fact]
    public void YearCloseIntoAClosedMonthPostsNothing()
    {
        using var t = Year2025();
        var today = D(2026, 1, 20);
        // Locking December 2025 through the month close screen means the year-end entry would fall
        // in a closed month.
        var months = new PeriodCloseVm(t.Books, EntityId, today, Format) { Chosen = D(2025, 12, 31) };
        Assert.True(months.Lock(), months.Problem);

        var year = new YearCloseVm(t.Books, EntityId, today, Format);
        Assert.False(year.Post());
        // The refusal names the closed month, and retained earnings stays at 0.
        Assert.StartsWith("Nothing was posted. December 2025 is a closed period", year.Problem);
        Assert.Equal(0, t.Balance("3100"));
    }

    [Fact]
    public void ExportWritesTheReportsFilesAndSaysWhenItReplacesThem()
    {
        using var t = Year2025();
        var folder = Path.Combine(t.Folder, "exports");
        // With the financial year end month taken from the books and a 2025-12-31 date, the period
        // defaults to the whole of 2025 in dd/MM/yyyy.
        var export = new ExportDialogVm("Profit and loss", D(2025, 12, 31), "dd/MM/yyyy", FinancialYear.EndMonthOf(t.Books, EntityId), folder);
        Assert.Equal(("01/01/2025", "31/12/2025"), (export.FromText, export.ToText));

        Assert.True(export.Run(t.Books, EntityId), export.Problem);
        Assert.NotEmpty(export.Written);
        // Written lists exactly the files in the folder, sorted without regard to case.
        Assert.Equal(export.Written, Directory.GetFiles(folder).Select(Path.GetFileName).Order(StringComparer.OrdinalIgnoreCase));
        Assert.Equal("Written into " + folder, export.DoneText);

        // A second run into the same folder reports every file it wrote as replaced.
        Assert.True(export.Run(t.Books, EntityId), export.Problem);
        Assert.Equal(export.Written, export.Replaced);
        Assert.EndsWith(", replacing the earlier files of the same name", export.DoneText);
    }

    [Fact]
    public void AnExportThatCannotRunWritesNothingAndSaysWhy()
    {
        using var t = Year2025();
        var folder = Path.Combine(t.Folder, "exports");
        // The period end typed is before its start, and the message quotes both dates.
        var period = new ExportDialogVm("Profit and loss", D(2025, 12, 31), null, 12, folder) { FromText = "2025-12-01", ToText = "2025-11-30" };
        // The entity is recorded under GB, so the UAE VAT return export refuses.
        EntityJurisdiction.Record(t.Books, EntityId, "GB", null, null);
        var vat = new ExportDialogVm("VAT 201 workings", D(2025, 12, 31), null, 12, folder);

        Assert.False(period.Run(t.Books, EntityId));
        Assert.Equal("The period ends (2025-11-30) before it starts (2025-12-01).", period.Problem);
        Assert.False(vat.Run(t.Books, EntityId));
        Assert.StartsWith("VAT 201 workings is the UAE's VAT return", vat.Problem);
        Assert.Null(vat.DoneText);
        // Neither refused export created the exports folder.
        Assert.False(Directory.Exists(folder));
    }

    /// <summary>Settings wired as MainWindow wires them: the password in use, inUse[0], moves only when a change goes through.</summary>
    private static SettingsVm Settings(TestBooks t, string backups, string[] inUse) => new()
    {
        ChangePassword = (current, next) =>
        {
            // Passes the password in use, the typed current one and the new one, with a callback
            // that writes the safety backup.
            var done = SettingsVm.ChangePasswordSafely(t.Books, inUse[0], current, next, () => Backups.Create(t.Books, inUse[0], backups));
            // Only a non-null result moves the password in use, so a refused change leaves
            // inUse[0] as it was.
            if (done is not null) inUse[0] = next;
            return done;
        },
    };

    [Fact]
    public void ChangingThePasswordReopensTheBooksWithTheNewOneAndRefusesTheOld()
    {
        using var t = Create();
        string[] inUse = [Passphrase];
        var backups = Path.Combine(t.Folder, "backups");

        var said = Settings(t, backups, inUse).ChangePasswordNow(Passphrase, "cedar court 2026", "cedar court 2026");

        Assert.StartsWith("Password changed: these books now open with the new password", said);
        Assert.Equal("cedar court 2026", inUse[0]);
        // The safety backup taken before the change opens with the old password. A backup made
        // afterwards opens with the new one.
        Assert.True(Backups.Opens(Assert.Single(Directory.GetFiles(backups, "*.books")), Passphrase));
        Assert.True(Backups.Opens(Backups.Create(t.Books, inUse[0], backups), inUse[0]));
        t.Close();
        using (var reopened = BooksFile.Open(t.Path, "cedar court 2026"))
            Assert.Equal(EntityId, reopened.GetEntities().Single().Id);
        // After the change, the old password no longer opens the books file.
        Assert.ThrowsAny<Exception>(() => BooksFile.Open(t.Path, Passphrase));
    }

    [Fact]
    public void APasswordChangeThatCannotGoAheadLeavesTheBooksOnTheOldPassword()
    {
        using var t = Create();
        string[] inUse = [Passphrase];
        var backups = Path.Combine(t.Folder, "backups");

        Assert.StartsWith("Not changed: Current password is not the password these books open with.",
            Settings(t, backups, inUse).ChangePasswordNow("pearl crescent", "new words", "new words"));
        // A wrong current password is refused before any backup folder is made.
        Assert.False(Directory.Exists(backups));
        // The books file itself stands where the backup folder would go, so the safety backup cannot be written.
        Assert.StartsWith("Not changed: the safety backup could not be written",
            Settings(t, Path.Combine(t.Path, "backups"), inUse).ChangePasswordNow(Passphrase, "new words", "new words"));
        // Both refusals leave the old password in use, and the books still reopen with it.
        Assert.Equal(Passphrase, inUse[0]);
        t.Reopen();
        Assert.Equal(EntityId, t.Books.GetEntities().Single().Id);
    }

    [Fact]
    public void ALicenceKeyTheDoorRefusesOrADoorThatCannotOpenLeavesTheFreeTierCapsInPlace()
    {
        using var t = Create();
        var dir = Path.Combine(t.Folder, "door");
        // Opens the key door in its own folder, which stays empty after a refused key.
        using var door = OfflineKeyDoor.TryOpen(dir);
        var direct = new DirectLicence(door);

        var (standing, message, unlocked) = direct.Unlock(" 'HBK1-ABCD-EFGH-IJKL' ");

        // The key is refused as bad even with its surrounding spaces and quotes, and the free tier
        // stays.
        Assert.Equal((DirectStanding.FreeTier, DirectLicence.Words.KeyBad, false), (standing, message, unlocked));
        Assert.False(DirectLicence.CapsLifted(direct.Read()));
        Assert.Empty(Directory.GetFileSystemEntries(dir));
        var year = CommercialLease("L-0", new RentSegment(12, new Fils(1_000_000)));
        foreach (var n in Enumerable.Range(1, 5)) t.AddLease(year with { Id = $"L-{n}" });
        // Five leases are already on the books under the free tier, so a sixth is refused with a
        // prompt that counts it.
        var sixth = LeaseCap.CheckNew(t.Books, EntityId, year with { Id = "L-6" }, D(2025, 6, 1), 0, DirectLicence.CapsLifted(standing));
        Assert.False(sixth.Allowed);
        Assert.Contains("this lease would make 6", sixth.Prompt);

        // A door that cannot be opened (a file where its folder would go) is no door: still the free tier.
        var none = new DirectLicence(OfflineKeyDoor.TryOpen(Path.Combine(t.Path, "door")));
        // The folder path runs through the books file, so the door cannot open and the standing is
        // NoDoor.
        Assert.Equal(DirectStanding.NoDoor, none.Read());
        Assert.False(DirectLicence.CapsLifted(none.Read()));
        Assert.Equal((DirectStanding.NoDoor, DirectLicence.Words.NoDoorBody, false), none.Unlock("HBK1-ABCD"));
    }

    [Fact]
    public async Task LicenceServiceWithNoStoreAnswersUnavailableAndKeepsTheFreeTier()
    {
        using var t = Create();
        var saved = Path.Combine(t.Folder, LicenceService.SavedFileName);
        // A store that cannot be reached, given a name and a reason that both appear in the
        // message.
        var service = new LicenceService(new NoStore("Microsoft Store", "not a packaged app"), saved);

        Assert.Equal(EntitlementView.FreeTier, await service.RefreshAsync());
        var (view, message) = await service.BuyAsync();
        Assert.Equal("The Microsoft Store cannot be reached from this copy of GardeLia (not a packaged app).", message);
        Assert.False(view.CapsRemoved);
        // Restore gives the same message as the failed buy.
        Assert.Equal(message, (await service.RestoreAsync()).Message);
        // Neither failed call writes the saved entitlement file.
        Assert.False(File.Exists(saved));

        // A saved file that does not parse falls back to the free tier.
        File.WriteAllText(saved, "{ not json");
        Assert.Equal(EntitlementView.FreeTier, await service.RefreshAsync());
    }
}
