/*
 * Drives the shell's entry view models the way the main window creates and fills them, against
 * fresh test books, then checks what reached the books. Each section builds its screen with a
 * helper, types into it as a user would, and checks both the screen's messages and the posted
 * lines, balances, leases, cheques and review queue afterwards. Refusals are checked to change
 * nothing: the wizard leaves no file, and a refused journal, bill, lease, scan, charge code or
 * import adds nothing. Balance returns fils, with debits positive and credits negative.
 */
using GardeLia.ContractScan;
using GardeLia.RealEstate;
using GardeLia.Shell;
using static GardeLia.Tests.TestBooks;

namespace GardeLia.Tests;

/// <summary>The shell's entry screens, driven through their view models as MainWindow creates, fills and saves them.</summary>
public class ShellEntryTests
{
    // ---- the first-run wizard
    private static FirstRunVm Answered(string password = "goodpass1") => new()
    {
        EntityId = "pcp", NameEn = "Pearl Crescent Properties LLC", VatRegistered = true, Trn = "100000000000047",
        Password = password, PasswordConfirm = password, OpeningDate = D(2025, 1, 1),
    };

    /// <summary>
    /// Sets the three draft opening fields, giving the account as its list label, then adds the
    /// line. The result is null when accepted and the refusal text otherwise.
    /// </summary>
    private static string? Opening(FirstRunVm vm, string account, string side, string amount)
    {
        (vm.DraftOpeningAccount, vm.DraftOpeningSide, vm.DraftOpeningAmount) = (FirstRunVm.OpeningAccountLabel(account), side, amount);
        return vm.AddOpeningLine();
    }

    /// <summary>A fresh folder for the books the wizard makes, removed afterwards.</summary>
    private static void InNewFolder(Action<string> test)
    {
        var folder = Directory.CreateTempSubdirectory("gardelia-").FullName;
        // The folder and the books file inside it are removed even when the test throws.
        try { test(folder); }
        finally { Directory.Delete(folder, recursive: true); }
    }

    [Fact]
    public void TheWizardCreatesTheBooksWithTheirPropertyAndOpeningBalances() => InNewFolder(folder =>
    {
        // The answers describe a VAT-registered company, PCP, opening on 1 January 2025.
        var vm = Answered();
        (vm.DraftPropertyId, vm.DraftPropertyName, vm.DraftPropertyUse) = ("PCP-01", "Marina Vista Tower", "Commercial");
        // AddProperty returns null when the draft property is accepted.
        Assert.Null(vm.AddProperty());
        // Amounts are accepted with or without thousands separators.
        Assert.Null(Opening(vm, "1100", "Debit", "250,000.00"));
        Assert.Null(Opening(vm, "2100", "Credit", "40000"));
        // Next walks every step to Done, as the Continue button does, before Create.
        while (vm.Step != WizardStep.Done) Assert.True(vm.Next(), vm.ValidationError);
        // Create writes a new books file at the path and returns it open.
        using var books = vm.Create(Path.Combine(folder, "office.books"));
        // The code typed as "pcp" is stored upper-cased.
        Assert.Equal("PCP", Assert.Single(books.GetEntities()).Id);
        // "Commercial" is held as use class 'C', and the property gets Dubai even though no
        // emirate was typed on the draft.
        Assert.Equal(('C', "Dubai"), (books.GetProperty("PCP-01")!.UseClass, books.GetProperty("PCP-01")!.Emirate));
        var lines = books.GetAllPostedLines();
        Assert.Equal(lines.Sum(l => l.Debit.Value), lines.Sum(l => l.Credit.Value));
        // The gap the two sides leave is opening balance equity, credited.
        Assert.Equal(Fils.FromMajor(210_000m), Assert.Single(lines, l => l.AccountCode == "3900").Credit);
        // Every line belongs to PCP and is dated on the opening date.
        Assert.All(lines, l => Assert.Equal(("PCP", D(2025, 1, 1)), (l.EntityId, l.PostingDate)));
    });

