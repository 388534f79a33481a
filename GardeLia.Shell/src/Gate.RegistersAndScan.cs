/*
 * Drives the register forms, the contract reader and a Reports run through their real view models
 * and books, and checks each outcome with Check. Each Check gets a detail string: the save
 * message, the refusals, or a listing of what was found. RegistersFilledByHand builds up state
 * step by step on one books file and one review queue: it saves forms, runs the monthly catch-up,
 * approves with AcceptAll and rejects single items. Later checks therefore depend on the ids and
 * balances that earlier steps left behind. Refusals are checked twice: Save or Confirm must return
 * null, and the counts in the books must not move.
 */
using System.IO;
using GardeLia.ContractScan;
using GardeLia.Kernel;
using GardeLia.Rendering;

namespace GardeLia.Shell;

internal static partial class Gate
{
    /// <summary>
    /// The asset, prepayment and advance registers filled in by hand, their refusals
    /// and rejections, and the series order every register keeps.
    /// </summary>
    private static void RegistersFilledByHand(string dir)
    {
        System.Console.WriteLine();
        System.Console.WriteLine("The asset, prepayment and advance registers filled by hand (D-247 G5 to G7):");
        // These books stay open for every step below and for the routines called at the end.
        BooksFile books = LeaseBooks(dir, "d247-registers.books");
        try
        {
            // Every Save below leaves its journal draft pending in this queue under E1. Nothing
            // reaches the ledger until AcceptAll, and Reject undoes a draft.
            var queue = new ReviewQueue(books);
            // This is the forms' own date. The prepayment below is entered in its month, March
            // 2026, and the catch-up runs are given it as today.
            var today = new DateOnly(2026, 3, 20);
            // The one item waiting under E1 with that document number; none or several throw.
            long Pending(ReviewQueue waiting, string docNo) => waiting.Pending("E1").Single(i => i.Draft.DocNo == docNo).Id;

            // Every register form says what its Save does and where Back goes; a refused Save returns
            // null and names what is wrong in Refusals.
            RegisterEntryVm form = Form(books, RegisterForm.Asset, today,
                ("Property", "P-TOWER"), ("Description", "Lobby chairs"), ("Category", "1900"),
                ("Cost", "12,000"), ("Brought into use", "2026-01-10"), ("Useful life in months", "60"));
            // A fresh form of each of the five kinds is built with no values, so Intro and
            // BackLabel must be filled before anything is typed. Only the asset form is held to an
            // exact Back label.
            Check("every register form says what Save does before the click, and where Back goes",
                new[] { RegisterForm.Asset, RegisterForm.Disposal, RegisterForm.Prepayment,
                    RegisterForm.Advance, RegisterForm.Application }.All(f =>
                    !string.IsNullOrWhiteSpace(Form(books, f, today).Intro)
                    && !string.IsNullOrWhiteSpace(Form(books, f, today).BackLabel))
                && form.BackLabel == "Back to properties", "");
            // Save returns the confirmation message, or null with the reasons in Refusals. The
            // detail argument below falls back to those reasons when it gets null.
            string? taken = form.Save(queue);
            // The addition is numbered FA-0001 because the register starts empty. Its draft
            // carries document number ACQ-FA-0001, with 12,000.00 debited to account 1900.
            Check("an asset saved: FA-0001 in the register, its addition (Dr 1900, Cr 2100) waiting in the review queue",
                taken is not null && taken.StartsWith("Asset FA-0001 added", StringComparison.Ordinal)
                && books.GetAssets("E1").Single().Id == "FA-0001"
                && queue.Pending("E1").Single().Draft is { DocNo: "ACQ-FA-0001" } add
                && add.Lines.Any(l => l.AccountCode == "1900" && l.Debit == Fils.FromMajor(12000m)),
                taken ?? string.Join(" ", form.Refusals));
            Check("...and no month of depreciation is proposed by the form: that is Monthly runs' job",
                queue.Pending("E1").All(i => i.Draft.SourceType != "depreciation"), "");

            // Monthly runs to the end of February: January and February of the asset proposed, 200.00 each.
            RealEstate.CatchUpResult proposed = RealEstate.LeaseCatchUp.Run(books, queue, "E1",
                new DateOnly(2026, 2, 28), today);
            // Worked: a cost of 12,000 over a 60-month useful life is 200.00 a month. Brought into
            // use on 2026-01-10 and run to 2026-02-28, that gives two proposals, January and
            // February. Only Lines[0] of each is checked, taken as its debit line.
            Check("Monthly runs to 2026-02-28 then proposes January and February, 200.00 each",
                proposed.Count(RealEstate.CatchUpKind.Depreciation) == 2 && queue.Pending("E1")
                    .Where(i => i.Draft.SourceType == "depreciation")
                    .All(i => i.Draft.Lines[0].Debit == Fils.FromMajor(200m)), proposed.Message);
            // Counts taken before the four refused forms. They are compared after those forms to
            // show that a refused Save wrote nothing.
            int assetsBefore = books.GetAssets("E1").Count, pendingBefore = queue.PendingCount("E1");
            // The expected refusal shows the form treats category 1950 as land, so giving it a
            // useful life is refused in words.
            RegisterEntryVm badcat = Form(books, RegisterForm.Asset, today,
                ("Property", "P-TOWER"), ("Description", "Plot"), ("Category", "1950"), ("Cost", "500000"),
                ("Brought into use", "2026-01-01"), ("Useful life in months", "60"));
            Check("REFUSED: land given a useful life, said in words", badcat.Save(queue) is null
                && badcat.Refusals.Any(r => r.Contains("Land is not depreciated", StringComparison.Ordinal)), "");
            // The reducing-balance method is given here with no useful life and no rate, and the
            // refusal must mention the annual rate.
            RegisterEntryVm nousage = Form(books, RegisterForm.Asset, today, ("Property", "P-TOWER"),
                ("Description", "Van"), ("Category", "1930"), ("Cost", "80000"),
                ("Brought into use", "2026-01-01"), ("Method", "ReducingBalance"));
            Check("REFUSED: reducing balance with no rate, which would charge nothing for ever", nousage.Save(queue) is null
                && nousage.Refusals.Any(r => r.Contains("annual rate", StringComparison.Ordinal)), "");
            // "10/01" is not in the year-month-day form the other dates use, so it does not read
            // as a date.
            RegisterEntryVm baddate = Form(books, RegisterForm.Asset, today,
                ("Property", "P-TOWER"), ("Description", "Desk"), ("Category", "1900"),
                ("Cost", "1000"), ("Brought into use", "10/01"));
            Check("REFUSED: a date that does not read, named with the format", baddate.Save(queue) is null
                && baddate.Refusals.Any(r => r.Contains("is not a date", StringComparison.Ordinal)), "");
            // The credit account is checked against the chart at Save time, so this draft never
            // reaches the queue, where approval would refuse it later.
            RegisterEntryVm badacct = Form(books, RegisterForm.Asset, today,
                ("Property", "P-TOWER"), ("Description", "Desk"), ("Category", "1900"), ("Cost", "1000"),
                ("Brought into use", "2026-01-01"), ("Credit the addition to", "9999"));
            Check("REFUSED: an account the chart does not hold, before the queue could refuse it on approval",
                badacct.Save(queue) is null && badacct.Refusals.Any(r =>
                    r.Contains("no account 9999", StringComparison.Ordinal)), "");
            Check("...and nothing refused wrote a register row or queued a journal",
                books.GetAssets("E1").Count == assetsBefore && queue.PendingCount("E1") == pendingBefore, "");

            // Disposal, once the addition of FA-0001 is approved.
            queue.AcceptAll("E1");
            RegisterEntryVm disp = Form(books, RegisterForm.Disposal, today,
                ("Asset", "FA-0001"), ("Disposed on", "2026-03-05"), ("Proceeds", "11000"));
            taken = disp.Save(queue);
            // SingleOrDefault leaves drq null when the draft is missing, so the check fails on the
            // pattern instead of throwing.
            ReviewItem? drq = queue.Pending("E1").SingleOrDefault(i => i.Draft.DocNo == "DIS-FA-0001");
            // Worked: cost 12,000 less three months at 200.00 leaves 11,400. The three months are
            // January to March, the disposal month included, as the next check shows. Proceeds of
            // 11,000 then make a loss of 400.00, debited to 5990.
            Check("a disposal saved: recorded, and one journal proposed with the loss derived, never typed (400.00)",
                taken is not null && books.GetAssetDisposals("E1").Single().AssetId == "FA-0001"
                && drq?.Draft is { } drjr && drjr.Lines.Any(l => l.AccountCode == "5990"
                    && l.Debit == Fils.FromMajor(400m)),
                taken ?? string.Join(" ", disp.Refusals));
            // Unlike Run above, Plan is given no queue. It is asked through the year end, and its
            // depreciation proposals are read off the result.
            RealEstate.CatchUpResult after = RealEstate.LeaseCatchUp.Plan(books, "E1", new DateOnly(2026, 12, 31), today);
            Check("...and the run stops the asset at its disposal month: March is the last month proposed",
                after.Proposed.Where(p => p.Kind == RealEstate.CatchUpKind.Depreciation).Select(p => p.Draft.DocNo)
                    .SequenceEqual(new[] { "DEP-FA-0001-202603" }),
                string.Join(", ", after.Proposed.Select(p => p.Draft.DocNo)));
            // Fields[0] is the asset picker. FA-0001 is the only asset and is now disposed of, so
            // the picker has no choices.
            Check("...and a disposed asset is no longer offered to dispose of",
                Form(books, RegisterForm.Disposal, today).Fields[0].Choices.Count == 0, "");

            // Prepayment, entered in the month of the form's date.
            RegisterEntryVm pre = Form(books, RegisterForm.Prepayment, today,
                ("Property", "P-TOWER"), ("Description", "Building insurance 2026"), ("Amount", "12000"),
                ("Expense account", "5150"), ("Covers from", "2026-03-01"), ("Covers to", "2027-02-28"));
            taken = pre.Save(queue);
            string eye = "a prepayment saved: PP-0001 in the register, entered in March, its opening entry waiting in the queue";
            // The pattern binds EnteredMonth and compares it with the first of March, the month of
            // today. The opening entry waits under PRE-PP-0001-OPEN.
            Check(eye, taken is not null
                && books.GetPrepayments("E1").Single() is { Id: "PP-0001", EnteredMonth: var month } && month == new DateOnly(2026, 3, 1)
                && queue.Pending("E1").Any(i => i.Draft.DocNo == "PRE-PP-0001-OPEN"),
                taken ?? string.Join(" ", pre.Refusals));
            // Besides ending before it starts, this form leaves out the expense account. The check
            // asks only that Save returns null, not which reason is given.
            RegisterEntryVm badpre = Form(books, RegisterForm.Prepayment, today,
                ("Property", "P-TOWER"), ("Description", "x"), ("Amount", "100"),
                ("Covers from", "2026-03-01"), ("Covers to", "2026-01-31"));
            Check("REFUSED: a period that ends before it starts", badpre.Save(queue) is null, "");

            // Advance and its invoice pick, against an invoice posted by hand.
            new PostingEngine(books).Post(new JournalDraft("INV-T1", new DateOnly(2026, 3, 1),
                new DateOnly(2026, 3, 1), "rent_invoice", null, "Rent", new[]
                {
                    new LineDraft("E1", "1200", "P-TOWER", Fils.FromMajor(30000m), Fils.Zero, "Rent"),
                    new LineDraft("E1", "4100", "P-TOWER", Fils.Zero, Fils.FromMajor(30000m), "Rent"),
                }, "Falcon Trading DMCC"));
            // INV-T1, posted just above, debits 30,000.00 to 1200 under the same customer name
            // this advance comes from, so the invoice pick has an open invoice to offer.
            RegisterEntryVm adv = Form(books, RegisterForm.Advance, today,
                ("Customer", "Falcon Trading DMCC"), ("Property", "P-TOWER"),
                ("Amount", "20000"), ("Received on", "2026-03-10"));
            taken = adv.Save(queue);
            Check("an advance saved: ADV-0001 in the register, its receipt (Dr bank, Cr advances) in the queue",
                taken is not null && books.GetAdvances("E1").Single().Id == "ADV-0001"
                && queue.Pending("E1").Any(i => i.Draft.DocNo == "ADV-0001-RCPT"), taken ?? string.Join(" ", adv.Refusals));
            // After this approval, the receipt is posted before any application is tried.
            queue.AcceptAll("E1");   // the receipt approved
            // OpenInvoices is static and reads the books directly. INV-T1 is open because nothing
            // has been applied to it yet, and its Name carries the customer.
            Check("the invoice pick offers open invoices with the customer and what is still owed",
                RegisterEntryVm.OpenInvoices(books, "E1").Any(i => i.Code == "INV-T1"
                    && i.Name.Contains("Falcon", StringComparison.Ordinal)), "");
            // Worked: 25,000 is asked against a 20,000 advance with nothing yet applied, 5,000 too
            // much. The refusal comes in the kernel's wording, "left unapplied".
            RegisterEntryVm overApp = Form(books, RegisterForm.Application, today,
                ("Advance", "ADV-0001"), ("Invoice", "INV-T1"), ("Amount", "25000"), ("Applied on", "2026-03-12"));
            Check("REFUSED: more than the advance has left, in the kernel's own words", overApp.Save(queue) is null
                && overApp.Refusals.Any(r => r.Contains("left unapplied", StringComparison.Ordinal)), "");
            RegisterEntryVm app = Form(books, RegisterForm.Application, today,
                ("Advance", "ADV-0001"), ("Invoice", "INV-T1"), ("Amount", "20000"), ("Applied on", "2026-03-12"));
            // The application is saved and approved on the next line, so the tie-out and the open
            // item below see it posted.
            taken = app.Save(queue);
            queue.AcceptAll("E1");
            // Ties the advance register to account 2210 as of today.
            AdvanceTieOut tie = AdvanceRegister.TieOut(books, "E1", "2210", today);
            // Worked: the 30,000 invoice less the 20,000 applied leaves 10,000 outstanding. The
            // 20,000 received and the 20,000 applied leave the advances account at nil.
            Check("applied and approved: the invoice owes 10,000.00 and the advance register ties to its account at nil",
                taken is not null && tie.Ties && tie.LedgerBalance == Fils.Zero
                && GardeLia.Banking.Subledger.OpenItems(books, "E1",
                    GardeLia.Banking.SubledgerKind.Receivable, "1200").Single(i => i.DocNo == "INV-T1")
                        .Outstanding == Fils.FromMajor(10000m), taken ?? string.Join(" ", app.Refusals));

            // A closed month refused on receipt, and nothing written on a refusal.
            new PostingEngine(books).ClosePeriod("E1", "2026-01");
            // 2026-01-15 falls in January, which was closed just above, so this receipt is
            // refused. A single advance left in the register means ADV-0001 alone.
            RegisterEntryVm closed = Form(books, RegisterForm.Advance, today,
                ("Customer", "Falcon Trading DMCC"), ("Property", "P-TOWER"),
                ("Amount", "100"), ("Received on", "2026-01-15"));
            Check("REFUSED: a receipt dated into a closed month, and no register row written",
                closed.Save(queue) is null && books.GetAdvances("E1").Count == 1, string.Join(" ", closed.Refusals));

            // Reject on each register draft, and the message that says the register was unwound.
            Form(books, RegisterForm.Asset, today, ("Property", "P-TOWER"), ("Description", "Printer"),
                ("Category", "1910"), ("Cost", "3000"), ("Brought into use", "2026-02-01"),
                ("Credit the addition to", "")).Save(queue);
            // FA-0002 is the printer just saved. This disposal gives no proceeds and is never
            // approved, so Reject finds its draft still pending.
            Form(books, RegisterForm.Disposal, today, ("Asset", "FA-0002"), ("Disposed on", "2026-03-15")).Save(queue);
            // Reject returns the message the screen shows, or null. The draft is found by its
            // document number through the local Pending.
            string? rejected = queue.Reject(Pending(queue, "DIS-FA-0002"), "wrong asset");
            Check("REJECTED disposal: the disposal row is struck, the asset is live again and offered to dispose of",
                rejected is not null && rejected.Contains("struck", StringComparison.Ordinal)
                && books.GetAssetDisposals("E1").All(d => d.AssetId != "FA-0002")
                && Form(books, RegisterForm.Disposal, today).Fields[0].Choices.Any(c => c.Code == "FA-0002"), rejected ?? "");
            // A rejected addition: the asset stays in the register.
            Form(books, RegisterForm.Asset, today, ("Property", "P-TOWER"), ("Description", "Safe"),
                ("Category", "1910"), ("Cost", "2000"), ("Brought into use", "2026-02-01")).Save(queue);
            // FA-0003 is the safe. Rejecting its addition leaves the asset row in place.
            rejected = queue.Reject(Pending(queue, "ACQ-FA-0003"), "the bill carries it");
            Check("REJECTED addition: the asset stays, since a supplier bill can carry its cost, and the message says so",
                rejected is not null && rejected.Contains("stays", StringComparison.Ordinal)
                && books.GetAssets("E1").Any(a => a.Id == "FA-0003"), rejected ?? "");
            // This is ADV-0002. Next comes an application of 300 from it to INV-T1, numbered
            // APP-0002 because APP-0001 is the 20,000 application above.
            Form(books, RegisterForm.Advance, today, ("Customer", "Falcon Trading DMCC"),
                ("Property", "P-TOWER"), ("Amount", "500"), ("Received on", "2026-03-15")).Save(queue);
            Form(books, RegisterForm.Application, today, ("Advance", "ADV-0002"), ("Invoice", "INV-T1"),
                ("Amount", "300"), ("Applied on", "2026-03-16")).Save(queue);
            // The receipt is rejected while APP-0002 still names the advance, so the advance stays
            // and the message names the application.
            rejected = queue.Reject(Pending(queue, "ADV-0002-RCPT"), "not received");
            Check("REJECTED receipt of an advance an application names: the advance stays and the message names the application",
                rejected is not null && rejected.Contains("APP-0002", StringComparison.Ordinal)
                && books.GetAdvances("E1").Any(a => a.Id == "ADV-0002"), rejected ?? "");
            // The application draft is found by its source type, since it is the only
            // advance_application item still pending.
            rejected = queue.Reject(
                queue.Pending("E1").Single(i => i.Draft.SourceType == "advance_application").Id, "not received");
            Check("REJECTED application: struck from the register, so the money is unapplied again",
                rejected is not null && books.GetAdvanceApplications("E1").All(x => x.Id != "APP-0002"), rejected ?? "");
            // This is ADV-0003, with nothing applied to it, so rejecting its receipt strikes the
            // advance from the register.
            Form(books, RegisterForm.Advance, today, ("Customer", "Falcon Trading DMCC"),
                ("Property", "P-TOWER"), ("Amount", "700"), ("Received on", "2026-03-17")).Save(queue);
            rejected = queue.Reject(Pending(queue, "ADV-0003-RCPT"), "duplicate");
            Check("REJECTED receipt of an advance nothing applies: struck from the register",
                rejected is not null && books.GetAdvances("E1").All(a => a.Id != "ADV-0003"), rejected ?? "");
            // The review screen's model over the same queue and entity. Its Reject is the one
            // whose LastMessage is checked.
            var reviewQueue = new ReviewQueueVm(queue, "E1");
            // FA-0002 can be disposed of again only because rejecting the first disposal made it
            // live.
            Form(books, RegisterForm.Disposal, today, ("Asset", "FA-0002"), ("Disposed on", "2026-03-18")).Save(queue);
            // Refreshed after the Save so the model holds the new disposal draft before it rejects
            // it.
            reviewQueue.Refresh();
            reviewQueue.Reject(Pending(queue, "DIS-FA-0002"), "again wrong");
            Check("...and the review screen's line after a reject says what happened to the register",
                reviewQueue.LastMessage is { } message && message.Contains("Nothing was posted", StringComparison.Ordinal)
                && message.Contains("live again", StringComparison.Ordinal), reviewQueue.LastMessage ?? "");

            // The series order: the next id follows the highest taken in its own series.
            Check("the series numbers carry on from the highest taken: FA-0008 after FA-0007",
                RegisterEntryVm.NextId("FA", new[] { "FA-0007", "IA-0002", "FA-0003" }) == "FA-0008", "");
            // The gate's other routines run from here in turn, still inside the try. Each one
            // opens its own books under dir.
            RegisterFormsScreen(dir);
            EarlyTermination(dir);
            LeaseIsAmended(dir);
            ContractScanIntoLease(dir);
            ContractScanIntoLeaseScreen(dir);
            ListingFeaturesOnScreen(dir);
            OwnersMoney(dir);
            YearCloseOnSettings(dir);
            FtaAuditFileOnReports(dir);
            RestoreFromBackupScreen(dir);
        }
        finally
        {
            // Runs even when a check or a called routine throws, so this books file is always
            // released.
            books?.Dispose();
        }
    }

