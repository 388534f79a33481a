/*
 * Runs lease accounting end to end against books files in the given directory, and asserts exact
 * wording and figures through Check. LeaseEndingPartMonth enters a lease whose term ends part-way
 * through a month. It follows that lease from the entry form through save, the Leases list, the
 * opened review and the early-termination form. Two control leases run alongside it: one whose
 * part month is rent free, and one ending on a whole month. LeasesRunForward saves three leases,
 * drives the catch-up run into a review queue, confirms every posting, runs again and then hands
 * on to LeasesRunForwardScreens. The small helpers fill form fields, or total amounts, for these
 * scenarios.
 */
using System.Text.Json;
using GardeLia.Banking;
using GardeLia.ContractScan;
using GardeLia.Kernel;
using GardeLia.RealEstate;

namespace GardeLia.Shell;

internal static partial class Gate
{
    private static void LeaseEndingPartMonth(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("A term ending part-way through a month, on the form, the list and the opened lease (D-320):");
        // The books are disposed when the method returns. The queue wraps the same books, so the
        // saves and the termination below file into it, and the later reads see what they stored.
        using var books = LeaseBooks(dir, "d320.books");
        var queue = new ReviewQueue(books, null);
        var entry = NewLease(books, null, "E1");
        // Thirteen whole months from 2026-11-10 reach 2027-12-09, which leaves 2027-12-10 to
        // 2027-12-20, 11 days, as the part month that every check below looks for.
        Header(entry, "L-PART", "2026-11-10", "2027-12-20");
        // Only one payment row is given, with no period typed. The first check expects the form
        // itself to fill that row's period out to the contract's end date.
        Pay(entry, 0, "Commercial rent", "2026-11-10", "PM1", "100000");
        Check("the form takes a term of 13 months and 11 days, and fills the rent payment's period to the contract's end date",
            entry.CanSave && entry.Payments[0].FromText == "2026-11-10" && entry.Payments[0].ToText == "2027-12-20",
            string.Join(" | ", entry.Problems().Select(p => p.Message)) + " " + entry.Payments[0].FromText + ".." + entry.Payments[0].ToText);
        var derived = entry.DerivedSteps;
        const string rowsWhat = "the derived steps are one step, 13 months at 7,127.52, and a row marked part month: 11 days, by days, 2,580.34";
        // Worked total: 13 × 7,127.52 = 92,657.76, and adding the 2,580.34 part month gives the
        // 95,238.10 contracted figure that the preview, the list and the opened lease must all
        // show.
        Check(rowsWhat,
            derived is { Count: 2 }
            && derived[0] is { Step: "1", Months: "13", MonthlyRent: "7,127.52", StepTotal: "92,657.76", IsRentFree: false }
            && derived[1] is { Step: "part month", Months: "11 days", MonthlyRent: "by days", StepTotal: "2,580.34", IsRentFree: false },
            string.Join(" | ", derived.Select(s => $"{s.Step}:{s.Months}@{s.MonthlyRent}={s.StepTotal}")));
        Check("...and the line under them says what the part month row is and how its rent was reached",
            entry.DerivedStepsText.EndsWith(
                "The part month is the 11 days after the last whole month: its rent is those days' share of the rent payment that covers them, worked out by days.", StringComparison.Ordinal),
            entry.DerivedStepsText);
        Check("...the preview reads 13 and 11 days, and contracts 95,238.10: the step and the part month together",
            entry.TotalMonthsText == "13 and 11 days" && entry.ContractedText == "95,238.10",
            entry.TotalMonthsText + " / " + entry.ContractedText);
        // The 14 calendar months run from November 2026 through December 2027. The start on the
        // 10th cuts the first of them and the end on the 20th cuts the last.
        Check("...the recognition line says both ends are part periods, over 14 calendar months",
            entry.RecognitionText == "The term starts and ends part-way through a month, so its 13 months and 11 days touch 14 calendar months: the first and last are part periods, prorated by day.",
            entry.RecognitionText);
        Check("...one rent with a part month is not straight-lined, the form says so, and it warns what the days carry",
            entry.StraightLineText.Contains("no straight-line adjustment", StringComparison.Ordinal)
            && entry.Warnings().Any(w => w == "The term is 13 months and 11 days, so it ends part-way through a month. The last 11 days carry 2,580.34 of the rent, worked out by days."),
            string.Join(" | ", entry.Warnings()));
        // 2026-11-30 is passed as the save's cutoff, so the notice expects exactly one posting due
        // by then to be filed in the queue.
        var saved = entry.Save(books, queue, new DateOnly(2026, 11, 30));
        Check("the save says its months and days: 1 rent step over 13 months and 11 days, and its invoice waits for review",
            saved && (entry.Notice ?? "").StartsWith(
                "Lease L-PART saved: 1 rent step over 13 months and 11 days, 1 cheque in the register. 1 posting due by 2026-11-30 is waiting in the review queue.", StringComparison.Ordinal),
            entry.SaveError ?? entry.Notice ?? "");
        var listed = SurfaceData.BuildLeases(books, "E1", null).Rows.SingleOrDefault(r => r.Id == "L-PART");
        Check("the Leases list's Months cell reads 13 and 11 days, and its Contracted the whole 95,238.10",
            listed is not null && listed.Months == "13 and 11 days" && listed.Contracted == "95,238.10"
            && listed.Steps == "1" && listed.MonthlyRent == "7,127.52",
            listed is null ? "not listed" : $"{listed.Months} / {listed.Contracted} / {listed.Steps} / {listed.MonthlyRent}");
        // The window must include the end date itself and drop the lease from the day after.
        // 2027-12-21 is the first date that must not list it.
        Check("...the list's window runs its term to the contract's end date: listed from 2027-12-10 and 2027-12-20, not from 2027-12-21",
            Listed(new DateOnly(2027, 12, 10)) && Listed(new DateOnly(2027, 12, 20)) && !Listed(new DateOnly(2027, 12, 21)), "");
        const string latestEnd = "...and the latest lease end the list opens on is the contract's end date";
        Check(latestEnd,
            books.LatestLeaseEnd("E1") == new DateOnly(2027, 12, 20), $"{books.LatestLeaseEnd("E1")}");
        var opened = LeaseReviewVm.Build(books, "E1", "L-PART");
        Check("the opened lease gives its term to the contract's end date, in months and days",
            opened is not null && opened.Term == "2026-11-10 to 2027-12-20 (13 months and 11 days)" && opened.ContractedText == "95,238.10",
            opened?.Term ?? "did not open");
        const string rows = "...its steps carry the part month row, and its schedule fourteen rows, the last 1 to 20 December, footed to the contract";
        // The 406 days are 21 in November 2026, 365 from December 2026 through November 2027, and
        // 20 in December 2027. That last row, 1 to 20 December, is the part period, and its cash
        // rent is 4,718.60.
        Check(rows,
            opened is not null && opened.Steps is [{ Step: "1" }, { Step: "part month", Months: "11 days", StepTotal: "2,580.34" }]
            && opened.Schedule.Count == 14 && opened.Schedule[^1] is { Period: "2027-12-01 to 2027-12-20", Days: "20", CashRent: "4,718.60",
                IsPartPeriod: true }
            && opened.ScheduleTotal is { Days: "406", CashRent: "95,238.10", Recognised: "95,238.10" }
            && opened.TieNote == "Recognition ties to contracted consideration exactly (95,238.10).",
            opened is null ? "" : $"{opened.Schedule.Count} rows, last {opened.Schedule[^1].Period} {opened.Schedule[^1].CashRent}; {opened.TieNote}");
        Check("...and its recognition note says the days, and that both ends are part periods",
            opened?.RecognitionNote == "14 calendar months for a term of 13 months and 11 days; the first and last are part periods, prorated by day.",
            opened?.RecognitionNote ?? "");
        // The as-of date is the day after the term ends, so both termination attempts are made
        // once the whole term has run.
        var asOf = new DateOnly(2027, 12, 21);
        var viaForm = Form(books, RegisterForm.Termination, asOf,
            ("Lease", "L-PART"), ("Last day", "2027-12-20"));
        const string refusal = "End a lease early refuses its contract's end date as not early, naming it, and offers the lease as running to it";
        Check(refusal,
            viaForm.Save(queue) is null && viaForm.Refusals.Any(r => r.Contains("runs to 2027-12-20, so ending it then is not early", StringComparison.Ordinal))
            && viaForm.Fields[0].Choices.Any(c => c.Code == "L-PART" && c.Name.EndsWith("to 2027-12-20", StringComparison.Ordinal)),
            string.Join(" ", viaForm.Refusals));
        // 2027-12-15 falls inside the 11-day part month, so this one is accepted. The check then
        // reads the lease back from the books to confirm that TerminatedOn was stored.
        var due = Form(books, RegisterForm.Termination, asOf,
            ("Lease", "L-PART"), ("Last day", "2027-12-15"));
        const string due1 = "...and takes a last day inside its part month";
        var saved1 = due.Save(queue);
        Check(due1,
            saved1 is not null && saved1.Contains("Lease L-PART ends on 2027-12-15", StringComparison.Ordinal)
            && books.GetLeases("E1").Single(l => l.Id == "L-PART").TerminatedOn == new DateOnly(2027, 12, 15),
            string.Join(" ", due.Refusals));
        // This lease splits its term by typed periods. The first row covers 2026-01-01 to
        // 2026-11-30, and the second is a zero amount over 2026-12-01 to 2026-12-20. That makes
        // those 20 days rent free rather than a by-days share of rent.
        var free = NewLease(books, null, "E1");
        Header(free, "L-PART-FREE", "2026-01-01", "2026-12-20");
        Pay(free, 0, "Commercial rent", "2026-01-01", "PF1", "115500");
        Pay(free, 1, "Commercial rent", "2026-12-01", "", "0");
        // Period must come after Pay for the same row index, because it overwrites the dates on a
        // row Pay has already created.
        Period(free, 0, "2026-01-01", "2026-11-30");
        Period(free, 1, "2026-12-01", "2026-12-20");
        var freeDerived = free.DerivedSteps;
        const string freeParts = "a rent-free part month is a rent row at 0 for those days: 11 months at 10,000.00, then a part month of 20 days, rent free";
        Check(freeParts,
            free.CanSave && freeDerived is { Count: 2 }
            && freeDerived[0] is { Step: "1", Months: "11", MonthlyRent: "10,000.00" }
            && freeDerived[1] is { Step: "part month", Months: "20 days", MonthlyRent: "rent free", StepTotal: "", IsRentFree: true }
            && free.DerivedStepsText.EndsWith("The part month is the 20 days after the last whole month: rent free.", StringComparison.Ordinal),
            string.Join(" | ", free.Problems().Select(p => p.Message)) + " " + string.Join(" | ", freeDerived.Select(s => $"{s.Step}:{s.Months}@{s.MonthlyRent}={s.StepTotal}")));
        // Starting on the 1st leaves only December 2026 cut, so there are 12 calendar months with
        // a single part period, unlike L-PART's two.
        Check("...from the 1st only the last calendar month is a part period, and the form says so",
            free.RecognitionText == "The term ends part-way through a month, so its 11 months and 20 days touch 12 calendar months: the last is a part period, prorated by day.",
            free.RecognitionText);
        Check("...and rent-free days are a rent-free period: the lease is straight-lined, and the warning says the days are rent free",
            free.StraightLineText.Contains("it is straight-lined", StringComparison.Ordinal)
            && free.Warnings().Any(w => w.EndsWith("The last 20 days are rent free.", StringComparison.Ordinal)),
            free.StraightLineText + " | " + string.Join(" | ", free.Warnings()));
        Check("...it saves, and opens saying only its last month is a part period",
            free.Save(books, queue, new DateOnly(2026, 1, 31))
            && LeaseReviewVm.Build(books, "E1", "L-PART-FREE")?.RecognitionNote == "12 calendar months for a term of 11 months and 20 days; the last is a part period, prorated by day.",
            free.SaveError ?? LeaseReviewVm.Build(books, "E1", "L-PART-FREE")?.RecognitionNote ?? "");
        // Control: 2026-11-10 plus 13 months ends exactly on 2027-12-09, so no part month appears.
        // The recognition line still names two part periods, because the term starts mid-month.
        var whole = NewLease(books, null, "E1");
        Header(whole, "L-WHOLE", "2026-11-10", "2027-12-09");
        Pay(whole, 0, "Commercial rent", "2026-11-10", "PW1", "100000");
        const string wholeMonth = "control: the same lease ending 2027-12-09 has no part month anywhere: 13 months, one step, the words it had before";
        Check(wholeMonth,
            whole.Build() is { Stub: null } && whole.TotalMonthsText == "13"
            && whole.DerivedSteps.All(s => s.Step != "part month") && !whole.DerivedStepsText.Contains("part month", StringComparison.Ordinal)
            && whole.RecognitionText == "The term starts mid-month, so its 13 months touch 14 calendar months: the first and last are part periods, prorated by day."
            && LeaseEntryVm.StepsInWords(whole.Build()!).EndsWith("over 13 months", StringComparison.Ordinal),
            whole.TotalMonthsText + " | " + whole.RecognitionText);

        // Asks the lease query for L-PART with a window starting at the given date, and reports
        // whether that id comes back among the rows. The total is required by the out parameter
        // and is not read.
        bool Listed(DateOnly from)
        {
            Fils total = default;
            return books.QueryLeases("E1",
                new HistoryCriteria(from, null, null, null, null, "L-PART", null, 0, int.MaxValue), out total).Rows.Any(r => r.Id == "L-PART");
        }
    }

