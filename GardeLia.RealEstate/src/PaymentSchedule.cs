using System.Globalization;
using GardeLia.Kernel;

namespace GardeLia.RealEstate;

/// <summary>
/// Turns a landlord's filled-out payment schedule into the lease the engine runs on: the
/// <see cref="Lease"/>, the cheques the landlord holds for the rent, and any other charges, such as
/// a security deposit.
///
/// Each row is one payment. It gives its charge, the day it is due, its amount as on the cheque
/// and the cheque number. For rent it also gives the period it pays for, <c>from</c> the first day
/// of that period <c>to</c> its last. Read in order, the rent periods cover the whole term, each a
/// whole number of months. Only the last may end part-way through a month, where the lease itself
/// ends.
///
/// Every payment names its charge, and the charge says what it is. A rent charge must be the
/// lease type's own rent code. Anything else is a charge on the lease.
///
/// A charge that carries standard VAT has it taken out of the gross at the rate in force. For rent
/// that rate is the one on the day it is due. For anything else it is the one on the first day of
/// its period.
///
/// What a schedule cannot say, read straight off the form:
/// <list type="bullet">
///   <item>a rent period that is not a whole number of months, unless it is the last and ends
///         with the lease;</item>
///   <item>two rent periods that do not run straight into each other, or that leave the lease
///         part-covered by rent;</item>
///   <item>a rent payment with no <c>from</c> and <c>to</c>: there is no period to pay it for;</item>
///   <item>a charge the schedule never meant, or a cheque written out twice.</item>
/// </list>
///
/// Validation runs all of them at once, before anything is produced, because a landlord fixing
/// their file wants the whole list, not the first mistake.
///
/// Everything here is exact integer arithmetic in fils. No floating point.
/// </summary>
public static partial class PaymentSchedule
{
    /// <summary>
    /// The largest difference between two rents that counts as rounding rather than as a change
    /// of rent.
    /// </summary>
    public static readonly Fils FlatRentTolerance = new Fils(1);

    /// <summary>
    /// Whether the rent periods together are one flat rent: every period pays the same rent a month,
    /// its amount over the months it covers, to within <see cref="FlatRentTolerance"/>.
    /// </summary>
    private static bool IsOneFlatRent(List<SchedulePayment> rent, Dictionary<int, int> monthsOf)
    {
        var perMonth = rent.Select(p => (decimal)p.Amount!.Value.Value / monthsOf[p.Row]).ToList();
        return perMonth.Max() - perMonth.Min() <= FlatRentTolerance.Value;
    }

    /// <summary>
    /// Works out the schedule with the standard VAT rate on a given date for every charge.
    /// </summary>
    /// <param name="header">Who the lease is for, and when it runs.</param>
    /// <param name="payments">
    /// The rent cheques and charges as the landlord's file gives them, read top to bottom.
    /// </param>
    /// <param name="chargeCodes">Each charge by its code, rent charges included.</param>
    /// <param name="standardRateBasisPoints">
    /// The standard VAT rate in force on a given date, in basis points.
    /// </param>
    public static ScheduleDerivation Derive(
        ScheduleHeader header,
        IReadOnlyList<SchedulePayment> payments,
        IReadOnlyDictionary<string, ChargeCode> chargeCodes,
        Func<DateOnly, int?> standardRateBasisPoints) =>
        Derive(header, payments, chargeCodes, (_, on) => standardRateBasisPoints(on));