    [Fact]
    public void TheWizardRefusesAMissingNameOrAShortPasswordAndLeavesNoFileWhenCreateFails() => InNewFolder(folder =>
    {
        var path = Path.Combine(folder, "office.books");
        var vm = Answered("short1");
        (vm.NameEn, vm.Step) = (" ", WizardStep.Entity);
        // Set straight to the Entity step with a blank name, Next stays on that step and flags
        // only the name field.
        Assert.False(vm.Next());
        Assert.Equal((WizardStep.Entity, FirstRunVm.NameMissing), (vm.Step, vm.ValidationError));
        Assert.Equal([vm.NameLabel], vm.FieldsInError);

        (vm.NameEn, vm.Step) = ("Pearl Crescent Properties LLC", WizardStep.Security);
        Assert.False(vm.Next());
        // The six-character password is refused at the Security step, and Create refuses it too
        // before any file is written.
        Assert.Equal([FirstRunVm.PasswordLabel], vm.FieldsInError);
        Assert.Contains(FirstRunVm.PasswordRule, Assert.Throws<InvalidOperationException>(() => vm.Create(path)).Message);
        Assert.Empty(Directory.GetFiles(folder));
        // An answer the books refuse only once the file exists (an opening line on an account
        // the chart lacks) takes the half-made file away again.
        vm.Password = vm.PasswordConfirm = "goodpass1";
        // The wizard accepts the draft line; only posting into the newly made file refuses it.
        Assert.Null(Opening(vm, "9999", "Debit", "100"));
        Assert.Contains("9999 does not exist", Assert.Throws<PostingException>(() => vm.Create(path)).Message);
        // Create removes the file it began, so the folder is empty again.
        Assert.Empty(Directory.GetFiles(folder));
    });

    // ---- a journal
    /// <summary>The journal screen as MainWindow.NewEntry opens it, dated 31 March 2025.</summary>
    private static JournalEntryVm NewJournal(TestBooks t)
    {
        // Accounts and property codes come from the books, and the posting date is typed as text.
        var vm = new JournalEntryVm(EntityId, t.Books.GetAccounts(EntityId),
            t.Books.GetProperties(EntityId).Select(p => p.Id).ToList()) { PostingDateText = "2025-03-31" };
        // Takes the next free journal number from the books.
        vm.IssueDocNo(t.Books);
        vm.Description = "Lift repair accrued";
        // Line one debits 1,200.00 to 5195 on the tower. CommitLine moves on to line two, which is
        // given only its account.
        foreach (var (column, text) in new[] { (EntryColumn.Account, "5195"), (EntryColumn.Property, Tower), (EntryColumn.Debit, "1,200.00") })
            vm.Lines[0].Set(column, text);
        vm.CommitLine();
        vm.Lines[1].Set(EntryColumn.Account, "2110");
        return vm;
    }

    [Fact]
    public void AJournalKeyedLineByLinePostsWithItsBalancingFigureFilledIn()
    {
        using var t = Create();
        var vm = NewJournal(t);
        // F9 puts the difference on the second line, which took its property from the first.
        Assert.True(vm.BalanceCurrentLine());
        Assert.Equal((Tower, "1,200.00"), (vm.Lines[1].PropertyId, vm.Lines[1].CreditText));
        Assert.NotNull(vm.Post(t.Books));
        Assert.Null(vm.PostError);
        // As the first journal, it is JV-00001, and the confirmation states the matching debit and
        // credit total.
        Assert.StartsWith("Posted JV-00001 on 2025-03-31: 2 lines, debits = credits 1,200.00.", vm.Confirmation);
        // 1,200.00 is 120,000 fils, positive as a debit and negative as a credit.
        Assert.Equal((120_000L, -120_000L), (t.Balance("5195"), t.Balance("2110")));
        // A number held by a journal waiting in review is not issued again.
        t.Queue.Enqueue(Journal("JV-00007", D(2025, 3, 31), Dr("5195", 100), Cr("2110", 100)));
        // JV-00007 is held in the queue, so the next number is JV-00008 rather than JV-00002.
        Assert.Equal("JV-00008", JournalEntryVm.NextNumber(t.Books));
    }

