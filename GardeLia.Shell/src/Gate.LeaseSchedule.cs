/*
 * Walks a lease typed as its payment schedule through every stage, from the form to the books.
 * Each form is built from shared books with the NewLease, Header, Pay and Period helpers, and its
 * Derivation() is checked for rent steps, cheque register rows, charge lines, warnings and
 * straight-lining. Refusals are checked on one-change variants of a four-cheque baseline. The
 * quarterly lease is then saved, its due postings accepted and its cheques recorded as paid, with
 * each step relying on the state the earlier ones left in the books. A second method repeats the
 * entry on the MainWindow Leases screen and in the PDC register.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using GardeLia.Kernel;
using GardeLia.RealEstate;

namespace GardeLia.Shell;

internal static partial class Gate
{
    /// <summary>A lease entered as its payment schedule, from which the rent steps, the cheque register
    /// and the postings are derived.</summary>
    static void LeaseEnteredAsSchedule(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("A lease entered as its payment schedule; GardeLia derives the rest (D-230(a)):");
        // The books are disposed when the method returns, and every lease below is saved into or
        // read from this one file under entity E1, so later checks see what earlier ones stored.
        using var books = LeaseBooks(dir, "d230.books");

        var quarterly = NewLease(books, null, "E1");
        Header(quarterly, "L-Q", "2026-01-01", "2026-12-31");
        // Rent rows fall on months 1, 4, 7 and 10, because 1 + 3 × i for i = 0..3 gives the
        // quarter starts.
        for (var i = 0; i < 4; i++)
            Pay(quarterly, i, "Commercial rent", $"2026-{1 + 3 * i:D2}-01", $"Q{i + 1}", "31500");
        // The deposit is row 4, dated before the term starts, and uses a cheque number the
        // register must not hold.
        Pay(quarterly, 4, "Security deposit", "2025-12-20", "Q-DEP", "10000");
        var derived = quarterly.Derivation();
        // A gross cheque of 31,500.00 is 30,000.00 net at a factor of 1.05, which is 10,000.00 a
        // month over the three months it covers.
        Check("four quarterly cheques of 31,500.00 derive ONE rent step, 12 months at 10,000.00 net",
            derived.Derived && derived.Lease.Segments is [{ Months: 12 } only] && only.MonthlyCashRent == Fils.FromMajor(10000m),
            Steps(derived));
        // The register's order and coverage are compared as text, so a wrong month or a swapped
        // cheque both show up in the detail string.
        Check("...and four cheques in the register, each covering its quarter, pre-filled in date order",
            derived.Pdcs.Count == 4 && derived.Pdcs.Select(p => $"{p.ChequeNo} {p.CoveredFrom:MM-dd}..{p.CoveredTo:MM-dd}")
                .SequenceEqual(["Q1 01-01..03-31", "Q2 04-01..06-30", "Q3 07-01..09-30", "Q4 10-01..12-31"]),
            string.Join(" | ", derived.Pdcs.Select(p => $"{p.ChequeNo} {p.CoveredFrom}..{p.CoveredTo}")));
        Check("...each gross as on the cheque, net of VAT at the rate in force, and due on its date",
            derived.Pdcs.All(p => p.GrossAmount == Fils.FromMajor(31500m) && p.NetAmount == Fils.FromMajor(30000m) && p.DueDate == p.CoveredFrom
                && p.State == PdcState.OnHand && p.Direction == PdcDirection.Received), "");
        // The three months of 10,000.00 that each cheque covers recognise 30,000.00, which is the
        // cheque's net.
        Check("...and every cheque's net is exactly the cash rent its months recognise (D-40(4))", derived.Pdcs.All(NetIsRecognisedRent), "");
        Check("...a flat schedule is not straight-lined (D-99(a))",
            StraightLineEngine.Generate(derived.Lease).All(m => m.StraightLineAdjustment.IsZero), "");
        // The deposit appears only as a charge line of 10,000.00 and in a warning that names
        // Q-DEP, never as a PDC.
        Check("...the deposit is a charge on the lease, out of scope, so its figure is its net, and not a cheque in the register",
            derived.ChargeLines is [{ ChargeCode: "security_deposit" } deposit] && deposit.Amount == Fils.FromMajor(10000m)
                && derived.Pdcs.All(p => p.ChequeNo != "Q-DEP")
                && derived.Warnings.Any(w => w.Contains("Q-DEP", StringComparison.Ordinal)),
            string.Join(" | ", derived.Warnings));

        var escalating = NewLease(books, null, "E1");
        Header(escalating, "L-ESC", "2026-01-01", "2027-12-31");
        // AddMonths(3 × i) gives eight quarter starts across 2026 and 2027; the first four cheques
        // are 31,500.00 and the last four are 33,075.00.
        for (var i = 0; i < 8; i++)
            Pay(escalating, i, "Commercial rent", new DateOnly(2026, 1, 1).AddMonths(3 * i).ToString("yyyy-MM-dd"), $"E{i + 1}", i < 4 ? "31500" : "33075");
        var escalated = escalating.Derivation();
        // At 1.05, 33,075.00 is 31,500.00 net, or 10,500.00 a month; Value is in hundredths, so
        // 1000000 is 10,000.00 and 1050000 is 10,500.00.
        Check("an escalating two-year schedule derives two steps: 12 months at 10,000.00, then 12 at 10,500.00",
            escalated.Derived && escalated.Lease.Segments.Select(s => (s.Months, s.MonthlyCashRent.Value)).SequenceEqual([(12, 1000000L), (12, 1050000L)]),
            Steps(escalated));
        // The months are generated only when derivation succeeded; otherwise an empty list makes
        // the following Count checks fail instead of throwing.
        IReadOnlyList<ScheduleMonth> escalatedMonths = escalated.Derived ? StraightLineEngine.Generate(escalated.Lease) : [];
        // (12 × 10,000.00 + 12 × 10,500.00) / 24 = 10,250.00 recognised each month.
        Check("...and is straight-lined by the unchanged engine: 10,250.00 recognised every month",
            escalatedMonths.Count == 24 && escalatedMonths.All(m => m.StraightLine == Fils.FromMajor(10250m)), "");
        // 10,250.00 − 10,000.00 gives +250.00 in month 1 and 10,250.00 − 10,500.00 gives −250.00
        // in month 24, and twelve of each sum to zero.
        Check("...the adjustment accrues 250.00 a month in year one, reverses in year two, and nets to nil",
            escalatedMonths.Count == 24
                && escalatedMonths[0].StraightLineAdjustment == Fils.FromMajor(250m)
                && escalatedMonths[23].StraightLineAdjustment == Fils.FromMajor(-250m)
                && escalatedMonths.Aggregate(Fils.Zero, (a, m) => a + m.StraightLineAdjustment).IsZero
                && PostingRules.StraightLineAdjustment(escalated.Lease, escalatedMonths[0]) is not null, "");

        var rentFree = NewLease(books, null, "E1");
        // The term runs to 2027-01-31, thirteen months, to make room for a nil January ahead of a
        // full year of rent.
        Header(rentFree, "L-FREE", "2026-01-01", "2027-01-31");
        // Row 0 is the rent-free month, with a nil amount and an empty cheque number.
        Pay(rentFree, 0, "Commercial rent", "2026-01-01", "", "0");
        for (var i = 0; i < 4; i++)
            Pay(rentFree, i + 1, "Commercial rent", new DateOnly(2026, 2, 1).AddMonths(3 * i).ToString("yyyy-MM-dd"), $"F{i + 1}", "31500");
        Period(rentFree, 0, "2026-01-01", "2026-01-31");
        for (var i = 0; i < 4; i++)
            Period(rentFree, i + 1, new DateOnly(2026, 2, 1).AddMonths(3 * i).ToString("yyyy-MM-dd"),
                new DateOnly(2026, 2, 1).AddMonths(3 * i + 3).AddDays(-1).ToString("yyyy-MM-dd"));
        var free = rentFree.Derivation();
        Check("a rent-free first month is a rent row at nil, and derives a nil step before the rent",
            free.Derived && free.Lease.Segments.Select(s => (s.Months, s.MonthlyCashRent.Value)).SequenceEqual([(1, 0L), (12, 1000000L)]),
            Steps(free));
        Check("...no cheque for the rent-free month: four in the register, not five",
            free.Pdcs.Count == 4 && free.Pdcs[0].CoveredFrom == new DateOnly(2026, 2, 1), "");
        IReadOnlyList<ScheduleMonth> freeMonths = free.Derived ? StraightLineEngine.Generate(free.Lease) : [];
        // 120,000.00 over 13 months recognises about 9,230.77 in January, where no cash arrives;
        // that month has no cash recognition posting, so the adjustment alone carries the figure.
        Check("...and the free month still EARNS its straight-lined share (D-95(b)), through the adjustment",
            freeMonths.Count == 13 && freeMonths[0].CashRent.IsZero && freeMonths[0].StraightLine.Value > 0L
                && PostingRules.RecogniseCash(free.Lease, freeMonths[0]) is null
                && PostingRules.StraightLineAdjustment(free.Lease, freeMonths[0]) is not null,
            freeMonths.Count == 0 ? "" : $"{freeMonths[0].CashRent} cash, {freeMonths[0].StraightLine} recognised");

        // A residential lease is used so each cheque's amount is its net: 4 × 21,250.00 =
        // 85,000.00.
        var flat = DeriveFromCheques("L-FLAT85", "2026-01-01", "2026-12-31", ["21250", "21250", "21250", "21250"]);
        // 85,000.00 / 12 = 7,083.33 for 11 months, or 77,916.63; the last month takes 85,000.00 −
        // 77,916.63 = 7,083.37.
        Check("85,000.00 over four cheques is ONE flat rent: 11 months at 7,083.33 and the last at 7,083.37",
            flat.Derived && flat.Lease.Segments.Select(s => (s.Months, s.MonthlyCashRent.Value)).SequenceEqual([(11, 708333L), (1, 708337L)])
                && flat.Lease.IsFlat,
            Steps(flat));
        Check("...with NO straight-lining journal in any month", flat.Derived && StraightLineEngine.Generate(flat.Lease).All(NoFlatJournal), "");
        Check("...the four cheques still in the register at 21,250.00 each, tying to the 85,000.00 recognised, and the form says where the remainder went",
            flat.Derived && flat.Pdcs.Count == 4 && flat.Pdcs.All(p => p.NetAmount == Fils.FromMajor(21250m))
                && flat.Pdcs.Aggregate(Fils.Zero, (a, p) => a + p.NetAmount) == flat.Lease.TotalNetConsideration
                && flat.Lease.TotalNetConsideration == Fils.FromMajor(85000m)
                && flat.Warnings.Any(w => w.Contains("one flat rent", StringComparison.Ordinal) && w.Contains("last month", StringComparison.Ordinal)),
            string.Join(" | ", flat.Warnings));
        // Term 2026-03-15 to 2027-03-14 still counts 12 months in DeriveFromCheques, so the
        // cheques are three months apart.
        var flatMid = DeriveFromCheques("L-FLAT85-MID", "2026-03-15", "2027-03-14", ["21250", "21250", "21250", "21250"]);
        Check("...and the same rent starting mid-month is flat too, so no day-count straight-lining either",
            flatMid.Derived && flatMid.Lease.IsFlat && StraightLineEngine.Generate(flatMid.Lease).All(NoMidMonthJournal), Steps(flatMid));
        var edge = DeriveFromCheques("L-FLAT-EDGE", "2026-01-01", "2026-12-31", ["33333.33", "33333.33", "33333.34"]);
        // 100,000.00 / 12 = 8,333.33 for 11 months (91,666.63), leaving 8,333.37 for the last;
        // cheques run every 12 / 3 = 4 months.
        Check("boundary: three cheques ONE fil apart (33,333.33, 33,333.33, 33,333.34) are one flat rent, unsmoothed",
            edge.Derived && edge.Lease.Segments.Select(s => (s.Months, s.MonthlyCashRent.Value)).SequenceEqual([(11, 833333L), (1, 833337L)])
                && StraightLineEngine.Generate(edge.Lease).All(m => m.StraightLineAdjustment.IsZero),
            Steps(edge));
        // These cheques also total 85,000.00, but 21,249.99 and 21,250.01 differ by two
        // hundredths, and the check expects that to be a stepped rent.
        var stepped = DeriveFromCheques("L-STEP2", "2026-01-01", "2026-12-31", ["21249.99", "21250", "21250", "21250.01"]);
        IReadOnlyList<ScheduleMonth> steppedMonths = stepped.Derived ? StraightLineEngine.Generate(stepped.Lease) : [];
        Check("cheques TWO fils apart (21,249.99 to 21,250.01) are a stepped rent, NOT flat",
            stepped.Derived && !stepped.Lease.IsFlat && stepped.Lease.Segments.Count > 2, Steps(stepped));
        Check("...and straight-lined as before: journals in the months that step, netting to nil over the term",
            steppedMonths.Count == 12 && steppedMonths.Any(SteppedMonthJournal)
                && steppedMonths.Aggregate(Fils.Zero, (a, m) => a + m.StraightLineAdjustment).IsZero, "");
        Check("...with every cheque tying exactly to the months it pays for, and the form saying why the steps are a fil apart",
            stepped.Derived && stepped.Pdcs.All(ChequeTiesToMonths)
                && stepped.Warnings.Any(w => w.Contains("what is left over", StringComparison.Ordinal)),
            string.Join(" | ", stepped.Warnings));

        var odd = NewLease(books, null, "E1");
        Header(odd, "L-ODD", "2026-01-01", "2026-12-31");
        for (var i = 0; i < 4; i++)
            Pay(odd, i, "Commercial rent", $"2026-{1 + 3 * i:D2}-01", $"O{i + 1}", "26250");
        var oddDerived = odd.Derivation();
        // 26,250.00 gross is 25,000.00 net at 1.05, so 100,000.00 a year, which splits into the
        // same 11 × 8,333.33 and 8,333.37 as the boundary case.
        Check("a commercial rent of 26,250.00 a quarter, VAT inside, is one flat rent of 8,333.33 with the remainder in the last month",
            oddDerived.Derived && oddDerived.Lease.Segments.Select(s => (s.Months, s.MonthlyCashRent.Value)).SequenceEqual([(11, 833333L), (1, 833337L)])
                && StraightLineEngine.Generate(oddDerived.Lease).All(m => m.StraightLineAdjustment.IsZero),
            Steps(oddDerived));

        var retyped = NewLease(books, null, "E1");
        Header(retyped, "L-RETYPE", "2026-01-01", "2026-12-31");
        Pay(retyped, 0, "Commercial rent", "2026-01-01", "R1", "120000");
        // The type is changed after the row was added as Commercial rent, and the check expects
        // the row's code to follow the type to rent_residential.
        retyped.LeaseType = LeaseType.ResidentialExempt;
        var retypedDerived = retyped.Derivation();
        // As a residential lease the 120,000.00 cheque is its own net, with no VAT taken out.
        Check("changing the lease type moves its rent rows to that type's rent, so the treatment follows (D-94(a))",
            retyped.Payments[0].ChargeCode == "rent_residential" && retypedDerived.Derived && retypedDerived.Pdcs[0].NetAmount == Fils.FromMajor(120000m),
            string.Join(" | ", retypedDerived.Problems.Select(p => p.Message)));

        // Each refusal passes a fresh variant factory and the phrases the refusal's message is
        // expected to contain.
        Refused("no rent row: a deposit alone is not a rent schedule", Variant(v =>
        {
            v.Payments.Clear();
            Pay(v, 0, "Security deposit", "2026-01-01", "", "10000");
        }), ["has no rent", "Commercial rent"]);
        Refused("rent periods with a GAP: nothing pays April", Variant(v =>
        {
            Period(v, 0, "2026-01-01", "2026-03-31");
            Period(v, 1, "2026-05-01", "2026-06-30");
        }), ["Nothing pays rent for 2026-04-01 to 2026-04-30", "rent free"]);
        // Payment 2's period starts in March, which the message expects to be already paid by
        // payment 1.
        Refused("rent periods that OVERLAP", Variant(v => Period(v, 1, "2026-03-01", "2026-06-30")),
            ["already paid by payment 1", "Start payment 2's period on 2026-04-01"]);
        Refused("a rent period that runs past the term", Variant(v => Period(v, 3, "2026-10-01", "2027-03-31")),
            ["past the end of the lease", "End it on 2026-12-31"]);
        Refused("rent that stops before the term ends", Variant(v => Period(v, 3, "2026-10-01", "2026-11-30")),
            ["Rent is paid to 2026-11-30", "add the payments for 2026-12-01 to 2026-12-31"]);
        Refused("a part month inside a period that is not the last", Variant(v =>
        {
            Period(v, 0, "2026-01-01", "2026-03-20");
            Period(v, 1, "2026-03-21", "2026-06-30");
        }), ["Only the last rent period may end part-way through a month", "end this one on 2026-03-31"]);
        // Only the term is cut, so the last rent period still runs to 2026-12-31, past the new
        // end.
        Refused("a term cut to 2026-12-20 while the last rent period still runs to 2026-12-31", Variant(v => v.EndDateText = "2026-12-20"),
            ["past the end of the lease 2026-12-20", "End it on 2026-12-20"]);

        // The factory is invoked at once; both the term and the last period end on 2026-12-20,
        // which is the accepted form of the previous refusal.
        var partMonth = Variant(v =>
        {
            v.EndDateText = "2026-12-20";
            Period(v, 3, "2026-10-01", "2026-12-20");
        })();
        // January to November are 11 whole months and December 1–20 is a stub of 20 days.
        Check("a term that is not whole months is a lease (D-320): ended on 2026-12-20, it derives 11 months and 20 days",
            partMonth.CanSave && partMonth.Build() is { TotalMonths: 11, Stub.Days: 20 } built && built.EndDate == new DateOnly(2026, 12, 20)
                && partMonth.TotalMonthsText == "11 and 20 days",
            string.Join(" | ", partMonth.Problems().Select(p => p.Message)));

        Refused("a term shorter than one month", Variant(v => v.EndDateText = "2026-01-20"),
            ["shorter than one month", "end it on 2026-01-31 or later"]);
        Refused("a rent cheque of a negative amount", Variant(v => v.Payments[1].AmountText = "-31500"),
            ["is negative"]);
        // A fifth row, a fee of nil, is added to the baseline; only a rent row may be nil.
        Refused("a fee of nil (only a rent row may be nil, and that is a rent-free period)", Variant(v => Pay(v, 4, "admin_fee", "2026-01-01", "", "0")),
            ["not a payment", "Remove the row"]);
        // Q1 keeps its cheque number while its amount becomes nil, turning it into a rent-free row
        // that carries a cheque.
        Refused("a rent-free row carrying a cheque number", Variant(v => v.Payments[0].AmountText = "0"),
            ["rent-free period", "Clear the cheque number"]);
        Refused("the same cheque number twice", Variant(v => v.Payments[1].ChequeText = "Q1"),
            ["Cheque Q1 is already payment 1"]);
        Refused("a rent code of another lease type", Variant(v =>
        {
            v.Payments[0].ChargeCode = "rent_residential";
            // The row's charge is resolved after the code is set, so the mismatch with the
            // commercial lease type is detected.
            v.ResolveCharge(0);
        }), ["change the lease type"]);

        // The schedule is derived directly, with a rate lookup that always returns null, so a
        // standard-rated 126,000.00 has no rate to net it by.
        var noRate = PaymentSchedule.Derive(
            new ScheduleHeader("L-NORATE", "E1", "P-TOWER", "T", LeaseType.CommercialStandard, new DateOnly(2026, 1, 1), new DateOnly(2026, 12, 31), null),
            [new SchedulePayment(0, "rent_commercial", new DateOnly(2026, 1, 1), "N1", Fils.FromMajor(126000m), new DateOnly(2026, 1, 1), new DateOnly(2026, 12, 31))],
            books.GetChargeCodes("E1").ToDictionary(c => c.Code, StringComparer.OrdinalIgnoreCase),
            _ => null);
        Check("refused: a standard-rated amount with no rate in force, rather than reading the gross as net (D-94(d))",
            !noRate.Derived && noRate.Problems.Any(p => p.Message.Contains("Tax rates", StringComparison.Ordinal)),
            string.Join(" | ", noRate.Problems.Select(p => p.Message)));
        // The baseline is built twice: once for CanSave, and again only to list its problems in
        // the detail.
        Check("control: the schedule every refusal above is a variant of derives and can save", Variant(_ => { })().CanSave,
            string.Join(" | ", Variant(_ => { })().Problems().Select(p => p.Message)));

        // This lease is built from two 12-month segments, 5,000.00 then 6,000.00, with no cheques,
        // and stored through ReMasters.ToMaster.
        var segments = new Lease("L-SEGMENTS", "E1", "P-TOWER", "Cedar FZE", LeaseType.CommercialStandard, new DateOnly(2025, 1, 1),
            [new RentSegment(12, Fils.FromMajor(5000m)), new RentSegment(12, Fils.FromMajor(6000m))], null, null, null, null);
        books.AddLease(ReMasters.ToMaster(segments));
        var review = LeaseReviewVm.Build(books, "E1", "L-SEGMENTS");
        // Two segments of 12 months give 2 steps and 24 schedule months.
        Check("a lease stored as rent segments before D-230, with no cheques, still opens with its steps and schedule",
            review is not null && review.Steps.Count == 2 && review.Schedule.Count == 24 && review.TieNote.StartsWith("Recognition ties", StringComparison.Ordinal), "");
        Check("...is still listed", SurfaceData.BuildLeases(books, "E1", null).Rows.Any(r => r.Id == "L-SEGMENTS" && r.Steps == "2"), "");
        // The first month's cash recognition is posted; a positive result is taken as a posted
        // journal.
        var posted = new PostingEngine(books, null, null).Post(PostingRules.RecogniseCash(segments, StraightLineEngine.Generate(segments)[0]));
        Check("...and still posts its recognition, unchanged", posted > 0L, "");

        var queue = new ReviewQueue(books, null);
        // On 2026-04-15, Q1 (01-01), Q2 (04-01) and the deposit (2025-12-20) are due, while Q3 and
        // Q4 are not.
        Check("the quarterly lease saves, on the books' date of 2026-04-15", quarterly.Save(books, queue, new DateOnly(2026, 4, 15)), quarterly.SaveError ?? "");
        var pending = queue.Pending("E1").Select(i => i.Draft.DocNo).ToList();
        Check("...filing for review the two rent invoices already due and the deposit, and NOT the two cheques still to come",
            pending.Contains("INV-Q1") && pending.Contains("INV-Q2") && !pending.Contains("INV-Q3") && !pending.Contains("INV-Q4")
                && pending.Contains("INV-L-Q-C00") && pending.Count == 3,
            string.Join(", ", pending));
        Check("...and the form says so",
            (quarterly.Notice ?? "").Contains("3 postings due by 2026-04-15", StringComparison.Ordinal) && (quarterly.Notice ?? "").Contains("4 cheques", StringComparison.Ordinal),
            quarterly.Notice ?? "");
        var invoice = queue.Pending("E1").Single(i => i.Draft.DocNo == "INV-Q1").Draft;
        // Account 1200 takes the gross 31,500.00 as a debit and 2200 takes the net 30,000.00 as a
        // credit, dated on the cheque's due date.
        Check("...each invoice raising the cheque's gross in rent receivable, at its due date (D-40(1), D-94(e))",
            invoice.PostingDate == new DateOnly(2026, 1, 1)
                && invoice.Lines.Any(l => l.AccountCode == "1200" && l.Debit == Fils.FromMajor(31500m))
                && invoice.Lines.Any(l => l.AccountCode == "2200" && l.Credit == Fils.FromMajor(30000m)), "");
        // All three pending postings are accepted here, which puts Q1 and Q2 into rent receivable
        // before any cheque is recorded.
        var accepted = queue.AcceptAll("E1");
        Check("...which a reviewer confirms", accepted.Count == 3 && accepted.All(a => a.Posted), string.Join(" | ", accepted.Select(a => a.Message)));

        Check("the lease type picker reads Residential and Commercial, not Residential exempt and Commercial standard (D-230(i))",
            SurfaceData.EnumWords(LeaseType.ResidentialExempt) == "Residential" && SurfaceData.EnumWords(LeaseType.CommercialStandard) == "Commercial",
            $"{SurfaceData.EnumWords(LeaseType.ResidentialExempt)} / {SurfaceData.EnumWords(LeaseType.CommercialStandard)}");
        Check("...and Short stay, not Short stay standard, while the stored code stays ShortStayStandard (D-230(i))",
            SurfaceData.EnumWords(LeaseType.ShortStayStandard) == "Short stay" && LeaseTypeExtensions.DisplayName("ShortStayStandard") == "Short stay"
                && Enum.Parse<LeaseType>("ShortStayStandard") == LeaseType.ShortStayStandard,
            SurfaceData.EnumWords(LeaseType.ShortStayStandard));
        Check("...the lease list and the lease pane say Commercial, while the books still store CommercialStandard",
            SurfaceData.BuildLeases(books, "E1", null).Rows.Single(r => r.Id == "L-Q").Type == "Commercial"
                && LeaseReviewVm.Build(books, "E1", "L-Q")?.Type == "Commercial"
                && books.GetLeases("E1").Single(l => l.Id == "L-Q").LeaseType == "CommercialStandard",
            $"{SurfaceData.BuildLeases(books, "E1", null).Rows.Single(r => r.Id == "L-Q").Type} / {books.GetLeases("E1").Single(l => l.Id == "L-Q").LeaseType}");

        // Q1 is recorded on 2026-01-03, after its due date, and its invoice is already posted.
        var cleared = ChequePayments.Record(books, queue, "E1", "Q1", new DateOnly(2026, 1, 3), null);
        Check("recording cheque Q1 as paid posts the receipt, Dr Bank Cr Rent receivable (D-40(2))",
            cleared.Recorded && cleared.ReceiptJournalId is long receiptId && books.GetJournal(receiptId) is { DocNo: "CLR-Q1" } receipt
                && receipt.Lines.Any(l => l.AccountCode == "1100" && l.Debit == Fils.FromMajor(31500m))
                && receipt.Lines.Any(l => l.AccountCode == "1200" && l.Credit == Fils.FromMajor(31500m)),
            cleared.Message);
        Check("...moves the cheque to Cleared in the register", books.GetPdcs("E1").Single(p => p.ChequeNo == "Q1").State == "Cleared", "");
        // After the two invoices, 1200 holds 63,000.00; the 31,500.00 receipt leaves Q2's
        // 31,500.00.
        Check("...and nets off its invoice: rent receivable now holds only Q2's 31,500.00", Balance(books, "1200") == Fils.FromMajor(31500m), $"{Balance(books, "1200")}");
        Check("...saying the invoice it settled was already posted", cleared.Message.Contains("already posted", StringComparison.Ordinal), cleared.Message);
        var again = ChequePayments.Record(books, queue, "E1", "Q1", new DateOnly(2026, 1, 3), null);
        Check("recording Q1 a second time is refused: its payment is already recorded",
            again is not null && !again.Recorded && again.Message.Contains("already cleared", StringComparison.Ordinal), "");
        // 2026-06-01 is before Q3's 2026-07-01 date, so the cheque stays OnHand.
        var early = ChequePayments.Record(books, queue, "E1", "Q3", new DateOnly(2026, 6, 1), null);
        Check("recording Q3 before the date on it is refused, and says an early payment is an advance",
            early is not null && !early.Recorded && early.Message.Contains("advance", StringComparison.Ordinal)
                && books.GetPdcs("E1").Single(p => p.ChequeNo == "Q3").State == "OnHand", "");
        // Q3 was left out of the review queue at save, so recording it on 2026-07-02 also files
        // INV-Q3, dated 2026-07-01.
        var unraised = ChequePayments.Record(books, queue, "E1", "Q3", new DateOnly(2026, 7, 2), null);
        Check("recording Q3, whose invoice was never raised, posts the receipt AND files its invoice for review",
            unraised.Recorded && unraised.InvoiceReviewId.HasValue
                && queue.Pending("E1").Any(i => i.Draft.DocNo == "INV-Q3" && i.Draft.PostingDate == new DateOnly(2026, 7, 1))
                && unraised.Message.Contains("had not been raised", StringComparison.Ordinal),
            unraised.Message);
        // After INV-Q3 is accepted, 1200 gains 31,500.00 from the invoice and loses 31,500.00 from
        // the receipt, so the balance is unchanged.
        queue.AcceptAll("E1");
        Check("...and once that invoice is confirmed the two net off: rent receivable is Q2 alone again", Balance(books, "1200") == Fils.FromMajor(31500m), $"{Balance(books, "1200")}");

        var clash = NewLease(books, null, "E1");
        Header(clash, "L-CLASH", "2026-01-01", "2026-12-31");
        // Q4 is already a cheque on L-Q; the save below passes a null queue and a null date and is
        // expected to refuse.
        Pay(clash, 0, "Commercial rent", "2026-01-01", "Q4", "126000");
        Check("a cheque number another lease already holds is refused at save, naming that lease and the fix",
            !clash.Save(books, null, null) && (clash.SaveError ?? "").Contains("on lease L-Q", StringComparison.Ordinal)
                && books.GetLeases("E1").All(l => l.Id != "L-CLASH"),
            clash.SaveError ?? "saved");

        LeaseEndingPartMonth(dir);
        LeaseEnteredAsScheduleScreens(dir);

        // A cheque's net against the cash rent of the months it covers, on the lease it was
        // derived with.
        bool NetIsRecognisedRent(Pdc p) => p.NetAmount == CashOver(derived.Lease, p.CoveredFrom, p.CoveredTo);
        // Like NetIsRecognisedRent, these helpers capture variables declared above; C# needs those
        // variables assigned before the helpers are called, which the Check calls above ensure.
        bool ChequeTiesToMonths(Pdc p) => p.NetAmount == CashOver(stepped.Lease, p.CoveredFrom, p.CoveredTo);
        bool NoFlatJournal(ScheduleMonth m) => PostingRules.StraightLineAdjustment(flat.Lease, m) is null;
        bool NoMidMonthJournal(ScheduleMonth m) => PostingRules.StraightLineAdjustment(flatMid.Lease, m) is null;
        bool SteppedMonthJournal(ScheduleMonth m) => PostingRules.StraightLineAdjustment(stepped.Lease, m) is not null;

        // A residential (VAT-exempt) lease paid by the given cheques, spread evenly over the term,
        // so each amount is its net.
        ScheduleDerivation DeriveFromCheques(string id, string start, string end, string[] amounts)
        {
            var e = NewLease(books, null, "E1");
            Header(e, id, start, end);
            e.LeaseType = LeaseType.ResidentialExempt;
            var from = DateOnly.ParseExact(start, "yyyy-MM-dd");
            var after = DateOnly.ParseExact(end, "yyyy-MM-dd").AddDays(1);
            // The month count between start and the day after end is split evenly among the
            // cheques; the day of the month is ignored, and division is integer, so
            // 2026-01-01..2026-12-31 with four cheques gives 12 / 4 = 3.
            var every = ((after.Year - from.Year) * 12 + after.Month - from.Month) / amounts.Length;
            for (var i = 0; i < amounts.Length; i++)
                Pay(e, i, "rent_residential", from.AddMonths(every * i).ToString("yyyy-MM-dd"), $"{id}-{i + 1}", amounts[i]);
            return e.Derivation();
        }

        // The baseline every refusal changes one thing in: four quarterly cheques, Q1 to Q4, over
        // 2026; each call builds it afresh.
        Func<LeaseEntryVm> Variant(Action<LeaseEntryVm> change) => () =>
        {
            // Every call creates a new form on the shared books, so the change made by one variant
            // never reaches another.
            var v = NewLease(books, null, "E1");
            Header(v, "L-VARIANT", "2026-01-01", "2026-12-31");
            for (var i = 0; i < 4; i++)
                Pay(v, i, "Commercial rent", $"2026-{1 + 3 * i:D2}-01", $"Q{i + 1}", "31500");
            // The change runs after the baseline rows exist, so it can edit, clear or add to
            // payments 0 to 3.
            change(v);
            return v;
        };
    }

    /// <summary>The same lease on the screen: typed as its payment schedule on the New lease tab,
    /// the step it derives drawn under it, saved by its button, then listed as Commercial with its cheques in the
    /// register.</summary>
    static void LeaseEnteredAsScheduleScreens(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("The lease entered as its payment schedule, on the Leases screen (D-230(a), D-230(i)):");
        // The screen run uses its own folder and books file, so it starts without the leases saved
        // above.
        var folder = Path.Combine(dir, "d230-screens");
        Directory.CreateDirectory(folder);
        using var books = LeaseBooks(folder, "d230-screens.books");
        // The books' date keeps all four cheques inside the register's opening window of three
        // months; the settings path is never written, so this run leaves no settings file.
        var window = new MainWindow(books, "E1", "gate-pass-phrase", new DateOnly(2026, 1, 31), Path.Combine(folder, "settings-never-written.json"));
        // Page measures the routed content again on every call, so each query sees the tree as it
        // is after the last action.
        FrameworkElement Page() => Measured(window.RoutedContent);
        // Rows gathers the items of type T from every DataGrid on the page, in visual order.
        List<T> Rows<T>() => VisualAll<DataGrid>(Page()).SelectMany(g => g.Items.OfType<T>()).ToList();
        // The window is closed in the finally block even when a step throws.
        try
        {
            OffScreen(window);
            window.RouteToTab(Section.Leases, "New lease");
            // The Type picker is found as the first ComboBox whose items include "Commercial"; if
            // there is none, the word list is empty and the check fails, showing nothing.
            var type = VisualAll<ComboBox>(Page()).FirstOrDefault(c => c.Items.Contains("Commercial"));
            var words = type?.Items.OfType<string>().ToList() ?? [];
            Check("the New lease tab's Type picker reads Residential, Commercial and Short stay, never the stored codes (D-230(i))",
                words.SequenceEqual(["Residential", "Commercial", "Short stay"]), string.Join(" | ", words));

            // The schedule is typed into the form the tab shows, then the tab is drawn again over it.
            var form = window.LiveLeaseEntry!;
            // Header and Pay fill the live form exactly as they fill the forms in
            // LeaseEnteredAsSchedule.
            Header(form, "L-SCREEN", "2026-01-01", "2026-12-31");
            for (var i = 0; i < 4; i++)
                Pay(form, i, "Commercial rent", $"2026-{1 + 3 * i:D2}-01", $"S{i + 1}", "31500");
            // Routing to the same tab again redraws it, so the derived step grid reflects the
            // typed rows.
            window.RouteToTab(Section.Leases, "New lease");
            var steps = Rows<RentStepRowVm>();
            // Steps are read as the grid's text, so the figures are checked as formatted:
            // 10,000.00 monthly and 12 × 10,000.00 = 120,000.00 for the step.
            Check("four quarterly cheques of 31,500.00 show ONE derived rent step under the schedule: 12 months at 10,000.00 net",
                steps is [{ Step: "1", Months: "12", MonthlyRent: "10,000.00", StepTotal: "120,000.00" }] && HasText(Page(), "Ready to save."),
                string.Join(" | ", steps.Select(s => $"{s.Step}:{s.Months}@{s.MonthlyRent}={s.StepTotal}")));

            var save = VisualAll<Button>(Page()).FirstOrDefault(b => LabelOf(b) == "Save this lease");
            // Fire is called only when the button was found; the detail string tells a missing
            // button apart from a save error.
            if (save is not null) Fire(save);
            Check("Save this lease stores it, and the screen says what was saved: 1 rent step over 12 months, 4 cheques in the register",
                books.GetLeases("E1").Any(l => l.Id == "L-SCREEN")
                && HasText(Page(), "Lease L-SCREEN saved: 1 rent step over 12 months, 4 cheques in the register."),
                save is null ? "no Save this lease button" : form.SaveError ?? "");
            var listed = Rows<LeaseRowVm>().FirstOrDefault(r => r.Id == "L-SCREEN");
            Check("...the Leases list says Commercial, while the books store CommercialStandard (D-230(i))",
                listed?.Type == "Commercial" && books.GetLeases("E1").Single(l => l.Id == "L-SCREEN").LeaseType == "CommercialStandard",
                listed?.Type ?? "not listed");

            window.RouteTo(Section.PdcRegister);
            // The register rows are filtered to this lease and sorted ordinally, so the comparison
            // does not depend on the grid's order.
            var cheques = Rows<PdcRowVm>().Where(r => r.Lease == "L-SCREEN").Select(r => r.ChequeNo).Order(StringComparer.Ordinal).ToList();
            Check("...and its four cheques stand in the PDC register, derived from the schedule",
                cheques.SequenceEqual(["S1", "S2", "S3", "S4"]), string.Join(", ", cheques));
        }
        finally { window.Close(); }
    }
}