    /// <summary>
    /// Checks the landlord's schedule and, when it is sound, turns it into the lease's rent steps,
    /// its cheques and its other charges. A charge that carries standard VAT has it taken out of
    /// the gross at the rate <paramref name="rateFor"/> gives. Every problem found is returned at
    /// once.
    /// </summary>
    /// <param name="rateFor">
    /// The rate in force on the charge and on a given date, in basis points.
    /// </param>
    public static ScheduleDerivation Derive(
        ScheduleHeader header,
        IReadOnlyList<SchedulePayment> payments,
        IReadOnlyDictionary<string, ChargeCode> chargeCodes,
        Func<ChargeCode, DateOnly, int?> rateFor)
    {
        var problems = new List<ScheduleProblem>();
        var notes = new List<string>();

        var start = header.Start;
        var end = header.End;

        // The term, once it is known to run forward. Month is the unit the lease is drawn
        // and priced by, and everything else the engine does is a whole number of them, so a
        // lease that is not is caught here, once. A term that is shorter than one month is
        // an end date that should have been a month later, and every rule after this assumes
        // a whole month at least (LeaseTerm).
        int months = 0, stubDays = 0;
        if (end < start)
        {
            // A row of -1 marks a problem with the lease as a whole, not with one payment.
            problems.Add(new ScheduleProblem(-1, ScheduleField.Term, $"The lease ends {D(end)}, before it starts {D(start)}."));
        }
        else
        {
            (months, stubDays) = LeaseTerm.Split(start, end);
            if (months == 0)
            {
                problems.Add(new ScheduleProblem(-1, ScheduleField.Term,
                    $"The term {D(start)} to {D(end)} is shorter than one month. A lease runs for at least one " +
                    $"whole month: end it on {D(start.AddMonths(1).AddDays(-1))} or later."));
            }
        }

        // The rent code's English label names it in the messages; "Rent" stands in when the code
        // list has no entry for this lease type.
        var rentWord = chargeCodes.Values.FirstOrDefault(c => c.Code == ChargeCodes.RentFor(header.Type))?.LabelEn ?? "Rent";

        // 1. Each payment resolved against the lease's charge codes.
        var rows = new List<(SchedulePayment P, ChargeCode Code)>();
        // Maps a trimmed cheque number to the row that first used it.
        var chequeRows = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in payments)
        {
            ChargeCode? code = null;
            var named = !string.IsNullOrWhiteSpace(p.ChargeCode);
            if (!named)
                problems.Add(new ScheduleProblem(p.Row, ScheduleField.Charge,
                    $"Payment {p.Row + 1} needs a charge: {rentWord} for a rent payment, or what else it pays for, e.g. Security deposit."));
            else if (!chargeCodes.TryGetValue(p.ChargeCode!.Trim(), out code))
                problems.Add(new ScheduleProblem(p.Row, ScheduleField.Charge,
                    $"There is no charge called {p.ChargeCode!.Trim()}. Pick one from the list, or set it up under Charge codes first."));
            else if (code.IsRent && code.Code != ChargeCodes.RentFor(header.Type))
            {
                problems.Add(new ScheduleProblem(p.Row, ScheduleField.Charge,
                    $"Payment {p.Row + 1} is {code.LabelEn}, and this is a {Words(header.Type)} lease, whose rent is {rentWord}. " +
                    $"Choose {rentWord}, or change the lease type."));
                // The row is dropped from rows so the wrong rent code is reported once and not
                // again as a gap or misplaced period.
                code = null;
            }

            if (p.Due is null)
                problems.Add(new ScheduleProblem(p.Row, ScheduleField.Due,
                    $"Payment {p.Row + 1} needs the date it is due."));

            var isRent = code?.IsRent == true;
            if (p.Amount is null)
                problems.Add(new ScheduleProblem(p.Row, ScheduleField.Amount,
                    isRent
                        ? $"Payment {p.Row + 1} needs its amount as on the cheque, or 0 for a rent-free period."
                        : $"Payment {p.Row + 1} needs its amount as on the cheque."));
            else if (p.Amount.Value.Value < 0)
                problems.Add(new ScheduleProblem(p.Row, ScheduleField.Amount,
                    $"Payment {p.Row + 1} is negative. Type the amount the tenant pays; a refund is not part of the schedule."));
            else if (p.Amount.Value.IsZero && !isRent && code is not null)
                problems.Add(new ScheduleProblem(p.Row, ScheduleField.Amount,
                    $"Payment {p.Row + 1} is nil, and a {code.LabelEn} of nil is not a payment. Remove the row instead."));

            var cheque = p.ChequeNo?.Trim() ?? "";
            if (cheque.Length > 0)
            {
                // Numbers compare ignoring case and surrounding spaces, so "A12" and " a12" are
                // the same cheque; the first row that used it is the one the message points back
                // to.
                if (chequeRows.TryGetValue(cheque, out var firstAt))
                    problems.Add(new ScheduleProblem(p.Row, ScheduleField.Cheque,
                        $"Cheque {cheque} is already payment {firstAt + 1}. Each cheque is one payment; check the number."));
                else
                    chequeRows[cheque] = p.Row;

                // A cheque number on a nil rent payment is refused, because step 5 only keeps
                // cheques for rent with an amount above zero.
                if (isRent && p.Amount is { } rentAmount && rentAmount.IsZero)
                    problems.Add(new ScheduleProblem(p.Row, ScheduleField.Cheque,
                        $"Payment {p.Row + 1} is a rent-free period, which no cheque pays. Clear the cheque number, or type the amount it is drawn for."));
            }

            // Naming only one end of a period is refused whether the payment is rent or not.
            if ((p.CoveredFrom is null) != (p.CoveredTo is null))
                problems.Add(new ScheduleProblem(p.Row, p.CoveredFrom is null ? ScheduleField.From : ScheduleField.To,
                    $"Payment {p.Row + 1} needs both ends of the period it pays for, or neither."));
            else if (p.CoveredFrom is { } from && p.CoveredTo is { } to)
            {
                if (to < from)
                    problems.Add(new ScheduleProblem(p.Row, ScheduleField.To,
                        $"Payment {p.Row + 1}'s period ends {D(to)}, before it starts {D(from)}."));
            }
            else if (isRent)
                problems.Add(new ScheduleProblem(p.Row, ScheduleField.From,
                    $"Payment {p.Row + 1} is rent and needs the period it pays for. Choose Spread the term evenly, or type it."));

            if (code is not null)
                rows.Add((p, code));
        }