    [Fact]
    public void AnUnbalancedJournalOrOneInAClosedMonthIsRefusedAndPostsNothing()
    {
        using var t = Create();
        var vm = NewJournal(t);
        // 1,200.00 debited against 1,000.00 credited leaves 200.00 on the debit side.
        vm.Lines[1].Set(EntryColumn.Credit, "1,000.00");
        Assert.False(vm.CanPost);
        // Post returns null and sets PostError instead of throwing.
        Assert.Null(vm.Post(t.Books));
        Assert.StartsWith("The journal is out of balance by 200.00 Dr.", vm.PostError);
        // Balanced, but the engine refuses a closed month: its words come back, nothing throws.
        vm.Lines[1].Set(EntryColumn.Credit, "1,200.00");
        t.Engine.ClosePeriod(EntityId, "2025-03");
        // The screen's own checks pass, and only the engine finds the closed month.
        Assert.True(vm.CanPost);
        Assert.Null(vm.Post(t.Books));
        // The error is the engine's refusal for that month, word for word.
        Assert.Equal(PostingEngine.ClosedMonthRefusal(t.Books, EntityId, "2025-03"), vm.PostError);
        Assert.Null(vm.Confirmation);
        Assert.Empty(t.Books.GetAllPostedLines());
    }

    // ---- a supplier bill
    /// <summary>The bill form as MainWindow.NewBillEntry opens it, for an invoice of 10 March 2025.</summary>
    private static PurchaseEntryVm NewBill(TestBooks t, string supplier, string invoiceNo)
    {
        // 2100 is the payables account and 2310 and 2300 are VAT accounts; the form fills these in
        // itself, and none may be typed on a line.
        var vm = new PurchaseEntryVm(EntityId, t.Books.GetAccounts(EntityId), t.Books.GetProperties(EntityId).Select(p => p.Id).ToList(),
            "2100", "2310", "2300") { InvoiceDateText = "2025-03-10", RateOptions = PurchaseEntryVm.RateChoices(t.Books, EntityId) };
        // Refresh reads what the form needs from the books, here before any line is typed.
        vm.Refresh(t.Books);
        (vm.Supplier, vm.InvoiceNo, vm.Description) = (supplier, invoiceNo, "Lift repair");
        return vm;
    }

    private static void BillLine(PurchaseEntryVm vm, int row, string account, string net, PurchaseVatTreatment treatment, string recovery = "")
    {
        while (vm.Lines.Count <= row) vm.AddLine();
        // The loop above adds rows until the index exists, and every field of that row is then
        // set.
        var l = vm.Lines[row];
        (l.AccountCode, l.PropertyId, l.NetText, l.Treatment, l.RecoveryPercentText) = (account, Tower, net, treatment, recovery);
    }

    [Fact]
    public void ASupplierBillPostsItsCostItsInputVatAndWhatIsOwed()
    {
        using var t = Create();
        var vm = NewBill(t, "Gulf Lifts LLC", "INV-7");
        BillLine(vm, 0, "5195", "1,000.00", PurchaseVatTreatment.Recoverable);
        // Refresh recomputes the preview after the lines change.
        vm.Refresh(t.Books);
        Assert.True(vm.CanPost, vm.PreviewProblem);
        // 1,000.00 at 5% gives 50.00 of VAT, and 1,050.00 is owed.
        Assert.Equal(("50.00", "1,050.00"), (vm.PreviewRecoverableVatText, vm.PreviewPayableText));
        Assert.NotNull(vm.Post(t.Books));
        // 100,000 fils of cost and 5,000 of input VAT stand against 105,000 owed.
        Assert.Equal((100_000L, 5_000L, -105_000L), (t.Balance("5195"), t.Balance("2310"), t.Balance("2100")));
        Assert.Equal("Posted bill INV-7 from Gulf Lifts LLC on 2025-03-10: owed to the supplier 1,050.00. It is listed in Bills received.",
            vm.Confirmation);
        // The same invoice from the same supplier, however it is typed, is refused the second time.
        var again = NewBill(t, "gulf lifts llc", " inv-7");
        BillLine(again, 0, "5195", "1,000.00", PurchaseVatTreatment.Recoverable);
        Assert.Null(again.Post(t.Books));
        // The refusal names the date the first bill was posted.
        Assert.Contains("is already entered, posted 2025-03-10", again.PostError);
    }

