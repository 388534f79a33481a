using GardeLia.Kernel;
using GardeLia.RealEstate;

namespace GardeLia.Shell;

internal static partial class Gate
{

    // A lease is entered by hand, as its payment schedule.
    //
    // The checks cover amounts, dates read in the order the user chose (a date that could be read either way is refused rather than
    // guessed), the preview of the schedule and the rent steps derived from it, the problems list, and what saving writes.

    private static void LeaseEntryForm(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("Entering a lease by hand, as its payment schedule (PRD W3, D-230(a)):");

        using var books = LeaseBooks(dir, "lease-entry.books");

        // Amounts. A rent-free month is NIL and that is an amount, and a typo'd cell parses as nothing rather than as zero.
        const string amounts = "an amount parses, and a rent-free nil is an amount";
        Check(amounts,
            LeaseEntryVm.ParseAmount("31500") == Fils.FromMajor(31_500m) && LeaseEntryVm.ParseAmount("0") == Fils.Zero,
            "");
        const string garbled = "a typo where an amount goes is refused, never read as nil";
        // The letter O in place of zeros must give null, so a typo is never booked as a nil month.
        Check(garbled, LeaseEntryVm.ParseAmount("31,5OO") is null, "");

        // Dates: ISO by default, and the order the user chose.
        var inIso = NewLease(books, null, "E1");
        Check("a date reads in ISO, which is the default",
            inIso.ParseDate("2026-03-15") == new DateOnly(2026, 3, 15), "");

        var dayFirst = NewLease(books, "dd/MM/yyyy", "E1");
        Check("...and in the order the user chose",
            dayFirst.ParseDate("15/03/2026") == new DateOnly(2026, 3, 15), "");
        const string ambiguous = "a month-first date under a day-first setting is REFUSED, never guessed";
        // Under dd/MM/yyyy, a month of 15 cannot be read, so the form refuses it and does not swap
        // day and month.
        Check(ambiguous, dayFirst.ParseDate("03/15/2026") is null, "");
        const string iso = "ISO is still read under any setting, because it cannot be ambiguous";
        Check(iso, dayFirst.ParseDate("2026-03-15") == new DateOnly(2026, 3, 15), "");

        // The preview, for a lease that starts mid-month: the recognition line says it spans thirteen calendar months with part
        // periods, and that is said there rather than in Warnings().
        var flat = NewLease(books, null, "E1");
        Check("nothing is previewed until the form describes a lease", flat.Build() is null && flat.TotalMonthsText.Length == 0, "");

        flat.LeaseId = "L-1";
        flat.PropertyId = "P-TOWER";
        flat.TenantName = "Falcon Trading DMCC";
        flat.LeaseType = LeaseType.CommercialStandard;
        flat.StartDateText = "2026-03-15";
        flat.EndDateText = "2027-03-14";                           // twelve months from mid-month: thirteen calendar months

        Pay(flat, 0, "Commercial rent", "2026-03-15", "100201", "50400");

        // A new row starts as the one above - the charge and the amount.
        flat.AddPayment();
        // The amount comes back formatted with thousands separators, and the charge as its
        // resolved code rather than the label typed into row 0.
        Check("a new payment starts as a copy of the one above, the charge and the amount",
            flat.Payments[1].ChargeCode == "rent_commercial" && flat.Payments[1].AmountText == "50,400.00",
            $"{flat.Payments[1].ChargeCode} {flat.Payments[1].AmountText}");
        flat.Payments[1].DueText = "2026-09-15";
        flat.Payments[1].ChequeText = "100202";
        // Passing overwrite: false lets the pre-fill write only periods it filled itself. The
        // hand-typed-period check below depends on that.
        flat.FillPeriods(overwrite: false);

        // Two rent rows over a twelve-month term give six months each. Each period runs from its
        // start to the day before the next one, so a mid-month start ends on the 14th.
        Check("each rent payment's period is pre-filled by splitting the term evenly, in whole months, in date order",
            flat.Payments[0].FromText == "2026-03-15" && flat.Payments[0].ToText == "2026-09-14"
                && flat.Payments[1].FromText == "2026-09-15" && flat.Payments[1].ToText == "2027-03-14",
            string.Join(" | ", flat.Payments.Select(p => $"{p.FromText}..{p.ToText}")));

        // Each 50,400 cheque is 48,000 net of VAT (50,400 / 1.05), and two rent rows give 96,000.
        // Charge rows added later must not change this figure.
        Check("contracted consideration is the schedule's rent net of VAT, not what the cheques total",
            flat.ContractedText == "96,000.00", flat.ContractedText);
        Check("the term is twelve months", flat.TotalMonthsText == "12", flat.TotalMonthsText);

        const string flatOne = "a flat schedule derives one rent step, at the monthly rent net of VAT";
        var flatSteps = flat.DerivedSteps;
        // 96,000 over twelve months is 8,000 a month. One step means both cheques net to the same
        // monthly rent.
        Check(flatOne,
            flatSteps is not null && flatSteps.Count == 1
                && flatSteps[0] is { Months: "12", MonthlyRent: "8,000.00" },
            string.Join(" | ", flat.DerivedSteps.Select(s => $"{s.Months}@{s.MonthlyRent}")));
        Check("a mid-month term is previewed as thirteen calendar months with part periods",
            flat.RecognitionText.Contains("13 calendar months", StringComparison.Ordinal)
            && flat.RecognitionText.Contains("part periods", StringComparison.Ordinal),
            flat.RecognitionText);
        Check("a flat lease says there will be no straight-line adjustment (D-99(a))",
            flat.StraightLineText.Contains("no straight-line adjustment", StringComparison.Ordinal),
            flat.StraightLineText);
        Check("...and the lease not starting on the first is explained once, in the recognition line, not hidden",
            flat.RecognitionText.Contains("prorated by day", StringComparison.Ordinal)
            && !flat.Warnings().Any(w => w.Contains("prorated by day", StringComparison.Ordinal)),
            "");

        // A stepped schedule: the second cheque is higher, so the rent step is read off IT.
        flat.Payments[1].AmountText = "55440";                     // 52,800 net of VAT: 8,800 a month for the second six months
        const string stepped = "a schedule whose second cheque is higher derives two steps";
        var steppedSteps = flat.DerivedSteps;
        Check(stepped,
            steppedSteps is not null && steppedSteps.Count == 2
                && steppedSteps[0] is { Months: "6", MonthlyRent: "8,000.00" }
                && steppedSteps[1] is { Months: "6", MonthlyRent: "8,800.00" },
            string.Join(" | ", flat.DerivedSteps.Select(s => $"{s.Months}@{s.MonthlyRent}")));
        Check("...and is straight-lined", flat.StraightLineText.Contains("straight-lined", StringComparison.Ordinal), flat.StraightLineText);
        Check("...and the steps GardeLia derived say how they were reached",
            flat.DerivedStepsText.Contains("less its VAT", StringComparison.Ordinal), flat.DerivedStepsText);

        // The problems list, built up field by field.
        var empty = NewLease(books, null, "E1");
        Check("an empty form cannot save and says the first thing wrong",
            !empty.CanSave && empty.Problems()[0].Message.Contains("identifier", StringComparison.OrdinalIgnoreCase), "");

        empty.LeaseId = "L-X";
        empty.PropertyId = "P-GHOST";
        empty.TenantName = "Someone";
        empty.StartDateText = "2026-01-01";
        empty.EndDateText = "2026-12-31";
        Check("a property that does not exist is caught at the field",
            empty.Problems().Any(p => p.Field == "PropertyId" && p.Message.Contains("P-GHOST", StringComparison.Ordinal)), "");

        empty.PropertyId = "P-TOWER";
        Check("a lease with no payments is refused, and the message names the rent charge to use",
            empty.Problems().Any(p => p.Part == LeasePart.Payment && p.Message.Contains("Commercial rent", StringComparison.Ordinal)),
            string.Join(" | ", empty.Problems().Select(p => p.Message)));

        empty.EndDateText = "";
        Check("a lease with no end date is refused at its field, saying it wants the last day",
            empty.Problems().Any(p => p.Field == "EndDateText" && p.Message.Contains("last day", StringComparison.Ordinal)), "");

        empty.StartDateText = "next Tuesday";
        // Build must return null here too, so an unreadable start cannot reach a saved lease with
        // some other date.
        Check("a start date the form cannot read is refused rather than defaulted to today",
            empty.Problems().Any(p => p.Field == "StartDateText") && empty.Build() is null, "");

        // And the charge half, against a payment that is not rent: it covers the whole term unless told otherwise, because its period IS
        // its deferral basis.
        flat.AddPayment();
        // Row 2 sits after the two rent rows and is typed by name in lower case. The resolve check
        // below proves the name lookup maps it to its code and label.
        Pay(flat, 2, "service charge", "2026-03-15", "", "12600");
        // A row that is not rent gets the whole term as its period, not a share of it, because
        // that period is what its deferral runs over.
        flat.FillPeriods(overwrite: false);
        Check("a payment that is not rent covers the whole term unless told otherwise, because its period IS its deferral basis",
            flat.Payments[2].FromText == "2026-03-15" && flat.Payments[2].ToText == "2027-03-14",
            $"{flat.Payments[2].FromText} to {flat.Payments[2].ToText}");
        Check("the charge resolves as it is typed, by its name, with the treatment it carries",
            flat.Payments[2].ChargeCode == "service_charge" && flat.Payments[2].Label == "Service charge"
                && flat.Payments[2].Treatment.Contains("standard", StringComparison.OrdinalIgnoreCase),
            $"{flat.Payments[2].ChargeCode}/{flat.Payments[2].Treatment}");
        Check("a charge that names nothing resolves to nothing rather than to a default",
            NothingResolves(flat, 2), "");
        // The count is every non-rent code plus exactly one rent code, so any second rent code
        // offered would break the count.
        Check("the picker offers this lease's rent first, then every charge that is not rent, and no other rent",
            flat.SelectableChargeCodes.Count == books.GetChargeCodes("E1").Count(c => !c.IsRent) + 1
                && flat.SelectableChargeCodes[0].Code == "rent_commercial"
                && flat.SelectableChargeCodes.Skip(1).All(c => !c.IsRent),
            $"{flat.SelectableChargeCodes.Count}");

        var wrongType = Filled(books, "L-WRONG");
        // Row 0 is commercial rent on a commercial lease. Swapping in a residential rent code and
        // re-resolving makes the type mismatch the only fault.
        wrongType.Payments[0].ChargeCode = "rent_residential";
        wrongType.ResolveCharge(0);
        Check("a rent of another lease type is refused by the form, and says the two fixes",
            wrongType.Problems().Any(p => p.Part == LeasePart.Payment && p.Message.Contains("change the lease type", StringComparison.Ordinal)),
            string.Join(" | ", wrongType.Problems().Select(p => p.Message)));

        // The kernel refuses a rent charge line from any caller, and the refusal names the rent code; a charge line that is not rent
        // goes through, and is the only one the lease then carries.
        {
            // The lease goes in through the kernel directly, not the form, so the refusal below is
            // the kernel's own and not form validation.
            books.AddLease(ReMasters.ToMaster(new Lease("L-CTL", "E1", "P-TOWER", "T", LeaseType.CommercialStandard,
                new DateOnly(2026, 1, 1), [new RentSegment(12, Fils.FromMajor(5_000m))])));

            const string mustSay = "rent code";
            Check("...and by the KERNEL, which refuses a rent charge line from any caller",
                RefusesOnly(() => books.SetLeaseChargeLines("E1", "L-CTL",
                        [new LeaseChargeLineMaster("L-CTL", 0, "rent_commercial", Fils.FromMajor(5_000m), new DateOnly(2026, 1, 1), new DateOnly(2026, 12, 31))]),
                    mustSay,
                    () => books.SetLeaseChargeLines("E1", "L-CTL",
                        [new LeaseChargeLineMaster("L-CTL", 0, "service_charge", Fils.FromMajor(5_000m), new DateOnly(2026, 1, 1), new DateOnly(2026, 12, 31))])),
                "");
            // Two reads are needed here. A count of one alone would also pass if the rent line had
            // been written and the service line dropped.
            Check("...and the refused line wrote nothing: the lease still carries only the one that was allowed",
                books.GetLeaseChargeLines("L-CTL").Count == 1
                && books.GetLeaseChargeLines("L-CTL")[0].ChargeCode == "service_charge", "");
        }

        // A fee of nil, and a period that ends before it starts.
        var fee = Filled(books, "L-NIL");
        fee.AddPayment();
        Pay(fee, 1, "admin_fee", "2026-01-01", "", "0");
        // An amount of zero parses as an amount, so this refusal is a rule about charge rows, not
        // a parse failure.
        Check("a fee of nil is refused: it is not a payment, it is a row to remove",
            fee.Problems().Any(p => p.Message.Contains("not a payment", StringComparison.Ordinal)),
            string.Join(" | ", fee.Problems().Select(p => p.Message)));

        fee.Payments[1].AmountText = "500";
        fee.Payments[1].FromText = "2026-02-01";
        fee.Payments[1].ToText = "2026-01-31";
        Check("a period ending before it starts is refused",
            fee.Problems().Any(p => p.Message.Contains("before it starts", StringComparison.Ordinal)), "");

        // A PERIOD THE USER TYPED BY HAND IS THEIRS: the pre-fill leaves it alone.
        fee.Payments[1].ToText = "2026-12-31";
        // Once ToText is edited by hand the row stops counting as pre-filled. Re-running the fill
        // must then keep both ends as typed.
        Check("...and a period typed by hand is the user's: the pre-fill leaves it alone",
            !fee.Payments[1].PeriodIsFilled && Refilled(fee, 1) == "2026-02-01..2026-12-31",
            Refilled(fee, 1));

        // A property with no emirate warns, and does not stop the save.
        var noEmirate = Filled(books, "L-2");
        noEmirate.PropertyId = "P-NOWHERE";
        // A missing emirate is a warning, not a problem, so CanSave must stay true. The detail
        // text lists Problems to show what blocked it if not.
        Check("a property with no emirate WARNS that the lease will not post, and still saves",
            noEmirate.Warnings().Any(w => w.Contains("emirate", StringComparison.Ordinal)) && noEmirate.CanSave,
            string.Join(" | ", noEmirate.Problems().Select(p => p.Message)));

        // A deferring charge whose period sits inside one calendar month.
        var singleMonth = Filled(books, "L-3");
        singleMonth.AddPayment();
        // 1,260 gross is 1,200 net. FromText and ToText are then set by hand to fit February,
        // overriding the pre-filled term.
        Pay(singleMonth, 1, "service_charge", "2026-02-01", "", "1260");
        singleMonth.Payments[1].FromText = "2026-02-01";
        singleMonth.Payments[1].ToText = "2026-02-28";
        Check("a deferring charge inside one calendar month is flagged as releasing in one month",
            singleMonth.Warnings().Any(w => w.Contains("single month", StringComparison.Ordinal)),
            string.Join(" | ", singleMonth.Warnings()));

        // Save reads the flat form as last changed: stepped second cheque, plus the service charge
        // row.
        Check("the lease is ready to save", flat.CanSave, flat.Problems().FirstOrDefault()?.Message ?? "");
        const string ok = "saving writes the lease, its cheques and its charge line";
        Check(ok, flat.Save(books), flat.SaveError ?? "");

        var saved = books.GetLeases("E1").SingleOrDefault(l => l.Id == "L-1");
        const string start = "...and the REAL start date is what was typed, to the day (schema v6)";
        // The stored start must be the 15th as typed, not rounded to the start of the month.
        Check(start, saved is not null && saved.StartDate == new DateOnly(2026, 3, 15),
            saved?.StartDate.ToString() ?? "absent");
        Check("...with the rent steps GardeLia derived, in order",
            saved is not null
                && saved.Segments.Count == 2
                && saved.Segments[0] == new LeaseSegment(6, Fils.FromMajor(8_000m))
                && saved.Segments[1] == new LeaseSegment(6, Fils.FromMajor(8_800m)),
            saved is null ? "" : string.Join(" | ", saved.Segments));

        var cheques = books.GetPdcs("E1").Where(p => p.LeaseId == "L-1").OrderBy(p => p.DueDate).ToList();
        // Only rent rows become cheques. The service charge row had no cheque number and is not
        // among them.
        Check("...two cheques in the register, by number, gross as typed and net of VAT, each with the period it pays for",
            cheques.Count == 2
                && cheques[0].ChequeNo == "100201"
                && cheques[0].GrossAmount == Fils.FromMajor(50_400m) && cheques[0].NetAmount == Fils.FromMajor(48_000m)
                && cheques[0].CoveredFrom == new DateOnly(2026, 3, 15) && cheques[0].CoveredTo == new DateOnly(2026, 9, 14)
                && cheques[1].ChequeNo == "100202" && cheques[1].NetAmount == Fils.FromMajor(52_800m)
                && cheques[1].State == "OnHand",
            string.Join(" | ", cheques.Select(c => $"{c.ChequeNo} {c.GrossAmount}/{c.NetAmount} {c.CoveredFrom}..{c.CoveredTo}")));

        var lines = books.GetLeaseChargeLines("L-1");
        // 12,600 gross is 12,000 net of VAT. The treatment is not stored on the line, because it
        // is read from the code.
        Check("...and the charge line, naming a code, net of VAT and carrying no treatment",
            lines.Count == 1 && lines[0].ChargeCode == "service_charge" && lines[0].Amount == Fils.FromMajor(12_000m),
            "");

        // A lease id already in the books is REFUSED, and the message says WHY - this is the renewal path.
        var dup = Filled(books, "L-1");
        // L-1 now exists because of the save above, so this check depends on the save having
        // succeeded.
        Check("a lease id already in the books is refused, and the message says a renewal is a new lease",
            dup.Problems().Any(p => p.Message.Contains("predecessor", StringComparison.Ordinal)), "");

        dup.LeaseId = "L-RENEWAL";
        dup.PredecessorLeaseId = "L-NOT-A-LEASE";
        Check("a renewal of a lease that does not exist is refused",
            dup.Problems().Any(p => p.Field == "PredecessorLeaseId"), "");
        // This predecessor is real, and a new id with a real predecessor is the accepted renewal
        // path.
        dup.PredecessorLeaseId = "L-1";
        Check("a renewal of a real lease is accepted", dup.CanSave, dup.Problems().FirstOrDefault()?.Message ?? "");

        dup.StartNext();
        const string startNext = "starting the next lease clears the identity and the schedule but keeps the property and the type";
        Check(startNext,
            dup.LeaseId.Length == 0 && dup.Payments.All(p => p.IsBlank) && dup.PropertyId == "P-TOWER"
                && dup.LeaseType == LeaseType.CommercialStandard, "");
    }