        var rentRows = rows.Where(r => r.Code.IsRent).ToList();
        // A charge-only schedule names nothing that could be wrong about it, so when the rest of
        // it is right the rent is the one gap left. A schedule that is empty, or whose charges
        // already have problems, is better served by its own message than by one about rent.
        if (rentRows.Count == 0 && payments.Count > 0
            && problems.All(p => p.Field != ScheduleField.Charge))
            problems.Add(new ScheduleProblem(-1, ScheduleField.Schedule,
                $"The schedule has no rent. Add a payment with the charge {rentWord} for each rent cheque; a " +
                $"rent-free lease is one {rentWord} row at 0 covering the term."));
        if (payments.Count == 0)
            problems.Add(new ScheduleProblem(-1, ScheduleField.Schedule,
                $"The schedule is empty. Add a payment with the charge {rentWord} for each rent cheque, then the deposit and any fees."));

        // 2. The rent periods, in order, each exactly a whole number of months.
        var dated = rentRows
            .Where(r => r.P.CoveredFrom is { } f && r.P.CoveredTo is { } t && t >= f)
            .OrderBy(r => r.P.CoveredFrom).ThenBy(r => r.P.Row)
            .ToList();

        var monthsOf = new Dictionary<int, int>(); // payment row -> months taken from the term
        // The period checks need a known, forward term and every rent row dated; otherwise the
        // problems already listed explain what is missing, and a gap report built on partial rows
        // would mislead.
        if (months > 0 && dated.Count == rentRows.Count && rentRows.Count > 0)
        {
            // Where the next rent period is due to start.
            var expectedFrom = start;
            var termMonth = 0;
            int? previousRow = null;
            foreach (var (p, _) in dated)
            {
                var from = p.CoveredFrom!.Value;
                var to = p.CoveredTo!.Value;

                if (from > expectedFrom)
                {
                    problems.Add(new ScheduleProblem(p.Row, ScheduleField.From,
                        $"Nothing pays rent for {D(expectedFrom)} to {D(from.AddDays(-1))}. If that period is rent free, add a {rentWord} payment at 0 covering it; otherwise start payment {p.Row + 1}'s period on {D(expectedFrom)}."));
                }
                else if (from < expectedFrom)
                {
                    // A period that reaches back over one that is already paid for would add
                    // two charges for the same month, and the engine takes what it is handed.
                    problems.Add(new ScheduleProblem(p.Row, ScheduleField.From,
                        previousRow is null
                            ? $"Payment {p.Row + 1}'s period starts {D(from)}, before the lease starts {D(start)}. Start it on {D(start)}."
                            : $"Rent for {D(from)} to {D(Min(to, expectedFrom.AddDays(-1)))} is already paid by payment {previousRow.Value + 1}. Start payment {p.Row + 1}'s period on {D(expectedFrom)}."));
                }

                // MonthsBetween gives a first count, and the loop below overrides it when the
                // period lines up with the term's months; n of 0 means neither found a whole
                // number.
                var n = LeaseTerm.MonthsBetween(from, to);
                // A period that starts on a month of the term is counted in the term's own
                // months, so it is a whole number of them when it ends the day before one.
                if (from == expectedFrom && start.AddMonths(termMonth) == from)
                    for (var m = 1; termMonth + m <= months; m++)
                        if (start.AddMonths(termMonth + m).AddDays(-1) == to) { n = m; break; }
                // The last rent period may end part-way through a month where the lease itself
                // ends: it takes the rest of the term's months and carries the part month.
                var isLastPeriod = p.Row == dated[dated.Count - 1].P.Row;
                // Only the last period, starting exactly on a term month and ending on the lease's
                // last day, may carry the stub days; it takes all the months still left, so
                // termMonth reaches months exactly.
                var isPartMonthPeriod = isLastPeriod && stubDays > 0
                    && from == expectedFrom && start.AddMonths(termMonth) == from && to == end;
                // When the part-month period is taken, none of the whole-month checks below run
                // for it.
                if (isPartMonthPeriod)
                    n = months - termMonth;
                else if (n == 0)
                    problems.Add(new ScheduleProblem(p.Row, ScheduleField.To,
                        $"Payment {p.Row + 1} covers {D(from)} to {D(to)}, which is not a whole number of months. Only " +
                        $"the last rent period may end part-way through a month, where the lease itself ends; end this one on " +
                        $"{D(isLastPeriod && stubDays > 0 && to != end ? end : LeaseTerm.NearestWholeMonthEnd(from, to))}."));
                else if (from == expectedFrom && start.AddMonths(termMonth) != from)
                    problems.Add(new ScheduleProblem(p.Row, ScheduleField.From,
                        $"Payment {p.Row + 1}'s period should start {D(start.AddMonths(termMonth))}, a whole number of months " +
                        $"from the lease start."));
                else if (from == expectedFrom && start.AddMonths(termMonth + n).AddDays(-1) != to)
                    problems.Add(new ScheduleProblem(p.Row, ScheduleField.To,
                        $"Payment {p.Row + 1}'s period should end {D(start.AddMonths(termMonth + n).AddDays(-1))}, a whole number " +
                        $"of months from the lease start."));

                monthsOf[p.Row] = n;
                termMonth += n;
                // expectedFrom only moves forward, so a period lying wholly inside one already
                // paid for does not pull it back and hide a later gap.
                if (to.AddDays(1) > expectedFrom)
                    expectedFrom = to.AddDays(1);
                previousRow = p.Row;
            }

            var last = dated[dated.Count - 1].P;
            // After all periods, expectedFrom should be exactly the day after the lease ends.
            // Below it leaves days unpaid; above it pays past the end.
            if (expectedFrom <= end)
                problems.Add(new ScheduleProblem(last.Row, ScheduleField.To,
                    $"Rent is paid to {D(expectedFrom.AddDays(-1))} and the lease runs to {D(end)}. Extend the last period, " +
                    $"or add the payments for {D(expectedFrom)} to {D(end)}."));
            else if (expectedFrom.AddDays(-1) > end)
                problems.Add(new ScheduleProblem(last.Row, ScheduleField.To,
                    $"Payment {last.Row + 1} pays rent to {D(expectedFrom.AddDays(-1))}, past the end of the lease {D(end)}. " +
                    $"End it on {D(end)}, or extend the lease."));
        }