    /// <summary>
    /// Fills the header fields every scenario shares: the fixed property P-TOWER, a tenant name
    /// built from the id, and the commercial standard type. A caller that needs another type sets
    /// it afterwards, as L-C does.
    /// </summary>
    private static void Header(LeaseEntryVm e, string id, string start, string end)
    {
        e.LeaseId = id;
        e.PropertyId = "P-TOWER";
        e.TenantName = "Tenant " + id;
        e.LeaseType = LeaseType.CommercialStandard;
        e.StartDateText = start;
        e.EndDateText = end;
    }

    /// <summary>a period row typed as above</summary>
    private static void Period(LeaseEntryVm e, int row, string from, string to)
    {
        // Both ends of an existing payment row are overwritten, so the row at that index must
        // already exist from an earlier Pay.
        e.Payments[row].FromText = from;
        e.Payments[row].ToText = to;
    }

    /// <summary>
    /// When the derivation produced no lease, this returns its problems' messages joined with " |
    /// ". Otherwise it returns each segment's step words joined with " + ".
    /// </summary>
    private static string Steps(ScheduleDerivation d) => d.Lease is null
        ? string.Join(" | ", d.Problems.Select(p => p.Message))
        : string.Join(" + ", d.Lease.Segments.Select(PaymentSchedule.StepWords));