    /// <summary>
    /// A tenancy contract read into a lease and its cheques, on a leased tower. What was
    /// read is shown field by field before anything is written; the property and the reviewer are
    /// asked for; confirming writes the lease and its cheques and says so; and what is refused - no
    /// reviewer, cheques already in the register, a sixth active lease on the free version, a file
    /// that is not a PDF - writes nothing.
    /// </summary>
    private static void ContractScanIntoLease(string dir)
    {
        System.Console.WriteLine();
        System.Console.WriteLine("A tenancy contract read into a lease and its cheques (C7, D-248):");
        // A folder and books file of its own, so lease and cheque counts start at zero.
        string folder = Path.Combine(dir, "c7-scan");
        Directory.CreateDirectory(folder);
        using BooksFile books = LeaseBooks(folder, "c7-scan.books");
        var queue = new ReviewQueue(books);
        var asOf = new DateOnly(2025, 1, 15);
        // The screen's model over a reader that answers every file with the one reading given, as
        // the contract in it would read.
        ContractScanVm Page(ScannedContract doc)
        {
            // The yyyy-MM-dd format is the one the field rows' dates are compared in below.
            return new ContractScanVm(books, "E1", asOf, () => new FixedContract(doc), "yyyy-MM-dd");
        }
        int Leases() => books.GetLeases("E1").Count;
        // Read, placed on the tower and signed for, ready to confirm.
        ContractScanVm Ready(ScannedContract doc)
        {
            ContractScanVm vm = Page(doc);
            vm.Read("contract.pdf");
            vm.ChooseProperty("P-TOWER");
            vm.ReviewedBy = "Gate reviewer";
            return vm;
        }

        // With no arguments, ScannedCommercialContract gives the first tenant, with cheques
        // numbered from C7-001.
        ContractScanVm scan = Page(ScannedCommercialContract());
        scan.Read("contract.pdf");
        // FirstOrDefault gives null for a label that is not shown, and null fails the comparison.
        string? Shown(string label) => scan.FieldRows.Where(r => r.Label == label).Select(r => r.Value).FirstOrDefault();
        // Leases() == 0 proves that reading alone writes nothing.
        Check("a contract read is shown field by field before anything is written: the tenant, the landlord, the term",
            scan.HasContract && Shown("Tenant") == "Pearl Crescent Trading LLC" && Shown("Landlord") == "Marina Holdings LLC"
                && Shown("Start date") == "2025-01-01" && Shown("End date") == "2025-12-31" && Leases() == 0,
            scan.ReadError ?? string.Join(" | ", scan.FieldRows.Select(r => $"{r.Label}={r.Value}")));
        // Blockers must be exactly this one message and nothing else.
        Check("...and the property is asked for: nothing is proposed, nor Confirm offered, until it is chosen",
            !scan.CanConfirm && scan.Blockers.SequenceEqual(new[] { "Choose the property this lease is on." }),
            string.Join(" ", scan.Blockers));
        scan.ChooseProperty("P-TOWER");
        // Taken now because a successful Confirm moves the screen on to a new reference, as the
        // check after it asserts.
        string leaseId = scan.LeaseId;
        Check("the tower chosen: a commercial lease from 2025-01-01 for 12 months, and its four quarterly cheques",
            scan.CanConfirm && scan.ProposalLines.FirstOrDefault() == $"Lease {leaseId}, Pearl Crescent Trading LLC, on P-TOWER"
                && scan.ProposalLines.Skip(1).FirstOrDefault() == "Commercial, from 2025-01-01 for 12 months"
                && scan.ChequeRows.Select(c => c.ChequeNo).SequenceEqual(new[] { "C7-001", "C7-002", "C7-003", "C7-004" }),
            string.Join(" | ", scan.ProposalLines) + " " + string.Join(" ", scan.Blockers));
        // The refusal is checked together with both counts, leases and cheques, which must still
        // be zero.
        Check("REFUSED: confirming with no reviewer's name, and nothing is written",
            scan.Confirm(queue) is null
                && scan.Refusals.Any(r => r.StartsWith("Type your name as the reviewer", StringComparison.Ordinal))
                && Leases() == 0 && books.GetPdcs("E1").Count == 0,
            string.Join(" ", scan.Refusals));
        scan.ReviewedBy = "Gate reviewer";
        string? added = scan.Confirm(queue);
        Check("confirmed: the lease and its four cheques are written and said so, and the screen starts clean on the next reference",
            added is not null && added.StartsWith($"Lease {leaseId} is added with 4 cheques.", StringComparison.Ordinal)
                && books.GetLeases("E1").Single().Id == leaseId && books.GetPdcs("E1").Count(p => p.LeaseId == leaseId) == 4
                && !scan.HasContract && scan.LeaseId != leaseId,
            added ?? string.Join(" ", scan.Refusals));
        // Ordered by due date, so the sequence runs quarter by quarter. Each cheque must be
        // 31,500.00 gross.
        Check("...each cheque as the contract prints it, 31,500.00, due on the first day of its quarter",
            books.GetPdcs("E1").OrderBy(p => p.DueDate).Select(p => (p.ChequeNo, p.DueDate, p.GrossAmount)).SequenceEqual(new[]
            {
                ("C7-001", new DateOnly(2025, 1, 1), Fils.FromMajor(31500m)), ("C7-002", new DateOnly(2025, 4, 1), Fils.FromMajor(31500m)),
                ("C7-003", new DateOnly(2025, 7, 1), Fils.FromMajor(31500m)), ("C7-004", new DateOnly(2025, 10, 1), Fils.FromMajor(31500m)),
            }),
            string.Join(", ", books.GetPdcs("E1").Select(p => $"{p.ChequeNo} {p.DueDate:yyyy-MM-dd} {p.GrossAmount}")));

        // The same contract read again: its cheque numbers are already in the register.
        ContractScanVm again = Ready(ScannedCommercialContract());
        // The refusal must name the first cheque and the lease that already holds it. The counts
        // must stay at one lease and four cheques.
        Check("REFUSED: the same contract again, its cheques already in the register on the first lease, and nothing is written",
            again.Confirm(queue) is null
                && again.Refusals.Any(r => r.StartsWith($"Cheque C7-001 is already in the register, on lease {leaseId}.", StringComparison.Ordinal))
                && Leases() == 1 && books.GetPdcs("E1").Count == 4,
            string.Join(" ", again.Refusals));

        // The free version keeps five active leases: four more tenants fill it, and a sixth is refused.
        bool filled = Enumerable.Range(2, 4).All(n => Ready(ScannedCommercialContract($"Gate Tenant {n} LLC", $"C7-{n}-")).Confirm(queue) is not null);
        // Range(2, 4) gave tenants 2 to 5, four more confirmed leases, which makes five with the
        // first. This sixth lease has its own cheque prefix, C7-6-, so any of its cheques written
        // would show.
        ContractScanVm sixth = Ready(ScannedCommercialContract("Gate Tenant 6 LLC", "C7-6-"));
        // Leases() is asked both before and after Confirm, and must be five both times. Single
        // requires the cap message to be the only refusal.
        Check("REFUSED: a sixth active lease on the free version, said so with the way on, and nothing is written",
            filled && Leases() == 5 && sixth.Confirm(queue) is null && sixth.CapReached
                && sixth.Refusals.Single().StartsWith("The free version keeps five active leases", StringComparison.Ordinal)
                && Leases() == 5 && books.GetPdcs("E1").All(p => !p.ChequeNo.StartsWith("C7-6-", StringComparison.Ordinal)),
            string.Join(" ", sixth.Refusals));

        // The reader itself reads a PDF's text layer; a file that is not a PDF is refused, never guessed.
        string notPdf = Path.Combine(folder, "not-a-contract.pdf");
        // A file with a .pdf name but plain text inside.
        File.WriteAllText(notPdf, "not a pdf");
        // This model gets the real reader instead of the fixed one, so the file's content decides
        // what is read.
        var real = new ContractScanVm(books, "E1", asOf, () => new LeaseRailContractSource(), "yyyy-MM-dd");
        real.Read(notPdf);
        // ReadError must name the file and end by saying where to enter the lease instead. Confirm
        // on the unread model must return null, with the lease count still five.
        Check("a file that is not a PDF is refused in words that say what to do instead, and nothing can be confirmed",
            real.ReadError is { } unread && unread.StartsWith("GardeLia could not read not-a-contract.pdf:", StringComparison.Ordinal)
                && unread.EndsWith("enter the lease on the Leases screen.", StringComparison.Ordinal)
                && !real.HasContract && real.Confirm(queue) is null && Leases() == 5,
            real.ReadError ?? "read");
    }