    [Fact]
    public void ApportionedAndReverseChargeVatSplitToTheFilAndOnlyWhatTheSupplierChargedIsOwed()
    {
        using var t = Create();
        var vm = NewBill(t, "Overseas Consulting Ltd", "OC-1");
        // VAT 50.05 of which 33% recoverable: 16.52, and the 33.53 left stays on the cost.
        BillLine(vm, 0, "5195", "1,001.00", PurchaseVatTreatment.Apportioned, "33");
        // On the 2,000.00 reverse-charge line, 100.00 of VAT is both recoverable on 2310 and due
        // on 2300, and none of it is owed to the supplier.
        BillLine(vm, 1, "5100", "2,000.00", PurchaseVatTreatment.ReverseCharge);
        vm.Refresh(t.Books);
        // Recoverable VAT is 16.52 + 100.00 = 116.52, and payable is 3,001.00 + 50.05 = 3,051.05,
        // with the reverse-charge VAT left out.
        Assert.Equal(("3,001.00", "116.52", "33.53", "3,051.05"), (vm.PreviewNetText,
            vm.PreviewRecoverableVatText, vm.PreviewIrrecoverableVatText, vm.PreviewPayableText));
        Assert.NotNull(vm.Post(t.Books));
        // 5195 carries 1,001.00 + 33.53 = 1,034.53, 2310 the 116.52, 2300 the 100.00 due, and 2100
        // the 3,051.05 owed.
        Assert.Equal((103_453L, 11_652L, -10_000L, -305_105L), (t.Balance("5195"), t.Balance("2310"), t.Balance("2300"), t.Balance("2100")));
        // The payable and the VAT accounts are worked out, never typed on a line.
        var typed = NewBill(t, "Gulf Lifts LLC", "INV-8");
        BillLine(typed, 0, "2100", "10", PurchaseVatTreatment.NoVat);
        BillLine(typed, 1, "2310", "10", PurchaseVatTreatment.NoVat);
        // Both lines are refused in one message, each under its line number.
        Assert.Null(typed.Post(t.Books));
        Assert.Contains("Line 1: 2100 is the payables account.", typed.PostError);
        Assert.Contains("Line 2: 2310 is a VAT account.", typed.PostError);
    }

    // ---- a lease
    private static readonly DateOnly AsOf = D(2025, 7, 15);