    /// <summary>Sets one schedule row as a person editing would, then lets the form settle it: the charge resolves, and the unfilled
    /// periods follow the schedule.</summary>
    internal static void Pay(LeaseEntryVm e, int row, string charge, string due, string cheque, string amount)
    {
        while (e.Payments.Count <= row) e.Payments.Add(new PaymentEntryVm());
        // Earlier rows are padded with blank entries so that any row index can be set.
        var p = e.Payments[row];
        p.ChargeText = charge;
        p.DueText = due;
        p.ChequeText = cheque;
        p.AmountText = amount;

        // The charge is resolved before the periods are filled, because the fill treats rent and
        // non-rent rows differently.
        e.ResolveCharge(row);
        e.FillPeriods(overwrite: false);
    }

    /// <summary>A schedule that is already complete, so a test can change ONE thing and watch the check it was meant to make.</summary>
    private static LeaseEntryVm Filled(BooksFile books, string id)
    {
        var e = NewLease(books, null, "E1");
        e.LeaseId = id;
        e.PropertyId = "P-TOWER";
        e.TenantName = "T";
        e.StartDateText = "2026-01-01";
        e.EndDateText = "2026-12-31";
        Pay(e, 0, "rent_commercial", "2026-01-01", "", "63000");
        // Pay already fills the periods. This second call with overwrite: false leaves them as
        // they are.
        e.FillPeriods(overwrite: false);
        return e;
    }

