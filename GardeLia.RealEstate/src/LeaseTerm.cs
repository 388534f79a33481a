namespace GardeLia.RealEstate;

/// <summary>Calendar arithmetic on a lease term, measured in whole months.</summary>
public static class LeaseTerm
{
    /// <summary>Whole months between <paramref name="start"/> and <paramref name="end"/> when they are
    /// exactly that many apart, else 0.</summary>
    public static int MonthsBetween(DateOnly start, DateOnly end)
    {
        if (end < start)
            return 0;
        int span = (end.Year - start.Year) * 12 + end.Month - start.Month;
        // Only span and span+1 are tried, at least 1. For example, 2024-01-31 to 2024-02-28 gives
        // span 1, and adding one month clamps to the 29th, minus a day gives the 28th, so the
        // answer is 1.
        for (int n = Math.Max(1, span); n <= span + 1; n++)
            if (start.AddMonths(n).AddDays(-1) == end)   // AddMonths clamps, so the 31st still matches
                return n;
        return 0;
    }

    /// <summary>A term expressed as whole months plus the days from the last whole month's end to
    /// <paramref name="end"/>.</summary>
    public static (int WholeMonths, int ExtraDays) Split(DateOnly start, DateOnly end)
    {
        if (end < start)
            return (0, 0);
        // Starts one month past the calendar difference, then steps back until the whole months
        // end on or before the end date.
        int months = Math.Max(0, (end.Year - start.Year) * 12 + end.Month - start.Month + 1);
        while (months > 0 && start.AddMonths(months).AddDays(-1) > end)
            months--;
        // Extra days run from the last whole month's final day; for example, 2024-01-01 to
        // 2024-03-10 gives 2 months ending 2024-02-29 and 10 days.
        return (months, end.DayNumber - start.AddMonths(months).AddDays(-1).DayNumber);
    }

    /// <summary>The month end nearest <paramref name="end"/> that lies a whole number of months, at
    /// least one, after <paramref name="start"/>.</summary>
    public static DateOnly NearestWholeMonthEnd(DateOnly start, DateOnly end)
    {
        // The nearest candidate and its neighbours on either side are compared; on a tie the first
        // candidate is kept.
        int whole = Math.Max(1, (end.Year - start.Year) * 12 + end.Month - start.Month);
        var best = start.AddMonths(whole).AddDays(-1);
        foreach (var n in new[] { whole - 1, whole + 1 })
        {
            if (n < 1)
                continue;
            var candidate = start.AddMonths(n).AddDays(-1);
            if (Math.Abs(candidate.DayNumber - end.DayNumber) < Math.Abs(best.DayNumber - end.DayNumber))
                best = candidate;
        }

        return best;
    }

    /// <summary>A period of <paramref name="months"/> whole months split into <paramref name="count"/>
    /// consecutive spans, each running to the day before its anniversary. Empty when there are no
    /// months or no spans.</summary>
    public static IReadOnlyList<(DateOnly From, DateOnly To)> EvenSpans(
        DateOnly start, int months, int count)
    {
        var spans = new List<(DateOnly From, DateOnly To)>();
        if (count <= 0 || months <= 0)
            return spans;
        // For example, 12 months in 5 spans gives 2,2,2,2,4, because the last span takes the
        // remainder.
        int baseLen = months / count;
        var cur = start;
        int covered = 0;
        for (int i = 0; i < count; i++)
        {
            // The remainder rides the last slot.
            int len = i == count - 1 ? months - baseLen * (count - 1) : baseLen;
            // When there are more spans than months, each span is forced to one month, so the
            // spans run past the given months.
            if (len < 1)
                len = 1;
            covered += len;
            // Each end is worked out from the start plus the months covered so far, not chained
            // span to span, so a clamped 31st does not drift.
            var n = start.AddMonths(covered);
            spans.Add((cur, n.AddDays(-1)));
            cur = n;
        }

        return spans;
    }
}