    /// <summary>The Add lease screen as MainWindow.NewLeaseEntry opens it, on the free tier.</summary>
    private static LeaseEntryVm NewLease(TestBooks t, string id, string chequePrefix, int year = 2025)
    {
        // The form is opened as seen on 15 July 2025 under the free tier. It reads properties,
        // charge codes, existing lease ids and the rate from the books, and needs an emirate only
        // for a UAE company.
        var vm = new LeaseEntryVm(EntityId, t.Books.GetProperties(EntityId), t.Books.GetChargeCodes(EntityId),
            t.Books.GetLeases(EntityId).Select(l => l.Id).ToList(), "yyyy-MM-dd", LeaseEntryVm.RateFrom(t.Books, EntityId))
        { Licence = () => EntitlementView.FreeTier, Today = () => AsOf, EmirateRequired = EntityJurisdiction.IsUae(t.Books, EntityId) };
        (vm.LeaseId, vm.PropertyId, vm.TenantName, vm.LeaseType) = (id, Tower, "Northwind Interiors LLC", LeaseType.CommercialStandard);
        (vm.StartDateText, vm.EndDateText) = ($"{year}-07-01", $"{year + 1}-06-30");
        // Four quarterly rent cheques of 31,500 are due from 1 July and numbered prefix-1 to
        // prefix-4. A security deposit follows with no cheque.
        for (var q = 0; q < 4; q++)
            Pay(vm, q, "Commercial rent", D(year, 7, 1).AddMonths(3 * q).ToString("yyyy-MM-dd"), $"{chequePrefix}-{q + 1}", "31500");
        Pay(vm, 4, "Security deposit", $"{year}-07-01", "", "10000");
        return vm;
    }

    /// <summary>A payment row filled the way the screen fills one (see Gate.36 Pay).</summary>
    private static void Pay(LeaseEntryVm vm, int row, string charge, string due, string cheque, string amount)
    {
        while (vm.Payments.Count <= row) vm.Payments.Add(new PaymentEntryVm());
        var p = vm.Payments[row];
        (p.ChargeText, p.DueText, p.ChequeText, p.AmountText) = (charge, due, cheque, amount);
        // ResolveCharge turns the typed charge name into its code, and FillPeriods fills the
        // period each row covers.
        vm.ResolveCharge(row);
        vm.FillPeriods(false);
    }

    [Fact]
    public void ALeaseTypedAsItsPaymentScheduleSavesWithItsChequesAndQueuesWhatHasFallenDue()
    {
        using var t = Create();
        var vm = NewLease(t, "L-MARINA-07", "CHQ");
        // Each charge typed by its name is held as its code, and each rent row covers its quarter.
        Assert.Equal([.. Enumerable.Repeat(ChargeCodes.RentCommercial, 4), ChargeCodes.SecurityDeposit], vm.Payments.Select(p => p.ChargeCode));
        // The second rent row, due 1 October, covers the quarter to 31 December.
        Assert.Equal(("2025-10-01", "2025-12-31"), (vm.Payments[1].FromText, vm.Payments[1].ToText));
        Assert.Equal("120,000.00", vm.ContractedText);
        // Save returns false and sets SaveError on a refusal, and AsOf decides which payments have
        // already fallen due.
        Assert.True(vm.Save(t.Books, t.Queue, AsOf), vm.SaveError);
        Assert.Matches(@"^Lease L-MARINA-07 saved: 1 rent step over .*, 4 cheques in the register and 1 charge\. .* waiting in the review queue\.$", vm.Notice);
        Assert.Equal("L-MARINA-07", Assert.Single(t.Books.GetLeases(EntityId)).Id);
        // The four cheques go to the register while the deposit has none, and the queue is not
        // empty.
        Assert.Equal((4, true), (t.Books.GetPdcs(EntityId).Count, t.Queue.PendingCount(EntityId) > 0));
    }

