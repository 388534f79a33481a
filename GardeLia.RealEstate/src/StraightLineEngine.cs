using GardeLia.Kernel;

namespace GardeLia.RealEstate;

/// <summary>
/// Straight-line rent engine.
///
/// Only the final period of each straight-lined run absorbs the rounding difference,
/// so the straight-line amounts total the net consideration exactly, to the fil.
/// Leases that are not straight-lined keep their cash amounts.
/// </summary>
public static class StraightLineEngine
{
    /// <summary>
    /// Spreads <paramref name="total"/> evenly over <paramref name="n"/> parts,
    /// giving the integer remainder to the <i>final</i> part so the series stays
    /// both even until then and exact to the fil.
    /// </summary>
    public static Fils[] EvenSplitFinalRemainder(Fils total, int n)
    {
        if (n <= 0) throw new ArgumentOutOfRangeException(nameof(n));
        // Integer division truncates, so every part but the last is the same whole amount of fils.
        long even = total.Value / n;
        var parts = new Fils[n];
        for (int k = 0; k < n - 1; k++) parts[k] = new Fils(even);
        // The last part takes the remainder: 1000 over 3 gives 333, 333, 334. For a negative
        // total, integer division truncates toward zero, so the last part carries the negative
        // remainder.
        parts[n - 1] = new Fils(total.Value - even * (n - 1));
        return parts;
    }

    /// <summary>Cash rent per 0-based period, walking the segments in order.</summary>
    private static Fils[] RentByPeriod(Lease lease)
    {
        var rent = new Fils[lease.TotalMonths];
        int k = 0;
        // Assumes the segment months sum to TotalMonths; a longer run would overrun the array.
        foreach (var seg in lease.Segments)
            for (int j = 0; j < seg.Months; j++) rent[k++] = seg.MonthlyCashRent;
        return rent;
    }

    /// <summary>True only for a straight-lined, non-flat lease.</summary>
    private static bool Smooths(Lease lease) =>
        lease.Type.IsStraightLined() && !lease.IsFlat;

    public static IReadOnlyList<ScheduleMonth> Generate(Lease lease)
    {
        // An amended lease is generated from its original segments, then each
        // amendment is applied through Modify at its own index.
        var amendments = lease.Amendments;
        if (amendments is { Count: > 0 })
        {
            // History i holds the segments in force before amendment i, and the final entry holds
            // the current segments. Each step therefore rebuilds from the terms that applied at
            // that point.
            var histories = amendments.Select(a => a.PriorSegments).Append(lease.Segments).ToList();
            // Clearing Amendments stops this call from recursing back into the amendment branch.
            var current = Generate(lease with { Segments = histories[0], Amendments = null });
            for (int i = 0; i < amendments.Count; i++)
                current = Modify(current, amendments[i].FromIndex,
                                 lease with { Segments = histories[i + 1], Amendments = null });
            return current;
        }

        int n = lease.TotalMonths;
        // An empty term gives an empty schedule rather than a divide by zero in the even split.
        if (n == 0) return Array.Empty<ScheduleMonth>();
        // A lease not starting on the 1st, or ending with a part period, is
        // scheduled over the calendar months it runs through.
        if (!lease.StartsOnTheFirst || lease.Stub is not null)
            return WithPartPeriods(lease);
        return WholeMonths(lease, n);
    }

    /// <summary>
    /// A lease whose every period is a whole month: one schedule row per period.
    /// </summary>
    private static IReadOnlyList<ScheduleMonth> WholeMonths(Lease lease, int n)
    {
        var rent = RentByPeriod(lease);
        var straight = Smooths(lease)
            ? EvenSplitFinalRemainder(lease.TotalNetConsideration, n) : rent;
        var months = new ScheduleMonth[n];
        for (int i = 0; i < n; i++)
        {
            var beginning = lease.MonthAt(i);
            var ending = lease.PeriodEnd(i);
            months[i] = new ScheduleMonth(i, beginning, rent[i], straight[i],
                                          beginning, ending, ending.DayNumber - beginning.DayNumber + 1);
        }
        return months;
    }