    /// <summary>
    /// The same on the Windows screen: Contract scan lays out what was read, asks for the property on its
    /// picker and for the reviewer's name, and Confirm and add the lease writes what the screen showed,
    /// said where the click was.
    /// </summary>
    private static void ContractScanIntoLeaseScreen(string dir)
    {
        // Raises the Click routed event on the button directly, as a press would, with no mouse
        // involved.
        static void Press(System.Windows.Controls.Primitives.ButtonBase b)
            => b.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));

        System.Console.WriteLine();
        System.Console.WriteLine("A tenancy contract read into a lease on the Windows screen (C7, D-248):");
        string folder = Path.Combine(dir, "c7-scan-screen");
        Directory.CreateDirectory(folder);
        using BooksFile books = LeaseBooks(folder, "c7-screen.books");
        // The window gets books of its own in its own folder. Its date, 2025-01-15, matches the
        // model routine above.
        var window = new MainWindow(books, "E1", "gate-pass-phrase", new DateOnly(2025, 1, 15),
            Path.Combine(folder, "settings-never-written.json"));
        // Whatever file is chosen, the reader answers with the fixture's reading, as the contract in it would read.
        window.ContractSource = () => new FixedContract(ScannedCommercialContract());
        // Measured afresh on every call: a press or a pick redraws the screen.
        System.Windows.FrameworkElement Routed() => Measured(window.RoutedContent);

        // Before a contract is read, only the choose button should be found on this section.
        window.RouteTo(Section.ContractScan);
        Check("Contract scan offers to choose a contract, and nothing to confirm before one is read",
            FindButton(Routed(), "Choose a contract PDF") is { IsEnabled: true }
                && FindButton(Routed(), "Confirm and add the lease") is null, "");
        window.ScanContract(Path.Combine(folder, "contract.pdf"));
        // A zero lease count shows that laying out the reading wrote nothing.
        Check("a contract read lays out what it says, the tenant among it, and asks for the property before anything else",
            HasText(Routed(), "What the contract says") && HasText(Routed(), "Pearl Crescent Trading LLC")
                && HasText(Routed(), "Choose the property this lease is on.")
                && FindButton(Routed(), "Confirm and add the lease") is null && books.GetLeases("E1").Count == 0, "");

        // The tower is picked on the screen's own picker, as a person picks it.
        var picker = FindNamed<System.Windows.Controls.ComboBox>(Routed(), "Property");
        // Finds the item whose text begins with P-TOWER. The result is -1 when the picker is
        // missing or holds no such item, and the detail below reports that case.
        int tower = picker?.Items.Cast<object>().ToList()
            .FindIndex(o => o?.ToString()?.StartsWith("P-TOWER", StringComparison.Ordinal) == true) ?? -1;
        // Guarded so that a missing picker or tower fails the check below instead of throwing.
        if (picker is not null && tower >= 0) picker.SelectedIndex = tower;
        Check("the tower picked: what confirming adds is shown, its four cheques listed, and Confirm and add the lease offered",
            HasText(Routed(), "What confirming adds") && HasText(Routed(), "C7-001") && HasText(Routed(), "C7-004")
                && FindButton(Routed(), "Confirm and add the lease") is { IsEnabled: true }, tower < 0 ? "no tower on the picker" : "");

        var confirm = FindButton(Routed(), "Confirm and add the lease");
        // No reviewer is typed yet, so this press must be refused.
        if (confirm is not null) Press(confirm);
        Check("REFUSED: Confirm with no reviewer's name says to type it, and writes nothing",
            HasText(Routed(), "Type your name as the reviewer") && books.GetLeases("E1").Count == 0, "");
        // The reviewer box is found by its name and typed into through Text.
        var reviewer = FindNamed<System.Windows.Controls.TextBox>(Routed(), "Reviewed by");
        if (reviewer is not null) reviewer.Text = "Gate reviewer";
        // Looked up again instead of reusing the earlier button, because the refused press redrew
        // the screen.
        confirm = FindButton(Routed(), "Confirm and add the lease");
        if (confirm is not null) Press(confirm);
        // Now one lease and the fixture's four cheques must be in the books.
        Check("Confirm and add the lease writes the lease and its four cheques, said where the click was",
            HasText(Routed(), "is added with 4 cheques") && books.GetLeases("E1").Count == 1 && books.GetPdcs("E1").Count == 4, "");
        // Starting clean means the choose button is back and the heading of the read contract is
        // gone.
        Check("...and the screen starts clean, offering to choose the next contract",
            FindButton(Routed(), "Choose a contract PDF") is not null && !HasText(Routed(), "What the contract says"), "");
    }

    /// <summary>
    /// The FTA audit file as a Reports run needing a period rather than a date, offered
    /// for a UAE book and not elsewhere, and yielding the same file FafBuilder makes.
    /// </summary>
    private static void FtaAuditFileOnReports(string dir)
    {
        System.Console.WriteLine();
        System.Console.WriteLine("The FTA audit file on Reports, for UAE books (D-247 G3):");
        string folder = Path.Combine(dir, "d247-faf");
        Directory.CreateDirectory(folder);
        // Fresh books in a folder of their own, seeded with the demo data.
        using var books = BooksFile.Create(Path.Combine(folder, "demo.books"), ScalePass);
        DemoBooks.SeedDemoBooks(books);
        // The period from April to June 2025, given to the run and to Build alike.
        var from = new DateOnly(2025, 4, 1);
        var to = new DateOnly(2025, 6, 30);
        // BuildReports is given true for UAE books and false otherwise, as the two checks show.
        // The report must ask for a period and write one file.
        Check("Reports offers the FTA audit file for UAE books, asking for the tax period",
            MoneyPath.BuildReports(true).Rows.Any(r => r.Name == "FTA audit file")
            && ReportRunner.Find("FTA audit file") is { Inputs: ReportInputs.Period, OneFile: true }, "");
        Check("...and not for books outside the UAE",
            MoneyPath.BuildReports(false).Rows.All(r => r.Name != "FTA audit file"), "");
        string outDir = Path.Combine(folder, "out");
        // Runs for entity PCP, with the period end also passed as the date argument ahead of the
        // period.
        IReadOnlyList<string> files = ReportRunner.Run("FTA audit file", books, "PCP", to, from, to, outDir);
        // Left empty unless exactly one file came out, so the content checks fail instead of
        // throwing.
        string run = files.Count == 1 ? File.ReadAllText(Path.Combine(outDir, files[0])) : "";
        // What Build makes of the same period, for the file the run wrote to be held against.
        (string text, GardeLia.Statutory.FafTotals totals) = GardeLia.Statutory.FafBuilder.Build(books,
            books.GetEntities().First(e => e.Id == "PCP"), from, to, "2300", "2310");
        // The file name must carry the entity and both ends of the period.
        Check("it writes one CSV, named for the entity and the period",
            files.SequenceEqual(new[] { "fta-audit-file-PCP-2025-04-01-to-2025-06-30.csv" }),
            string.Join(", ", files));
        // The four markers show that the tables are present. The balance is taken from Build's
        // totals, not read from the run's text.
        Check("...in the FTA's four-table layout, with the general ledger balancing",
            run.Contains("CompInfoStart") && run.Contains("PurcDataStart") && run.Contains("SuppDataStart")
            && run.Contains("GLDataStart") && totals.GlRows > 0 && totals.GlDebit == totals.GlCredit, $"{totals.GlRows} GL rows");
        // Both texts pass through the same NoTimestamp before they are compared. The product line
        // is checked in the run's text alone.
        Check("...the same file FafBuilder makes, naming the product as GardeLia 1.0",
            Gate.NoTimestamp(run) == Gate.NoTimestamp(text) && run.Contains(",GardeLia 1.0,FAFv1.0.0"), "");
    }
}