    [Fact]
    public void ALeaseIsCheckedWholeBeforeAnythingIsFiledAndTheSixthActiveOneMeetsTheCap()
    {
        using var t = Create();
        var first = NewLease(t, "L-1", "CHQ");
        Assert.True(first.Save(t.Books, t.Queue, AsOf), first.SaveError);
        // The count is kept to show that the later refusals queue nothing.
        var queued = t.Queue.PendingCount(EntityId);
        // A cheque number already in the register, on another lease.
        var reused = NewLease(t, "L-2", "CHQ");
        // Reusing the CHQ prefix repeats CHQ-1, which L-1 already holds.
        Assert.False(reused.Save(t.Books, t.Queue, AsOf));
        Assert.StartsWith("Cheque CHQ-1 is already in the register, on lease L-1.", reused.SaveError);
        // A cheque clash is not a cap refusal.
        Assert.False(reused.CapReached);

        // Four more leases added straight to the books make five with L-1.
        for (var n = 3; n <= 6; n++)
            t.AddLease(CommercialLease($"L-{n}", new RentSegment(12, new Fils(1_000_000))));
        var sixth = NewLease(t, "L-7", "NEW");
        Assert.False(sixth.Save(t.Books, t.Queue, AsOf));
        // The sixth active lease is refused with CapReached set.
        Assert.True(sixth.CapReached);
        Assert.StartsWith("The free version keeps five active leases in one books file, and this lease would make 6.", sixth.SaveError);
        // A lease whose term has ended still counts while its cheques are on hand.
        var pastDated = NewLease(t, "L-8", "OLD", 2023);
        Assert.False(pastDated.Save(t.Books, t.Queue, AsOf));
        Assert.True(pastDated.CapReached, pastDated.SaveError);
        // Nothing from the three refused leases reached the books: there are five leases, only
        // L-1's cheques, and an unchanged queue.
        Assert.Equal(5, t.Books.GetLeases(EntityId).Count);
        Assert.All(t.Books.GetPdcs(EntityId), p => Assert.Equal("L-1", p.LeaseId));
        Assert.Equal(queued, t.Queue.PendingCount(EntityId));
    }

    // ---- a scanned contract
    /// <summary>The scan screen as MainWindow builds it, on the free tier.</summary>
    private static ContractScanVm NewScan(TestBooks t) =>
        new(t.Books, EntityId, AsOf, () => new LeaseRailContractSource()) { Licence = () => EntitlementView.FreeTier };

    [Fact]
    public void TheSampleContractScannedAndConfirmedAddsItsLeaseAndCheques()
    {
        using var t = Create();
        var vm = NewScan(t);
        // UseSample loads the sample contract instead of reading a PDF.
        vm.UseSample();
        // The building the contract names is the books' own tower, chosen for the reviewer.
        Assert.Equal(Tower, vm.PropertyId);
        Assert.True(vm.CanConfirm, string.Join(" ", vm.Blockers));
        Assert.Equal(4, vm.ChequeRows.Count);
        vm.ReviewedBy = "Aisha";
        // Confirm returns the message on success, naming the lease and what was added with it.
        Assert.StartsWith("Lease L-001 is added with 4 cheques and 3 other charges.", vm.Confirm(t.Queue));
        Assert.Equal("L-001", Assert.Single(t.Books.GetLeases(EntityId)).Id);
        Assert.Equal(4, t.Books.GetPdcs(EntityId).Count(p => p.LeaseId == "L-001"));
        Assert.True(t.Queue.PendingCount(EntityId) > 0);
        // After confirming, the form is cleared and offers the next reference, L-002.
        Assert.Equal((false, "L-002"), (vm.HasContract, vm.LeaseId));
    }

    [Fact]
    public void AContractIsConfirmedOnlyOnceReadReviewedUnderAFreeReferenceAndWithinTheCap()
    {
        using var t = Create();
        var vm = NewScan(t);
        var notPdf = Path.Combine(t.Folder, "contract.pdf");
        File.WriteAllText(notPdf, "not a pdf");
        // A file that is not a PDF sets ReadError rather than throwing.
        vm.Read(notPdf);
        Assert.StartsWith("GardeLia could not read contract.pdf:", vm.ReadError);
        Assert.Null(vm.Confirm(t.Queue));
        // With nothing read, the only refusal asks for a contract.
        Assert.Equal(["Choose a contract first."], vm.Refusals);

        for (var n = 1; n <= 5; n++)
            t.AddLease(CommercialLease($"L-{n}", new RentSegment(12, new Fils(1_000_000))));
        vm.UseSample();
        // l-1 differs from the existing L-1 only by case.
        vm.SetLeaseId("l-1");
        Assert.Null(vm.Confirm(t.Queue));
        // Both refusals come at once, and the cap is not reported while they stand.
        Assert.Equal(2, vm.Refusals.Count);
        Assert.StartsWith("Type your name as the reviewer", vm.Refusals[0]);
        Assert.Equal("Lease l-1 is already in these books. Give this one another reference.", vm.Refusals[1]);
        Assert.False(vm.CapReached);

        vm.ReviewedBy = "Aisha";
        vm.SetLeaseId("L-SCAN");
        // With the reviewer and reference settled, the five leases added earlier leave the cap as
        // the only refusal.
        Assert.Null(vm.Confirm(t.Queue));
        Assert.True(vm.CapReached);
        Assert.StartsWith("The free version keeps five active leases", Assert.Single(vm.Refusals));
        Assert.Equal(5, t.Books.GetLeases(EntityId).Count);
        // Nothing was added: there are still five leases and no cheques.
        Assert.Empty(t.Books.GetPdcs(EntityId));
    }