        // 3. Each payment's amount net of VAT. A charge that carries standard VAT has it taken
        //    out of the gross at the rate in force; anything else is net as it stands.
        var nets = new Dictionary<int, Fils>();
        foreach (var (p, code) in rows)
        {
            // Negative or missing amounts were reported above; skipping them keeps them out of
            // nets, and the early return below means nets is never read for them.
            if (p.Amount is not { } amount || amount.Value < 0) continue;

            // What the VAT is worked out from. Rent is taxed on the day it is due; anything
            // else on the first day of its period.
            var on = code.IsRent ? (p.Due ?? start) : (p.CoveredFrom ?? start);

            if (code.Treatment != VatTreatment.Standard)
            {
                nets[p.Row] = amount;
                continue;
            }

            // A missing rate is a problem of the schedule, not an exception, so it joins the
            // single list the landlord sees.
            if (rateFor(code, on) is not { } rate)
            {
                problems.Add(new ScheduleProblem(p.Row, ScheduleField.Amount,
                    $"No standard VAT rate is in force on {D(on)}, so the VAT in payment {p.Row + 1} cannot be taken " +
                    $"out of it. Set the rate up under Tax rates first."));
                continue;
            }
            nets[p.Row] = VatArithmetic.NetOfGross(amount, rate);
        }

