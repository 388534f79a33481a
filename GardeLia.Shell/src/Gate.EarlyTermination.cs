/*
 * Exercises ending a lease early, first against a lease books file and then on the Windows screen,
 * passing every step's result to Check with a label and a detail string. EarlyTermination adds
 * three identical escalating leases to entity E1 and drives the Termination form through refusals
 * and saves. It then inspects the true-up and penalty drafts that wait in the review queue, the
 * catch-up plan, the posted totals read through PostedOf, the active-lease count, and what
 * rejecting a true-up undoes. One books file and one queue are shared throughout, so the steps
 * depend on their order. The screen methods press real controls on a MainWindow over seeded demo
 * books, and two helpers net posted lines by account.
 */
using System;
using System.IO;
using System.Linq;
using GardeLia.Kernel;

namespace GardeLia.Shell;

internal static partial class Gate
{
    /// <summary>
    /// On a leased tower, end to end: ending a lease early, what is refused, the true-up and
    /// penalty it proposes, the catch-up around it, and a rejected true-up striking the end again.
    /// </summary>
    private static void EarlyTermination(string dir)
    {
        // Builds a 24-month lease for entity E1 on P-TOWER, starting 2025-01-01, whose rent steps
        // from FromMajor(ScaleRows) a month in year one to 12,000 in year two, so its contractual
        // end is 2026-12-31.
        static GardeLia.RealEstate.Lease Escalating(string id)
        {
            return new GardeLia.RealEstate.Lease(
                id, "E1", "P-TOWER", "Tenant " + id, GardeLia.RealEstate.LeaseType.CommercialStandard,
                new DateOnly(2025, 1, 1),
                [new GardeLia.RealEstate.RentSegment(12, GardeLia.Kernel.Fils.FromMajor(ScaleRows)),
                 new GardeLia.RealEstate.RentSegment(12, GardeLia.Kernel.Fils.FromMajor(12000))]);
        }

        Console.WriteLine();
        Console.WriteLine("Ending a lease early (D-247 G2):");
        // The using declaration keeps this file open until the method returns, including while
        // EarlyTerminationScreen runs on its own separate file.
        using var books = LeaseBooks(dir, "d247-termination.books");
        // One queue is shared by every step below, so each PendingCount and Pending call sees
        // everything saved or rejected earlier.
        var queue = new GardeLia.Kernel.ReviewQueue(books);
        // A fixed today keeps the form choices and the active-lease count repeatable; it falls
        // after L-T1's chosen last day of 2025-06-30.
        var today = new DateOnly(2026, 3, 20);
        foreach (var code in new[] { "L-T1", "L-T2", "L-T3" })
        {
            // The three leases are identical apart from their id, so each can be driven down a
            // different path.
            books.AddLease(GardeLia.RealEstate.ReMasters.ToMaster(Escalating(code)));
        }

        // A form with no values shows its blank state; Fields[0] is the lease picker.
        var form = Form(books, RegisterForm.Termination, today, []);
        Check(
            "End a lease early says what Save proposes before the click, and Back goes to leases",
            form.Intro.Contains("review queue", StringComparison.Ordinal)
                && form.BackLabel == "Back to leases" && form.SaveLabel == "End the lease", "");
        Check(
            "it offers every lease still running to its term",
            form.Fields[0].Choices.Select(c => c.Code).SequenceEqual(new[] { "L-T1", "L-T2", "L-T3" }), "");

        // A last day before the lease began is refused, and nothing is queued.
        var tooEarly = Form(books, RegisterForm.Termination, today, [("Lease", "L-T1"), ("Last day", "2024-12-31")]);
        // Save returns null when it refuses and fills Refusals; the detail argument shows those
        // refusals if the check fails.
        Check(
            "REFUSED: a last day before the lease began",
            tooEarly.Save(queue) is null
                && tooEarly.Refusals.Any(r => r.Contains("starts on 2025-01-01", StringComparison.Ordinal)),
            string.Join(" ", tooEarly.Refusals));

        // Its contractual end is not an early one.
        var lastDay = Form(books, RegisterForm.Termination, today, [("Lease", "L-T1"), ("Last day", "2026-12-31")]);
        // 2026-12-31 is the last day of the 24-month term, so ending on it is not early.
        Check(
            "REFUSED: its contractual end, which is not early",
            lastDay.Save(queue) is null
                && lastDay.Refusals.Any(r => r.Contains("not early", StringComparison.Ordinal)),
            string.Join(" ", lastDay.Refusals));
        // Confirms that neither refused save touched the books or the queue.
        Check(
            "...and nothing refused ended a lease or queued a journal",
            books.GetLeases("E1").All(l => !l.TerminatedOn.HasValue) && queue.PendingCount("E1") == 0, "");

        // Two months from now, with a typed penalty: the true-up and the penalty both wait.
        var termForm = Form(
            books,
            RegisterForm.Termination,
            today,
            [("Lease", "L-T1"), ("Last day", "2025-06-30"), ("Penalty", "5,000")]);
        // On success Save returns a message and sets TerminatedOn in the books at once, while the
        // journals only wait in the queue.
        var saved = termForm.Save(queue);
        // The true-up is found by its document number TERM-<lease> and the penalty by INV-<lease>;
        // the ?. yields null when a draft is missing, and the checks treat that as a failure.
        var trueUp = queue.Pending("E1").SingleOrDefault(i => i.Draft.DocNo == "TERM-L-T1")?.Draft;
        var penaltyDraft = queue.Pending("E1").SingleOrDefault(i => i.Draft.DocNo == "INV-L-T1")?.Draft;
        Check(
            "saved: L-T1 ends on 2025-06-30, and the form says its true-up and penalty went to the review queue",
            saved is not null && saved.Contains("ends on 2025-06-30", StringComparison.Ordinal)
                && saved.Contains("true-up and its penalty", StringComparison.Ordinal)
                && books.GetLeases("E1").Single(l => l.Id == "L-T1").TerminatedOn == new DateOnly(2025, 6, 30),
            saved ?? string.Join(" ", termForm.Refusals));
        // Six months, January to June, are being ended; the check expects straight-lined income to
        // exceed the contractual rent by 6,000, reversed by debiting 4100 and crediting the
        // accrual 2600.
        Check(
            "the true-up reverses 6,000.00 of straight-lined income against the accrual",
            trueUp is not null
                && trueUp.Lines.Any(l => l.AccountCode == "4100" && l.Debit == GardeLia.Kernel.Fils.FromMajor(6000))
                && trueUp.Lines.Any(l => l.AccountCode == "2600" && l.Credit == GardeLia.Kernel.Fils.FromMajor(6000)),
            "");
        // The typed 5,000 penalty must be credited to 4500 on its own draft, with no line on 2300,
        // the account the label ties to VAT.
        Check(
            "the penalty is invoiced separately to penalty income, out of scope of VAT, never smoothed",
            penaltyDraft is not null
                && penaltyDraft.Lines.Any(l => l.AccountCode == "4500" && l.Credit == GardeLia.Kernel.Fils.FromMajor(5000))
                && penaltyDraft.Lines.All(l => l.AccountCode != "2300"),
            "");
        // The picker is rebuilt from the books, so a lease with a TerminatedOn drops out of it.
        Check(
            "an ended lease is no longer offered to end",
            Form(books, RegisterForm.Termination, today, []).Fields[0].Choices.All(c => c.Code != "L-T1"), "");

        // The lease is read back as it now stands.
        const string readsBack = "the lease reads back with its early end";
        // Build can return null, which the check guards against before reading Term.
        var reviewed = LeaseReviewVm.Build(books, "E1", "L-T1");
        Check(readsBack, reviewed is not null && reviewed.Term.Contains("ended early on 2025-06-30", StringComparison.Ordinal), "");

        // Monthly runs proposes nothing for a lease after its last day.
        var catchUp = GardeLia.RealEstate.LeaseCatchUp.Plan(books, "E1", new DateOnly(2026, 12, 31), today).Proposed
            .Where(p => p.LeaseId == "L-T1").ToList();
        // Plan only lists proposals, queuing nothing. Even with a horizon to 2026-12-31, L-T1
        // should get six recognition and six straight-lining drafts, all dated on or before its
        // last day.
        const string proposesSixMonths = "Monthly runs proposes L-T1's six months to June and nothing after";
        Check(proposesSixMonths, catchUp.Count(p => p.Kind == GardeLia.RealEstate.CatchUpKind.Recognition) == 6
            && catchUp.Count(p => p.Kind == GardeLia.RealEstate.CatchUpKind.StraightLining) == 6
            && catchUp.All(p => p.Draft.PostingDate <= new DateOnly(2025, 6, 30)),
            string.Join(", ", catchUp.Select(p => p.Draft.DocNo)));

        // Run to the year end and approved, L-T2's apart: the true-up nets L-T1 down to six months' rent,
        // and its accrual is nil.
        GardeLia.RealEstate.LeaseCatchUp.Run(books, queue, "E1", new DateOnly(2025, 12, 31), today);
        // Run to 2025-12-31 queues drafts for all three leases. L-T2's are rejected so that no
        // months of it are recognised before its March end below, and ToList takes a snapshot
        // because Reject changes the pending list.
        foreach (var item in queue.Pending("E1").Where(i => i.Draft.SourceDocumentId == "L-T2").ToList())
        {
            queue.Reject(item.Id, "not this lease yet");
        }

        // This posts everything still pending for E1: L-T1's catch-up with its TERM and INV
        // drafts, and L-T3's full year, which is what later blocks L-T3's June end.
        queue.AcceptAll("E1");
        // PostedOf nets credit minus debit, so income comes out positive and a debit-side accrual
        // comes out negative until it is cleared.
        var income = PostedOf(books, "L-T1", "4100");
        var accrual = PostedOf(books, "L-T1", "2600");
        // Six months of catch-up plus the 6,000 true-up net income to the 60,000 contractually due
        // and the accrual to zero.
        Check(
            "all approved: L-T1's recognised rent is the 60,000.00 contractually due, and its accrual is nil",
            income == GardeLia.Kernel.Fils.FromMajor(60000) && accrual == GardeLia.Kernel.Fils.Zero,
            $"income {income}, accrual {accrual}");

        // The count a lease ran is the months the contract gave it, cut by the
        // days it actually ran - so an early-ended lease counts while it has months left to recognise,
        // and stops being counted once its last day has been reached and recognised.
        var ended = GardeLia.RealEstate.ReMasters.ToLease(books.GetLeases("E1").Single(l => l.Id == "L-T1"));
        // The labels read IsActive's third argument as recognised months posted and its fourth as
        // cheques in play; six months posted with none in play still counts on the last day
        // itself.
        Check("A4.2: an early-ended lease is active on its last day",
            GardeLia.RealEstate.LeaseCap.IsActive(ended, new DateOnly(2025, 6, 30), 6, 0), "");
        // The day after the last day, with all six months posted, the lease is no longer counted,
        // even though its contractual term runs on.
        Check("A4.2: and not the day after, once its six months are posted, though its contract runs to 2026",
            !GardeLia.RealEstate.LeaseCap.IsActive(ended, new DateOnly(2025, 7, 1), 6, 0), "");
        // With only four of six months posted, or a cheque in play, it stays counted past its last
        // day.
        Check("A4.2: still active while its recognition is part-posted, or a cheque is in play",
            GardeLia.RealEstate.LeaseCap.IsActive(ended, new DateOnly(2025, 7, 1), 4, 0)
            && GardeLia.RealEstate.LeaseCap.IsActive(ended, new DateOnly(2025, 7, 1), 4, 1), "");
        // Today, 2026-03-20, is past L-T1's last day and its months are posted, so ActiveLeaseIds
        // leaves it out.
        Check("A4.2: the free tier's count leaves it out today",
            !GardeLia.RealEstate.LeaseCap.ActiveLeaseIds(books, "E1", today).Contains("L-T1"), "");

        // An end whose recognised months run past it is refused, naming the date to reverse.
        var overstep = Form(books, RegisterForm.Termination, today, [("Lease", "L-T3"), ("Last day", "2025-06-30")]);
        // L-T3's months to December were accepted at step 117, so a June last day would leave
        // recognised months after it, and the form refuses, naming the date to reverse to.
        Check(
            "REFUSED: months after the last day already recognised, until they are reversed",
            overstep.Save(queue) is null
                && overstep.Refusals.Any(r => r.Contains("already recognised", StringComparison.Ordinal)),
            string.Join(" ", overstep.Refusals));

        // A settlement typed over the contractual default: due 30,000 against 33,000 straight-lined.
        var settle = Form(
            books,
            RegisterForm.Termination,
            today,
            [("Lease", "L-T2"), ("Last day", "2025-03-31"), ("Contractually due", "30,000")]);
        // A typed Contractually due replaces the default. For January to March, 33,000
        // straight-lined minus 30,000 due gives a 3,000 debit to income 4100.
        var settled = settle.Save(queue);
        // The whole queue item is kept, not just its draft, because its Id is needed to reject it.
        var trueUpSettle = queue.Pending("E1").SingleOrDefault(i => i.Draft.DocNo == "TERM-L-T2");
        Check(
            "a settlement typed over the default: 30,000.00 due against 33,000.00 straight-lined is a 3,000.00 true-up",
            settled is not null && trueUpSettle is not null
                && trueUpSettle.Draft.Lines.Any(l => l.AccountCode == "4100" && l.Debit == GardeLia.Kernel.Fils.FromMajor(3000)),
            settled ?? string.Join(" ", settle.Refusals));

        // Rejecting the true-up un-ends the lease.
        var rejection = trueUpSettle is null ? null : queue.Reject(trueUpSettle.Id, "wrong amount");
        // Reject returns a message, or the step is skipped when no true-up was queued; rejecting
        // TERM-L-T2 should clear its TerminatedOn.
        const string rejectedSays = "REJECTED true-up: the early end is struck, the lease runs to term again and is offered again";
        // The re-read picker must offer L-T2 again once its end is struck.
        Check(rejectedSays,
            rejection is not null && rejection.Contains("struck", StringComparison.Ordinal)
            && books.GetLeases("E1").Single(l => l.Id == "L-T2").TerminatedOn is null
            && Form(books, RegisterForm.Termination, today, []).Fields[0].Choices.Any(c => c.Code == "L-T2"),
            rejection ?? "");

        // The screen run uses its own folder and books, with a different today.
        EarlyTerminationScreen(dir);
    }