    // ---- charge codes
    private static ChargeCodesVm NewChargeCodes(TestBooks t)
    {
        // ArabicNames follows the company's jurisdiction, and for these books it is on, which is
        // why a missing Arabic label is refused below.
        var vm = new ChargeCodesVm(EntityId, t.Books.GetAccounts(EntityId)) { ArabicNames = EntityJurisdiction.IsArabicSpeaking(t.Books, EntityId) };
        vm.Load(t.Books);
        return vm;
    }

    [Fact]
    public void AChargeCodeIsAddedAndThenEdited()
    {
        using var t = Create();
        var vm = NewChargeCodes(t);
        vm.BeginNew();
        var e = vm.Editing!;
        (e.Code, e.LabelEn, e.LabelAr, e.Treatment, e.AccountCode) = (" PARK ", "Parking bay", "موقف", VatTreatment.Standard, "4650");
        // The code typed with spaces around it is saved as PARK.
        Assert.True(vm.Save(t.Books), vm.Error);
        // A code the user added shows its origin as "Yours".
        Assert.Equal("Yours", Assert.Single(vm.Rows, r => r.Code == "PARK").Origin);
        vm.BeginEdit(t.Books, "PARK");
        (vm.Editing!.LabelEn, vm.Editing.Treatment) = ("Covered parking", VatTreatment.Exempt);
        Assert.True(vm.Save(t.Books), vm.Error);
        var saved = t.Books.GetChargeCode(EntityId, "PARK")!;
        // The edit keeps the account, and PARK is not a rent charge.
        Assert.Equal(("Covered parking", VatTreatment.Exempt, "4650", false), (saved.LabelEn, saved.Treatment, saved.AccountCode, saved.IsRent));
    }

    [Fact]
    public void AChargeCodeThatCouldNotPostIsRefusedAndABuiltInKeepsItsTreatment()
    {
        using var t = Create();
        var vm = NewChargeCodes(t);
        vm.BeginNew();
        // A code differing from one in the books only by case is the same code.
        (vm.Editing!.Code, vm.Editing.LabelEn, vm.Editing.AccountCode) = ("SERVICE_CHARGE", "Service", "4999");
        Assert.False(vm.Save(t.Books));
        Assert.Equal(["Charge code 'SERVICE_CHARGE' already exists.", "A charge code needs an Arabic label.",
            "There is no account 4999. A charge code pointing at an account that does not exist saves happily and then cannot post."],
            vm.Problems(t.Books));
        // All three problems are listed together, and Error shows the first.
        Assert.Equal(vm.Problems(t.Books)[0], vm.Error);
        // Cancelled, the typing is kept and Add opens it again.
        vm.Cancel();
        Assert.NotNull(vm.KeptNote);
        vm.BeginNew();
        // The cancelled typing, including account 4999, comes back when Add is pressed again.
        Assert.Equal("4999", vm.Editing!.AccountCode);
        vm.Cancel();

        var before = t.Books.GetChargeCode(EntityId, ChargeCodes.RentCommercial)!;
        vm.BeginEdit(t.Books, ChargeCodes.RentCommercial);
        (vm.Editing!.LabelEn, vm.Editing.Treatment, vm.Editing.AccountCode) = ("Office rent", VatTreatment.Exempt, "4650");
        Assert.True(vm.Save(t.Books), vm.Error);
        // The built-in rent code takes only the new English label; its treatment and account stay
        // as they were.
        Assert.Equal(before with { LabelEn = "Office rent" }, t.Books.GetChargeCode(EntityId, ChargeCodes.RentCommercial));
    }