    /// <summary>
    /// A lease whose periods are not whole calendar months. Each period's cash rent is
    /// spread over the calendar months it overlaps by days, the last overlapping month
    /// taking the remainder. When straight-lined, the net consideration is weighted by
    /// the days the lease occupies in each month, the last month absorbing the remainder.
    /// </summary>
    private static IReadOnlyList<ScheduleMonth> WithPartPeriods(Lease lease)
    {
        var spans = CalendarSpans(lease);
        var onLine = new Fils[spans.Count];
        // Every calendar month starts at zero because several periods can add into the same month.
        for (int i = 0; i < onLine.Length; i++) onLine[i] = Fils.Zero;

        var rent = RentByPeriod(lease);
        // The part period, if any, is the last row at its own cash rent.
        var rows = new List<(DateOnly Beginning, DateOnly Ending, Fils Rent)>(rent.Length + 1);
        for (int i = 0; i < rent.Length; i++)
            rows.Add((lease.MonthAt(i), lease.PeriodEnd(i), rent[i]));
        if (lease.Stub is { } stub)
            rows.Add((lease.MonthAt(rent.Length), lease.EndDate, stub.CashRent));

        var rowRent = rows.Select(x => x.Rent).ToArray();
        for (int r = 0; r < rowRent.Length; r++)
        {
            var beginning = rows[r].Beginning;
            var ending = rows[r].Ending;
            int rowDays = ending.DayNumber - beginning.DayNumber + 1;

            // A month's amount is the part of every period within it.
            var overlap = new List<(int Month, int Days)>();
            for (int m = 0; m < spans.Count; m++)
            {
                // The overlap is the later of the two beginnings to the earlier of the two
                // endings. It is empty when to falls before from.
                var from = spans[m].Beginning > beginning ? spans[m].Beginning : beginning;
                var to = spans[m].Ending < ending ? spans[m].Ending : ending;
                if (to >= from) overlap.Add((m, to.DayNumber - from.DayNumber + 1));
            }

            long allocated = 0;
            for (int k = 0; k < overlap.Count; k++)
            {
                // The last overlapping month takes what is left, so each period's cash is moved
                // whole. For example, 3000 over 30 days split 10 and 20 gives 1000 and 2000.
                long part = k == overlap.Count - 1
                    ? rowRent[r].Value - allocated
                    : rowRent[r].Value * overlap[k].Days / rowDays;
                allocated += part;
                onLine[overlap[k].Month] += new Fils(part);
            }
        }

        var straight = onLine;
        if (Smooths(lease))
        {
            straight = new Fils[spans.Count];
            long net = lease.TotalNetConsideration.Value;
            long lined = 0;
            for (int m = 0; m < spans.Count; m++)
            {
                // A day-weighted share of the net consideration goes to each month, with the final
                // calendar month taking the rounding. The straight line therefore totals the net
                // exactly, provided TotalDays equals the sum of the span days.
                long part = m == spans.Count - 1
                    ? net - lined : net * spans[m].Days / lease.TotalDays;
                lined += part;
                straight[m] = new Fils(part);
            }
        }

        var months = new ScheduleMonth[spans.Count];
        for (int m = 0; m < spans.Count; m++)
            months[m] = new ScheduleMonth(m, spans[m].Month, onLine[m], straight[m],
                                          spans[m].Beginning, spans[m].Ending, spans[m].Days);
        return months;
    }

    /// <summary>The calendar months a lease runs through, with the part it occupies.</summary>
    private static List<(DateOnly Month, DateOnly Beginning, DateOnly Ending, int Days)>
        CalendarSpans(Lease lease)
    {
        var spans = new List<(DateOnly, DateOnly, DateOnly, int)>();
        // Both bounds are moved to the first of their month, so the loop visits every calendar
        // month touched, including part months at either end.
        var month = new DateOnly(lease.StartDate.Year, lease.StartDate.Month, 1);
        var last = new DateOnly(lease.EndDate.Year, lease.EndDate.Month, 1);
        while (month <= last)
        {
            var monthEnd = month.AddMonths(1).AddDays(-1);
            // Only the first and last months are clipped to the lease dates; the months between
            // are counted in full.
            var occupied = month < lease.StartDate ? lease.StartDate : month;
            var departed = monthEnd > lease.EndDate ? lease.EndDate : monthEnd;
            spans.Add((month, occupied, departed, departed.DayNumber - occupied.DayNumber + 1));
            month = month.AddMonths(1);
        }
        return spans;
    }

