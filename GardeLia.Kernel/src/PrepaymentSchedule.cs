namespace GardeLia.Kernel;

/// <summary>
/// Prepaid expenses: paid up front, held as an asset and released to expense month by month
/// across the period the payment covers.
/// </summary>
public sealed record Prepayment(
    string Id,
    string EntityId,
    string PropertyId,
    string Description,
    Fils Amount,
    string PrepaidAccountCode,      // asset GL: prepaid expenses
    string ExpenseAccountCode,      // P/L: the GL it relieves in each later month
    DateOnly CoversFrom,
    DateOnly CoversTo,
    DateOnly EnteredMonth)
{
    /// <summary>
    /// Counts calendar months inclusive of both ends, e.g. 2026-01-15 to 2026-03-02 is 3; a To
    /// before From gives 0 or less.
    /// </summary>
    public int MonthsCovered => (CoversTo.Year - CoversFrom.Year) * 12 + CoversTo.Month - CoversFrom.Month + 1;

    /// <summary>
    /// Day is dropped so adding whole months always lands on the 1st.
    /// </summary>
    public DateOnly FirstMonth => new DateOnly(CoversFrom.Year, CoversFrom.Month, 1);
}

public sealed record PrepaymentRelease(DateOnly Month, Fils Amount, int CaughtUpMonths = 1)
{
    /// <summary>
    /// True when this release folds in months that should have been relieved earlier: the books for those
    /// months are closed, so they cannot be corrected there and then.
    /// </summary>
    public bool IsCatchUp => CaughtUpMonths > 1;
}

public static class PrepaymentSchedule
{
    /// <summary>
    /// Split into one release per covered period, each its own journal: reports any month
    /// asked for directly, and can be reversed on its own. Covered months before the month
    /// the prepayment is entered in are not reopened for a correction: their share is added
    /// to a release in the entry month, which then carries the whole catch-up.
    /// </summary>
    public static IReadOnlyList<PrepaymentRelease> Generate(Prepayment p)
    {
        int n = p.MonthsCovered;
        // An end date in an earlier month than the start is refused here, before EvenSplit could
        // throw.
        if (n < 1)
            throw new PostingException($"prepayment '{p.Id}' covers {p.CoversFrom:yyyy-MM-dd} to {p.CoversTo:yyyy-MM-dd}, " +
                                       "which is not a period; a prepayment must cover at least one month");

        var parts = EvenSplit(p.Amount, n);
        // Only the month of EnteredMonth counts; its day is reset to the 1st so the comparisons
        // below are by month.
        var now = new DateOnly(p.EnteredMonth.Year, p.EnteredMonth.Month, 1);
        var releases = new List<PrepaymentRelease>();

        Fils pendingAmount = Fils.Zero;
        int pendingMonths = 0;
        for (int i = 0; i < n; i++)
        {
            var m = p.FirstMonth.AddMonths(i);
            // Months before the entry month are summed instead of released.
            if (m < now)                             // skipped period: its books are closed
            {
                pendingAmount += parts[i];   // account it, do not reopen it
                pendingMonths++;
                continue;
            }
            if (pendingMonths > 0)
            {
                // If the cover starts after the entry month, the catch-up still dates to the entry
                // month and m is released on its own.
                bool thisMonthIsOpen = m == now;
                releases.Add(new PrepaymentRelease(now,
                    pendingAmount + (thisMonthIsOpen ? parts[i] : Fils.Zero), // plus the entry month's own share
                                pendingMonths + (thisMonthIsOpen ? 1 : 0)));
                pendingAmount = Fils.Zero;
                pendingMonths = 0;
                if (thisMonthIsOpen) continue;       // entry month already absorbed above
            }
            releases.Add(new PrepaymentRelease(m, parts[i]));
        }
        // Example: a cover of Jan to Feb entered in May gives one May release of the whole amount,
        // with CaughtUpMonths 2.
        if (pendingMonths > 0)                       // the whole cover lies before the entry month
            releases.Add(new PrepaymentRelease(now, pendingAmount, pendingMonths));
        return releases;
    }

    /// <summary>Equal parts, remainder in the last one, so the parts always sum to the total.</summary>
    public static Fils[] EvenSplit(Fils total, int n)
    {
        if (n <= 0) throw new ArgumentOutOfRangeException(nameof(n));
        // Integer division truncates toward zero, so for a negative total the remainder is
        // negative too.
        var part = total.Value / n;
        var parts = new Fils[n];
        for (int i = 0; i < n - 1; i++) parts[i] = new Fils(part);
        // Example: 1000 over 3 gives 333, 333, 334.
        parts[n - 1] = new Fils(total.Value - part * (n - 1));
        return parts;
    }
}

public sealed record PrepaymentPosition(Prepayment Prepayment, Fils Released, Fils Unreleased);