    // ---- master data
    private static string Csv(TestBooks t, string name, params string[] rows)
    {
        var path = Path.Combine(t.Folder, name);
        // The header follows the form's field order: code, name, jurisdiction, use.
        File.WriteAllLines(path, ["Property code,Name,Jurisdiction,Use", .. rows]);
        return path;
    }

    [Fact]
    public void PropertiesUploadedFromACsvAreAddedAndOneIsEditedOnItsForm()
    {
        using var t = Create();
        var vm = new MasterDataVm(t.Books, EntityId) { Selected = MasterKind.Property };
        // The second row's name holds a quoted comma and has no jurisdiction.
        vm.Import(Csv(t, "properties.csv", "PCP-03,Palm Villas,Dubai,Residential", "PCP-04,\"Al Quoz Warehouse, Unit 4\",,Commercial"));
        Assert.Equal((false, "2 property records imported."), (vm.LastWasRefusal, vm.LastMessage));
        // The two properties already in the books and the two imported are listed in code order.
        Assert.Equal(["PCP-01", "PCP-02", "PCP-03", "PCP-04"], vm.Rows().Select(r => r.Key));
        var warehouse = t.Books.GetProperty("PCP-04")!;
        // A blank jurisdiction is stored as no emirate, and Commercial is stored as 'C'.
        Assert.Equal(("Al Quoz Warehouse, Unit 4", null, 'C'), (warehouse.Name, warehouse.Emirate, warehouse.UseClass));
        var form = MasterEntryVm.ForEdit(MasterKind.Property, EntityId, "PCP-03",
            MasterEdits.Current(t.Books, MasterKind.Property, EntityId, "PCP-03")!);
        // Field 1 is the name.
        form.Type(1, "Palm Villas Phase 2");
        Assert.Equal("Property PCP-03 updated.", form.Save(t.Books));
        Assert.Equal("Palm Villas Phase 2", t.Books.GetProperty("PCP-03")!.Name);
    }

    [Fact]
    public void AMasterDataFileWithABadRowOrAFormWithACodeAlreadyHeldAddsNothing()
    {
        using var t = Create();
        var vm = new MasterDataVm(t.Books, EntityId) { Selected = MasterKind.Property };
        vm.Import(Csv(t, "bad.csv", "PCP-05,Creek Offices,Dubai,Commercial", "PCP-06,Garage Block,Dubai,Garage"));
        Assert.True(vm.LastWasRefusal);
        // Row 3 counts the header as row 1, and the good row PCP-05 is not imported either.
        Assert.Equal("Nothing was imported. 1 problem:\nRow 3: \"Garage\" is not a use. Write Commercial or Residential.", vm.LastMessage);
        var form = new MasterEntryVm(MasterKind.Property, EntityId);
        // Fields 0, 1 and 3 are code, name and use, and the code is one the books already hold.
        foreach (var (i, v) in new[] { (0, Court), (1, "Cedar Court"), (3, "Residential") }) form.Type(i, v);
        Assert.Null(form.Save(t.Books));
        Assert.Equal([$"{Court} is already in use. Codes are unique within a company."], form.Refusals);
        // Only the two properties the books started with remain.
        Assert.Equal([Tower, Court], t.Books.GetProperties(EntityId).Select(p => p.Id).Order());
    }
}