    /// <summary>
    /// The net credit that a lease's own journals posted to an account.
    /// </summary>
    private static GardeLia.Kernel.Fils PostedOf(GardeLia.Kernel.BooksFile books, string leaseId, string account)
    {
        // A lease's documents carry its id at the end of their number, or between dashes within it.
        var journals = books
            .GetJournalHeaders()
            .Where(j => j.Item2.EndsWith("-" + leaseId, StringComparison.Ordinal)
                        || j.Item2.Contains("-" + leaseId + "-", StringComparison.Ordinal))
            .Select(j => j.Item1)
            .ToHashSet();
        // Journal ids are matched by document number: "TERM-L-T1" ends with "-L-T1", and a number
        // with "-L-T1-" inside also counts, while "-L-T10" matches neither pattern. The sum is
        // credit minus debit over the lines on that account.
        return books.GetAllPostedLines()
            .Where(l => journals.Contains(l.JournalId) && l.AccountCode == account)
            .Aggregate(
                GardeLia.Kernel.Fils.Zero,
                (a, l) => a + l.Credit - l.Debit);
    }

    /// <summary>
    /// From the ground up: End a lease early, and Back to leases, shown on Leases and
    /// pressed the way a person presses them.
    /// </summary>
    private static void EarlyTerminationScreen(string dir)
    {
        // Raising ClickEvent directly runs the same routed handlers as a mouse click, without an
        // input device.
        static void Press(System.Windows.Controls.Primitives.ButtonBase source)
        {
            source.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        }

        // Types into the form's box of that name, as a person would; a box not on the form is left.
        static void Fill(System.Windows.FrameworkElement root, string label, string text)
        {
            // Find looks the box up by its label; when it is absent, the following check fails
            // rather than this step throwing.
            var box = Find(root, label);
            if (box is not null)
            {
                box.Text = text;
            }
        }

        Console.WriteLine();
        Console.WriteLine("Ending a lease early on the Windows screen (D-247 G2):");
        var folder = Path.Combine(dir, "d247-termination-screen");
        Directory.CreateDirectory(folder);
        // A fresh books file is seeded with the demo data for entity PCP, so the screen has leases
        // to offer.
        using var books = GardeLia.Kernel.BooksFile.Create(Path.Combine(folder, "demo.books"), ScalePass);
        DemoBooks.SeedDemoBooks(books);
        var today = new DateOnly(2025, 6, 30);
        // The settings go to a path inside the run's own folder.
        var window = new MainWindow(books, "PCP", ScalePass, today, Path.Combine(folder, "settings-never-written.json"));
        window.RouteTo(Section.Leases);
        Check(
            "Leases offers End a lease early under the lease list",
            FindButton(window.RoutedContent, "End a lease early") is not null, "");
        // A button is pressed only when found, so a missing control shows up as a failed check,
        // not an exception.
        var entry = FindButton(window.RoutedContent, "End a lease early");
        if (entry is not null)
        {
            Press(entry);
        }

        // The Lease picker is found by its automation name and must hold at least one item.
        Check(
            "it opens the form, saying before the click what it proposes, with the leases as a picker",
            HasText(window.RoutedContent, "proposes to the review queue the true-up")
            && FindButton(window.RoutedContent, "End the lease") is not null
            && VisualAll<System.Windows.Controls.ComboBox>(window.RoutedContent)
                .Any(c => System.Windows.Automation.AutomationProperties.GetName(c) == "Lease"
                          && c.Items.Count > 0), "");

        // A last day before the lease began is refused on the form and writes nothing.
        var firstLease = new RegisterEntryVm(RegisterForm.Termination, books, "PCP", today, "yyyy-MM-dd").Values[0];
        // The view model's first value is taken as the lease the screen's form acts on, since the
        // screen's picker is never changed; its start date builds the expected refusal text.
        var lease = GardeLia.RealEstate.ReMasters.ToLease(books.GetLeases("PCP").Single(l => l.Id == firstLease));
        // The pending count is taken before the refused save so that nothing queued by it can be
        // detected.
        var queueBefore = new GardeLia.Kernel.ReviewQueue(books).PendingCount("PCP");
        // A date far enough back to fall before the lease's start date.
        Fill(window.RoutedContent, "Last day", "2000-01-01");
        var save = FindButton(window.RoutedContent, "End the lease");
        if (save is not null)
        {
            Press(save);
        }

        Check(
            "a last day before the lease began is refused on the form, and nothing is written",
            HasText(window.RoutedContent, $"starts on {lease.StartDate:yyyy-MM-dd}")
            && new GardeLia.Kernel.ReviewQueue(books).PendingCount("PCP") == queueBefore
            && books.GetLeases("PCP").All(l => !l.TerminatedOn.HasValue), "");

        // A valid end proposes, and the main window says where the click was.
        var lastDay = lease.EndDate.AddDays(-1);
        // One day before the contractual end is the latest last day that still counts as early.
        Fill(window.RoutedContent, "Last day", lastDay.ToString("yyyy-MM-dd"));
        // The button is looked up again after each press, since the routed content can be rebuilt.
        save = FindButton(window.RoutedContent, "End the lease");
        if (save is not null)
        {
            Press(save);
        }

        // The confirmation must appear on the main window, and the books must hold the new end.
        Check(
            $"saved: {firstLease} ends on {lastDay:yyyy-MM-dd}, said where the click was",
            HasText(window.RoutedContent, $"Lease {firstLease} ends on {lastDay:yyyy-MM-dd}")
            && books.GetLeases("PCP").Single(l => l.Id == firstLease).TerminatedOn == lastDay, "");

        // The form reopens, and Back goes to leases, writing nothing.
        var reopen = FindButton(window.RoutedContent, "End a lease early");
        if (reopen is not null)
        {
            Press(reopen);
        }

        // The form is reopened and then closed with Back, to show that cancelling writes nothing.
        var back = FindButton(window.RoutedContent, "Back to leases");
        if (back is not null)
        {
            Press(back);
        }

        // Once the form's intro text is gone, it is taken to have closed.
        Check(
            "Back to leases closes it, writing nothing",
            !HasText(window.RoutedContent, "proposes to the review queue the true-up"), "");
    }