    /// <summary>Re-derives every pre-filled period and reads back one row's, so a check can say what the pre-fill WOULD do to a period the
    /// form is sitting on.</summary>
    private static string Refilled(LeaseEntryVm e, int row) { e.FillPeriods(overwrite: false); return e.Payments[row].FromText + ".." + e.Payments[row].ToText; }

    /// <summary>A charge that names nothing resolves to NOTHING, never to a default. The code is set directly and resolved, then
    /// restored and resolved again, so this leaves the row it tested as it found it.</summary>
    private static bool NothingResolves(LeaseEntryVm e, int row)
    {
        // Read before the overwrite below. Without it the row could not be put back.
        var name = e.Payments[row].ChargeCode;
        // Any code absent from the books serves here. It is set straight on ChargeCode rather than
        // typed as ChargeText, so this tests resolution by code and not the name lookup.
        e.Payments[row].ChargeCode = "not-a-code";
        e.ResolveCharge(row);
        var resolved = e.Payments[row].Resolved;

        // The original code is restored and resolved again before returning, so row 2 keeps its
        // resolved charge for the picker and save checks that follow.
        e.Payments[row].ChargeCode = name;
        e.ResolveCharge(row);
        return resolved is null;
    }

    private static bool Refuses(Action a)
    {
        try { a(); return false; }
        catch (PostingException) { return true; }
    }