    /// <summary>
    /// Re-estimates a schedule over the amended lease's remaining term. Rows before
    /// <paramref name="modIndex"/> are kept unchanged; the amended net consideration less
    /// the straight line already recognised is spread evenly over the remaining months,
    /// the last month absorbing the remainder. Leases starting mid-month or ending with
    /// a part period cannot be amended here.
    /// </summary>
    public static IReadOnlyList<ScheduleMonth> Modify(
        IReadOnlyList<ScheduleMonth> original, int modIndex, Lease amendedLease)
    {
        // modIndex equal to Count is allowed: everything is kept and the amended term must extend
        // past the original.
        if (modIndex < 0 || modIndex > original.Count) throw new ArgumentOutOfRangeException(nameof(modIndex));
        if (!amendedLease.StartsOnTheFirst)
            throw new PostingException(
                "amending a lease that starts mid-month is not built: its schedule is "
                + "indexed by calendar month and this reschedule is indexed by lease month, "
                + "so the modification point would move");
        if (amendedLease.Stub is not null)
            throw new PostingException(
                "amending a lease whose term ends part-way through a month is not built: "
                + "its last schedule row is a part month, which this reschedule, indexed by "
                + "whole lease months, would drop");

        var kept = original.Take(modIndex).ToList();           // earn-to-date, unchanged
        // The straight line already recognised stays fixed. Only the amount not yet recognised is
        // spread again.
        var straightAccrued = kept.Aggregate(Fils.Zero, (a, r) => a + r.StraightLine);

        int remainingMonths = amendedLease.TotalMonths - modIndex;
        // With no months left there would be nothing to absorb the difference, so this is rejected
        // rather than dropped.
        if (remainingMonths <= 0) throw new PostingException("amended term has no remaining months after the modification point");

        // The remaining straight line is the amended net consideration less the
        // straight line already recognised, spread evenly over what's left.
        var remainingStraight = EvenSplitFinalRemainder(
            amendedLease.TotalNetConsideration - straightAccrued, remainingMonths);

        // Cash per month over the amended lease's own term.
        var cash = new Fils[amendedLease.TotalMonths];
        int ci = 0;
        foreach (var seg in amendedLease.Segments)
            for (int m = 0; m < seg.Months; m++) cash[ci++] = seg.MonthlyCashRent;

        var remaining = new List<ScheduleMonth>();
        for (int k = 0; k < remainingMonths; k++)
        {
            int absIndex = modIndex + k;
            var beginning = amendedLease.MonthAt(absIndex);
            var ending = amendedLease.PeriodEnd(absIndex);
            // Cash is looked up by absolute lease index, while the straight line is looked up by
            // offset from the modification point.
            remaining.Add(new ScheduleMonth(absIndex, beginning, cash[absIndex], remainingStraight[k],
                                            beginning, ending, ending.DayNumber - beginning.DayNumber + 1));
        }
        return kept.Concat(remaining).ToList();
    }

    /// <summary>
    /// Trims a schedule at an early termination and works out the balance left.
    /// </summary>
    /// <param name="schedule">The full schedule.</param>
    /// <param name="termIndex">The schedule index of the first period no longer earned.</param>
    /// <param name="contractuallyDueAtTermination">Cash rent contractually due by that point.</param>
    /// <returns>
    /// The schedule trimmed to the termination point, and the rent due by then less the
    /// straight line earned.
    /// </returns>
    public static (IReadOnlyList<ScheduleMonth> Schedule, Fils Balance) Terminate(
        IReadOnlyList<ScheduleMonth> schedule, int termIndex, Fils contractuallyDueAtTermination)
    {
        // termIndex equal to Count keeps the whole schedule.
        if (termIndex < 0 || termIndex > schedule.Count) throw new ArgumentOutOfRangeException(nameof(termIndex));
        var trimmed = schedule.Take(termIndex).ToList();
        var earned = trimmed.Aggregate(Fils.Zero, (a, r) => a + r.StraightLine);
        // A positive balance means more rent is due than the straight line earned; a negative
        // balance means the reverse.
        return (trimmed, contractuallyDueAtTermination - earned);
    }
}