    /// <summary>the cash rent of the straight-line months that land in [from, to]</summary>
    private static Fils CashOver(Lease lease, DateOnly from, DateOnly to)
        => StraightLineEngine.Generate(lease)
            .Where(m => m.From >= from && m.To <= to).Aggregate(Fils.Zero, (a, m) => a + m.CashRent);

    /// <summary>
    /// Gives the net debit balance: debit minus credit summed over every posted line on the
    /// account. An account carrying a credit balance comes back negative.
    /// </summary>
    private static Fils Balance(BooksFile books, string account)
        => books.GetAllPostedLines().Where(l => l.AccountCode == account)
            .Aggregate(Fils.Zero, (a, l) => a + l.Debit - l.Credit);


    private static void LeasesRunForward(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("Run lease accounting: every lease run forward into the review queue (D-233):");
        using var books = LeaseBooks(dir, "d232.books");
        var queue = new ReviewQueue(books, null);
        // The save date doubles as the cutoff. Anything due on or before it is filed into the
        // queue by the save itself.
        var saved = new DateOnly(2026, 2, 28);

        var annual = NewLease(books, null, "E1");
        // L-A is a flat lease starting mid-month, with four quarterly cheques of 31500 on 15
        // March, June, September and December 2026.
        Header(annual, "L-A", "2026-03-15", "2027-03-14");
        for (var m = 0; m < 4; m++)
        {
            Pay(annual, m, "Commercial rent", new DateOnly(2026, 3, 15).AddMonths(3 * m).ToString("yyyy-MM-dd"),
                $"A{m + 1}", "31500");
        }

        var six = NewLease(books, null, "E1");
        // L-B has eight quarterly cheques from 1 January 2026: 31500 for the first four and 33075
        // for the rest. It is the only stepped lease, and the straight-lining checks depend on
        // that.
        Header(six, "L-B", "2026-01-01", "2027-12-31");
        for (var m = 0; m < 8; m++)
        {
            Pay(six, m, "Commercial rent", new DateOnly(2026, 1, 1).AddMonths(3 * m).ToString("yyyy-MM-dd"),
                $"B{m + 1}", m < 4 ? "31500" : "33075");
        }

        // an annual charge with a period: ten months of it still to be released on 2026-02-28
        Pay(six, 8, "service_charge", "2026-01-01", "", "12600");
        // The service charge covers all of 2026. January and February have ended by the save date,
        // and the other ten months have not.
        Period(six, 8, "2026-01-01", "2026-12-31");

        var six2 = NewLease(books, null, "E1");
        // L-C is residential exempt, with four quarterly cheques of 21250 starting 10 February
        // 2026.
        Header(six2, "L-C", "2026-02-10", "2027-02-09");
        six2.LeaseType = LeaseType.ResidentialExempt;
        for (var m = 0; m < 4; m++)
        {
            Pay(six2, m, "rent_residential", new DateOnly(2026, 2, 10).AddMonths(3 * m).ToString("yyyy-MM-dd"),
                $"C{m + 1}", "21250");
        }

        // The non-short-circuit & makes all three Save calls run even if an earlier one fails, so
        // that each lease's SaveError can still be reported.
        var savedAll = annual.Save(books, queue, saved) & six.Save(books, queue, saved) & six2.Save(books, queue, saved);
        // Both this list and the expected one are ordered, so the comparison does not depend on
        // the order in which the queue returns items.
        var firstRun = queue.Pending("E1").Select(i => i.Draft.DocNo).Order().ToList();

        // Due by 2026-02-28: cheques B1 (1 January) and C1 (10 February), the service charge
        // invoice, and the releases for January and February. A1 is not due until 15 March.
        Check("three leases saved on 2026-02-28 through the form, which files what is due that day: B1, C1, the service charge and its two months ended",
            savedAll && firstRun.SequenceEqual(new[] { "INV-B1", "INV-C1", "INV-L-B-C00", "DEF-service_charge-L-B-000",
                "DEF-service_charge-L-B-001" }.Order()),
            ((annual.SaveError ?? six.SaveError ?? six2.SaveError) ?? "") + " | " + string.Join(", ", firstRun));
        Check("...and NOT the service charge's ten months still to come (D-233: a release is due once its month is over)",
            queue.Pending("E1").All(i => i.Draft.PostingDate <= saved), "");

        var asOf = new DateOnly(2026, 4, 30);
        Check("Home counts what has fallen due by 2026-04-30 and is not yet proposed: 17",
            LeaseCatchUpVm.Behind(books, "E1", asOf) == 17, $"{LeaseCatchUpVm.Behind(books, "E1", asOf)}");
        var words = LeaseCatchUpVm.Describe(books, "E1", "2026-04-30", "yyyy-MM-dd", asOf);
        Check("before the click: what it will do, up to which date, that nothing posts, and that it has not run",
            words.Contains("up to 2026-04-30", StringComparison.Ordinal)
            && words.Contains("Nothing is posted until you confirm", StringComparison.Ordinal)
            && words.Contains("Not run on these books yet", StringComparison.Ordinal), words);
        Check("[L14] ...and says why recognition is dated the 1st: of the month it covers, proposed once it has ended",
            words.Contains("Each month's rent recognition is dated the 1st of the month it covers, and is proposed once that month has ended.",
                StringComparison.Ordinal), words);
        var bad = LeaseCatchUpVm.Describe(books, "E1", "30/04", "yyyy-MM-dd", asOf);
        const string badWhat = "[L12] ...and a date that does not read is refused by the run, said once: the line above only asks for the date";
        // The refused run must file nothing, which leaves the queue at the five items the saves
        // filed.
        Check(badWhat,
            !bad.Contains("is not a date", StringComparison.Ordinal) && bad.StartsWith("Type the date", StringComparison.Ordinal)
            && LeaseCatchUpVm.Run(books, queue, "E1", "30/04", "yyyy-MM-dd", asOf) is (false, var refusal)
            && refusal.Contains("is not a date", StringComparison.Ordinal)
            && queue.PendingCount("E1") == 5,
            bad);
        // The 17 break down as follows. Cheques: A1 (15 March) and B2 (1 April); C2 on 10 May is
        // not yet due. Months recognised: 2 for L-A (March, April), 4 for L-B (January to April)
        // and 3 for L-C (February to April), making 9. Straight-lining: 4, January to April, on
        // L-B. Releases: 2, March and April. Five plus 17 gives 22, and the distinct count shows
        // that no document number and date repeats.
        var first = LeaseCatchUpVm.Run(books, queue, "E1", "2026-04-30", "yyyy-MM-dd", asOf);
        Check("the run to 2026-04-30 proposes 17 more, by kind, and none of the five the save filed",
            first.OK && first.Message.StartsWith(
                "17 postings up to 2026-04-30 went to the review queue: 2 rent cheques invoiced, 9 months of rent recognised, 4 straight-lining entries and 2 months of deferred charges released.",
                StringComparison.Ordinal) && queue.PendingCount("E1") == 22
            && queue.Pending("E1").Select(i => (i.Draft.DocNo, i.Draft.PostingDate)).Distinct().Count() == 22, first.Message);
        Check("...straight-lining only on the stepped lease, never on the flat mid-month ones (D-99(a), D-230(h))",
            queue.Pending("E1").Where(i => i.Draft.SourceType == "straight_lining").All(i => i.Draft.DocNo.StartsWith("SL-L-B-", StringComparison.Ordinal))
            && queue.Pending("E1").Count(i => i.Draft.SourceType == "straight_lining") == 4, "");
        Check("...and the Home count goes to nil", LeaseCatchUpVm.Behind(books, "E1", asOf) == 0, "");
        // A second run to the same date must find that everything due is already in the queue.
        var again = LeaseCatchUpVm.Run(books, queue, "E1", "2026-04-30", "yyyy-MM-dd", asOf);
        Check("clicking again says nothing was due, and files nothing",
            again.OK && again.Message.StartsWith("Nothing was due up to 2026-04-30", StringComparison.Ordinal)
            && queue.PendingCount("E1") == 22, again.Message);
        Check("[L11] an outcome that filed postings offers the way to the review queue; one that filed nothing does not",
            LeaseCatchUpVm.WentToQueue(first.Message) && !LeaseCatchUpVm.WentToQueue(again.Message),
            again.Message);

        // Posting everything clears the queue, so the next run can only propose what fell due
        // after 2026-04-30.
        var posted = queue.AcceptAll("E1");
        Check("a reviewer confirms all 22 and every one posts",
            posted.Count == 22 && posted.All(r => r.Posted),
            string.Join(" | ", posted.Where(r => !r.Posted).Select(r => r.Message)));

        var asOf2 = new DateOnly(2026, 7, 31);
        // The 18 break down as follows. Cheques: C2 (10 May), A2 (15 June) and B3 (1 July).
        // Recognition: May to July for three leases, making 9. Straight-lining: 3 on L-B.
        // Releases: 3 for the service charge.
        var second = LeaseCatchUpVm.Run(books, queue, "E1", "2026-07-31", "yyyy-MM-dd", asOf2);
        Check("after approval, a run to 2026-07-31 proposes only what fell due since: 3 cheques, 9 months, 3 straight-lining, 3 releases",
            second.Message.StartsWith(
                "18 postings up to 2026-07-31 went to the review queue: 3 rent cheques invoiced, 9 months of rent recognised, 3 straight-lining entries and 3 months of deferred charges released.",
                StringComparison.Ordinal), second.Message);
        Check("...and the words before the next click say when it last ran",
            LeaseCatchUpVm.Describe(books, "E1", "2026-07-31", "yyyy-MM-dd", asOf2).Contains("Last run up to 2026-07-31", StringComparison.Ordinal),
            "");

        // The screen scenarios continue in the same directory once these checks have run.
        LeasesRunForwardScreens(dir);
    }


}