    /// <summary>
    /// Pooled money on the Windows screen - the owner forms come to a treasurer, the
    /// allocation form says what it will not do before the click, and each writes what it promised,
    /// said where the click landed.
    /// </summary>
    private static void OwnerFormsScreen(string dir)
    {
        static void Press(System.Windows.Controls.Primitives.ButtonBase source)
        {
            source.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        }

        Console.WriteLine();
        Console.WriteLine("The owner forms on the Windows screen (D-247 G9):");
        var folder = Path.Combine(dir, "d247-owners-screen");
        Directory.CreateDirectory(folder);
        using var books = GardeLia.Kernel.BooksFile.Create(Path.Combine(folder, "demo.books"), ScalePass);
        DemoBooks.SeedDemoBooks(books);
        var window = new MainWindow(
            books, "PCP", ScalePass, new DateOnly(2025, 6, 30), Path.Combine(folder, "settings-never-written.json"));
        // Each call re-reads the routed content through Measured, so lookups see the page as it
        // stands after the latest press.
        System.Windows.FrameworkElement Routed() => Measured(window.RoutedContent);
        // Unlike Fill, this finds a TextBox by its automation name, and a box that is not found is
        // skipped.
        void Type(string label, string text)
        {
            var control = VisualAll<System.Windows.Controls.TextBox>(Routed())
                .FirstOrDefault(t => System.Windows.Automation.AutomationProperties.GetName(t) == label);
            if (control is not null)
            {
                control.Text = text;
            }
        }

        // The owner forms sit under the Owners tab of Properties, not under a section of their
        // own.
        window.RouteToTab(Section.Properties, "Owners");
        Check(
            "Properties offers Rent collected for an owner, Charge a management fee and Pay an owner under Owners",
            HasText(Routed(), "Owners") && FindNamed<System.Windows.Controls.Button>(Routed(), "Rent collected for an owner") is not null
            && FindNamed<System.Windows.Controls.Button>(Routed(), "Charge a management fee") is not null
            && FindNamed<System.Windows.Controls.Button>(Routed(), "Pay an owner") is not null, "");
        var entry = FindNamed<System.Windows.Controls.Button>(Routed(), "Rent collected for an owner");
        if (entry is not null)
        {
            Press(entry);
        }

        Check(
            "it opens the form, saying before the click that it is the owner's money, not income",
            HasText(Routed(), "It is the owner's money, not income") && FindNamed<System.Windows.Controls.Button>(Routed(), "Propose it") is not null, "");
        // The count taken here must rise by exactly one once the collection is proposed.
        var queueBefore = new GardeLia.Kernel.ReviewQueue(books).PendingCount("PCP");
        Type("Property", "PCP-02");
        Type("Amount", "1,000");
        var save = FindNamed<System.Windows.Controls.Button>(Routed(), "Propose it");
        if (save is not null)
        {
            Press(save);
        }

        // OC-0001 is expected as the first owner collection in the freshly seeded books.
        Check(
            $"saved: OC-0001 waits in the review queue, said where the click was",
            HasText(Routed(), "Collection OC-0001 of 1,000.00 for the owner of PCP-02 went to the review queue")
            && new GardeLia.Kernel.ReviewQueue(books).PendingCount("PCP") == queueBefore + 1, "");
        // The allocation form lives under Banking; it is opened and then cancelled without being
        // saved.
        window.RouteTo(Section.Banking);
        Check("Banking offers Allocate pooled money", FindNamed<System.Windows.Controls.Button>(Routed(), "Allocate pooled money") is not null, "");
        var allocate = FindNamed<System.Windows.Controls.Button>(Routed(), "Allocate pooled money");
        if (allocate is not null)
        {
            Press(allocate);
        }

        Check(
            "it opens the form, saying before the click that the bank balance itself does not change",
            HasText(Routed(), "the bank balance itself does not change")
            && FindNamed<System.Windows.Controls.Button>(Routed(), "Propose the allocation") is not null, "");
        // Back to banking must close the form, which is checked by its intro text going away.
        var cancel = FindNamed<System.Windows.Controls.Button>(Routed(), "Back to banking");
        if (cancel is not null)
        {
            Press(cancel);
        }

        Check("Back to banking closes it, writing nothing", !HasText(Routed(), "the bank balance itself does not change"), "");
    }

    /// <summary>
    /// The net debit posted to an entity's profit-and-loss accounts up to a date.
    /// </summary>
    private static long ProfitAndLossNet(GardeLia.Kernel.BooksFile books, string entityId, DateOnly upTo)
    {
        // Profit-and-loss codes are collected per entity with ordinal matching; the sum is debit
        // minus credit, so expenses add and income subtracts, and no matching line gives 0.
        var pnl = books.GetAccounts(entityId).Where(a => a.Type.IsProfitAndLoss()).Select(a => a.Code).ToHashSet(StringComparer.Ordinal);
        return books
            .GetAllPostedLines()
            .Where(l => l.EntityId == entityId && l.PostingDate <= upTo && pnl.Contains(l.AccountCode))
            .Sum(l => l.Debit.Value - l.Credit.Value);
    }

    /// <summary>
    /// Sums Net over every trial-balance row for account 3100 of the entity; with no such row the
    /// result is 0.
    /// </summary>
    private static long RetainedNet(GardeLia.Kernel.BooksFile books, string entityId)
    {
        return GardeLia.Kernel.Reports.TrialBalanceFor(books, entityId).Rows
            .Where(r => r.AccountCode == "3100")
            .Sum(r => r.Net.Value);
    }
}