        // Nothing is produced while any problem stands, so every step below may assume dates and
        // amounts are present and every rent period is whole.
        if (problems.Count > 0)
            return new ScheduleDerivation(null, Array.Empty<Pdc>(), Array.Empty<LeaseChargeLine>(), problems, notes);

        // 4. One monthly rent charge a month, for the whole term.
        var monthly = new List<Fils>();
        var roundedPeriods = new List<string>();
        var stubRent = Fils.Zero;
        // A lease with a part month is treated as one flat rent only when a single rent period
        // pays for it; with several periods the part month belongs to the last one alone and is
        // split from that period's own days.
        var onePeriod = stubDays == 0 || dated.Count == 1;

        // Splits a period with a part month, keeping the part month's rent for the lease's stub.
        Fils[] SplitWithStub(Fils net, int wholeMonths, int periodDays)
        {
            // The stub rent is captured here and read when the lease is built; only one call ever
            // reaches this, on the single flat rent or the last period.
            var (whole, stub) = SplitWithPartMonth(net, wholeMonths, periodDays, stubDays);
            stubRent = stub;
            return whole;
        }

        // monthsOf holds an entry for every dated row only because step 2 ran; reaching here means
        // there were no problems, which in turn means months is positive and every rent row is
        // dated.
        if (onePeriod && IsOneFlatRent(dated.Select(r => r.P).ToList(), monthsOf))
        {
            // One flat rent: the rent periods together, net, split evenly over the term's
            // months, with any part month at the end worked out by days.
            var net = dated.Aggregate(Fils.Zero, (a, r) => a + nets[r.P.Row]);
            // The day count runs from start to end inclusive, so a term of 1 January to 15
            // February is 46 days and the stub takes its share of the net by those days.
            var monthlyCashRentInFils = stubDays > 0 ? SplitWithStub(net, months, end.DayNumber - start.DayNumber + 1) : StraightLineEngine.EvenSplitFinalRemainder(net, months);
            monthly.AddRange(monthlyCashRentInFils);
            if (months > 1 && monthlyCashRentInFils.Last() != monthlyCashRentInFils[0])
                notes.Add(
                    $"The rent is one flat rent of {monthlyCashRentInFils[0].ToMajor():N2} a month. It does not divide evenly " +
                    $"into the {months} months, so the last month carries what is left over ({monthlyCashRentInFils.Last().ToMajor():N2}). " +
                    $"Nothing is straight-lined.");
        }
        else
        {
            // Each rent period is divided over the months it covers on its own.
            foreach (var (p, _) in dated)
            {
                var m = monthsOf[p.Row];
                var net = nets[p.Row];
                var monthlyCashRentInFils = (stubDays > 0 && p.Row == dated[dated.Count - 1].P.Row)
                    ? SplitWithStub(net, m, p.CoveredTo!.Value.DayNumber - p.CoveredFrom!.Value.DayNumber + 1)
                    : StraightLineEngine.EvenSplitFinalRemainder(net, m);
                monthly.AddRange(monthlyCashRentInFils);
                if (m > 1 && monthlyCashRentInFils.Last() != monthlyCashRentInFils[0])
                    roundedPeriods.Add($"payment {p.Row + 1}");
            }
        }