    /// <summary>Refused, AND for the reason the test names: a refusal that happened anyway (a schema error, a missing lease) would pass a
    /// check that only said "it threw", and the door being proved would be one it never reached.</summary>
    private static bool RefusesOnly(Action refused, string mustSay, Action allowed)
    {
        // The refused call must throw a PostingException whose message carries mustSay; any other
        // PostingException counts as failure, so a refusal for an unrelated reason cannot pass as
        // the one this check is proving.
        try { refused(); return false; }
        catch (PostingException ex) when (ex.Message.Contains(mustSay, StringComparison.OrdinalIgnoreCase)) { }
        catch (PostingException) { return false; }

        // The allowed call runs only after the refusal is proven, and against the same lease, so a
        // pass shows the line was refused for being rent, not because the lease itself could not
        // take charge lines.
        try { allowed(); return true; }
        catch (PostingException) { return false; }
    }

    // ---------------------------------------------------------------------------------------------------------- the review
    //
    // One screen, no navigation to assemble the picture.

    private static void LeaseReview(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("Opening a lease (PRD 2.2: one screen, no navigation to assemble the picture):");

        using var books = LeaseBooks(dir, "lease-review.books");

        books.AddLease(ReMasters.ToMaster(new Lease("L-MID", "E1", "P-TOWER", "Falcon Trading DMCC", LeaseType.CommercialStandard,
            new DateOnly(2026, 3, 15), [new RentSegment(12, Fils.FromMajor(8_000m))])));

        books.AddLease(ReMasters.ToMaster(new Lease("L-STEP", "E1", "P-TOWER", "Cedar FZE", LeaseType.CommercialStandard,
            new DateOnly(2026, 1, 1), [new RentSegment(12, Fils.FromMajor(5_000m)), new RentSegment(12, Fils.FromMajor(6_000m))])));

        // One charge line on each lease, so the review has this lease's charges to show.
        books.SetLeaseChargeLines("E1", "L-MID",
        [
            new LeaseChargeLineMaster("L-MID", 0, "security_deposit", Fils.FromMajor(16_000m), new DateOnly(2026, 3, 15), new DateOnly(2027, 3, 14)),
        ]);

        books.SetLeaseChargeLines("E1", "L-STEP",
        [
            new LeaseChargeLineMaster("L-STEP", 0, "service_charge", Fils.FromMajor(12_000m), new DateOnly(2026, 1, 1), new DateOnly(2026, 12, 31)),
        ]);

        // L-MID has one 12-month step at 8,000 starting on the 15th, so the review has part
        // periods at both ends.
        var review = LeaseReviewVm.Build(books, "E1", "L-MID");
        Check("a lease opens", review is not null, "");
        // This returns early so that the Schedule and Charges indexing below does not run on a
        // lease that failed to open. The failed Check above has already been reported.
        if (review is null) return;

        // THE SCHEDULE: a mid-month start in a twelve-month term is thirteen calendar months, and the two rows at the ends are the part
        // periods.
        Check("the term is stated to the day, both ends",
            review.Term.Contains("2026-03-15", StringComparison.Ordinal) && review.Term.Contains("2027-03-14", StringComparison.Ordinal),
            review.Term);
        // A twelve-month term starting on the 15th touches March 2026 through March 2027, which is
        // thirteen calendar months.
        Check("the schedule is thirteen calendar months for a twelve-month term",
            review.Schedule.Count == 13, $"{review.Schedule.Count}");
        const string part = "the first and last rows are marked as part periods, and nothing between them is";
        Check(part,
            review.Schedule[0].IsPartPeriod
            && review.Schedule[^1].IsPartPeriod
            && review.Schedule.Skip(1).SkipLast(1).All(r => !r.IsPartPeriod), "");
        // 15 to 31 March inclusive is 17 days, which is why the first row's figure is smaller than
        // a full month's 8,000.
        Check("a part period shows the days it covers, which is what makes the smaller figure make sense",
            review.Schedule[0].Days == "17", review.Schedule[0].Days);

        Check("recognition is stated as tying to contracted consideration",
            review.TieNote.StartsWith("Recognition ties", StringComparison.Ordinal), review.TieNote);

        // A flat lease has no straight-line adjustment, and the view says so.
        Check("a flat lease says no adjustment arises (D-99(a))",
            review.StraightLineNote.Contains("no straight-line adjustment", StringComparison.Ordinal), review.StraightLineNote);

        // Charges are THIS LEASE's lines, and each one's treatment is READ FROM ITS CODE rather than said by hand.
        Check("the charges shown are THIS lease's, not every lease's",
            review.Charges.Count == 1 && review.Charges[0].Code == "security_deposit",
            string.Join(",", review.Charges.Select(c => c.Code)));
        Check("...with the treatment read from the code and the deferral it carries",
            review.Charges[0].Treatment.Contains("scope", StringComparison.OrdinalIgnoreCase) && review.Charges[0].Defers == "No",
            review.Charges[0].Treatment + "/" + review.Charges[0].Defers);

        // The stepped lease: a lease with more than one step is straight-lined, so the note says the levelling column means something.
        var stepped = LeaseReviewVm.Build(books, "E1", "L-STEP");
        // The null-forgiving access assumes L-STEP opens. It was added above in these same books.
        Check("a stepped lease shows its steps, and the second is the higher rent",
            stepped!.Steps.Count == 2 && stepped.Steps[1].MonthlyRent == "6,000.00",
            $"{stepped.Steps.Count}");
        Check("...and is straight-lined, so an adjustment column means something",
            stepped.StraightLineNote.Contains("levelled", StringComparison.Ordinal), stepped.StraightLineNote);
        Check("...its recognition ties too", stepped.TieNote.StartsWith("Recognition ties", StringComparison.Ordinal), stepped.TieNote);

        // And the guard the builder has on its own: an id that names nothing opens nothing.
        Check("a lease id that names nothing opens nothing, rather than an empty pane",
            LeaseReviewVm.Build(books, "E1", "L-GONE") is null, "");
    }
}