        // Equal neighbouring months merge, so a flat rent with a remainder becomes two steps:
        // months at the even amount and one last month at the rest.
        var segments = ToSegments(monthly);

        var lease = new Lease(header.LeaseId, header.EntityId, header.PropertyId, header.TenantName,
            header.Type, start, segments,
            PredecessorLeaseId: string.IsNullOrWhiteSpace(header.PredecessorLeaseId) ? null : header.PredecessorLeaseId,
            Stub: stubDays > 0 ? new LeaseStub(stubDays, stubRent) : null);
        // The steps should always end on the term's end; a mismatch here comes from the
        // arithmetic, not the landlord, hence the internal wording.
        if (lease.EndDate != end)
            return new ScheduleDerivation(null, Array.Empty<Pdc>(), Array.Empty<LeaseChargeLine>(),
                new[] { new ScheduleProblem(-1, ScheduleField.Schedule, $"internal: the rent steps end {D(lease.EndDate)} against a term ending {D(end)}") }, notes);

        if (stubDays > 0)
            notes.Add($"The term is {Lease.TermInWords(months, stubDays)}, so it ends part-way through a month. " +
                      (stubRent.IsZero
                          ? (stubDays == 1 ? "The last day is rent free." : $"The last {stubDays} days are rent free.")
                          : $"{(stubDays == 1 ? "The last day carries " : $"The last {stubDays} days carry ")}{stubRent.ToMajor():N2} of the rent, worked out by days."));
        if (roundedPeriods.Count > 0)
            notes.Add(
                $"The rent in {Join(roundedPeriods)} does not divide evenly into its months, so the last month of each " +
                $"such period carries what is left over. That shows as extra steps a few hundredths apart, and the rent " +
                $"is straight-lined exactly.");

        // 5. The cheques: every rent payment with an amount. A rent-free period is not a
        //    cheque, because nothing was paid.
        var cheques = new List<Pdc>();
        var keptByRef = new List<string>();
        foreach (var (p, _) in dated)
        {
            // A rent-free period has nothing to hold, so it yields no cheque; its months are still
            // in the rent steps.
            if (p.Amount is not { } amount || amount.IsZero) continue;

            var reference = p.ChequeNo?.Trim() ?? "";
            if (reference.Length == 0)
            {
                // A cheque with no number is kept under a reference made from the lease and
                // its row.
                reference = $"{header.LeaseId}-{p.Row + 1:D2}";
                keptByRef.Add($"payment {p.Row + 1} as {reference}");
            }
            cheques.Add(new Pdc(
                reference, header.LeaseId, header.EntityId, header.PropertyId,
                PdcDirection.Received, amount, nets[p.Row], p.Due!.Value,
                p.CoveredFrom!.Value, p.CoveredTo!.Value,
                PdcState.OnHand, null));
        }
        if (keptByRef.Count > 0)
            notes.Add($"No cheque number on {Join(keptByRef)}: kept in the cheque register under that reference, because its due date is what raises the rent invoice.");

        // 6. Every other payment is one charge on the lease. A payment covering a period keeps
        //    it; one without runs over the whole term.
        var charges = new List<LeaseChargeLine>();
        foreach (var (p, code) in rows.Where(r => !r.Code.IsRent).OrderBy(r => r.P.Row))
        {
            // A charge with no period runs over the whole lease term.
            var from = p.CoveredFrom ?? start;
            var to = p.CoveredTo ?? end;
            // The line number is its position among the charges, counted from zero in the order of
            // the file.
            charges.Add(new LeaseChargeLine(header.LeaseId, charges.Count, code.Code, nets[p.Row], from, to));

            if (!string.IsNullOrWhiteSpace(p.ChequeNo))
                notes.Add($"Cheque {p.ChequeNo.Trim()} ({code.LabelEn}) is not kept in the cheque register, which holds " +
                          $"the rent cheques. The {code.LabelEn.ToLowerInvariant()} is on the lease as a charge.");
        }

        foreach (var (p, _) in rows)
        {
            // A due date after the lease is noted but not refused, since it is only a likely slip
            // of the year.
            if (p.Due is { } due && due > end)
                notes.Add($"Payment {p.Row + 1} is due {D(due)}, after the lease ends {D(end)}. That is allowed, but check the year.");
        }

        return new ScheduleDerivation(lease, cheques, charges, Array.Empty<ScheduleProblem>(), notes);
    }

    /// <summary>
    /// Splits the net rent for a period of whole months and a part month. The part month's share,
    /// its days over the period's days, comes off first. The rest is split evenly over the whole
    /// months, with the last month carrying what is left over.
    /// </summary>
    /// <param name="net">Net rent for the whole period in fils.</param>
    /// <param name="wholeMonths">Number of months in the period.</param>
    /// <param name="periodDays">Total days covered by the period.</param>
    /// <param name="stubDays">Number of extra days at the end of the period.</param>
    /// <returns>
    /// A tuple containing the monthly rent array and the stub rent in fils.
    /// </returns>
    public static (Fils[] Monthly, Fils StubRentInFils) SplitWithPartMonth(Fils net, int wholeMonths, int periodDays, int stubDays)
    {
        // The part month's share is truncated toward zero, so any fraction of a fils stays with
        // the whole months. Example: net 100,000 over 395 days with 30 stub days gives 3,000,000 /
        // 395 = 7,594 for the stub, and 92,406 is split over the months.
        var stubRentFils = new Fils(net.Value * stubDays / periodDays);
        // With no whole months the whole net would be lost except the stub share; callers only
        // reach here with months of at least one, because a shorter term is refused before step 4.
        var monthlyCashRentInFils = wholeMonths > 0 ? StraightLineEngine.EvenSplitFinalRemainder(net - stubRentFils, wholeMonths) : Array.Empty<Fils>();
        return (monthlyCashRentInFils, stubRentFils);
    }

    /// <summary>
    /// Runs equal monthly rents together as <see cref="RentSegment"/>s: each run of consecutive
    /// months at the same rent is one segment.
    /// </summary>
    public static List<RentSegment> ToSegments(IEnumerable<Fils> monthly)
    {
        var segments = new List<RentSegment>();
        foreach (var rent in monthly)
        {
            if (segments.Count > 0 && segments[^1].MonthlyCashRent == rent)
                segments[^1] = segments[^1] with { Months = segments[^1].Months + 1 };
            else
                segments.Add(new RentSegment(1, rent));
        }
        return segments;
    }

    /// <summary>
    /// One segment, in words.
    /// </summary>
    /// <param name="s">Segment to format.</param>
    /// <returns>
    /// Human-readable description of the segment's duration and rent amount.
    /// </returns>
    public static string StepWords(RentSegment s) =>
        s.MonthlyCashRent.IsZero
            ? $"{s.Months} month{(s.Months == 1 ? "" : "s")} rent free"
            : $"{s.Months} month{(s.Months == 1 ? "" : "s")} at {s.MonthlyCashRent.ToMajor():N2}";

    private static string Words(LeaseType t) => t switch
    {
        LeaseType.ResidentialExempt => "residential",
        LeaseType.CommercialStandard => "commercial",
        _ => "short-stay",
    };

    /// <summary>
    /// Used for the overlap message, so the repeated span it names never runs past the end of the
    /// period.
    /// </summary>
    private static DateOnly Min(DateOnly a, DateOnly b) => a < b ? a : b;
    private static string D(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static string Join(List<string> items) => items.Count switch
    {
        <= 1 => string.Concat(items),
        2 => items[0] + " and " + items[1],
        _ => string.Join(", ", items.Take(items.Count - 1)) + " and " + items[^1],
    };
}
