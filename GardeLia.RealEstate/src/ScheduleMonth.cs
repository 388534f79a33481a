using GardeLia.Kernel;

namespace GardeLia.RealEstate;

/// <summary>One month of a lease, carrying both rents at once.</summary>
///
/// <paramref name="Index"/> counts the months from the lease's start, from zero.
///
/// <paramref name="CashRent"/> is the rent invoiced this month. <paramref name="StraightLine"/>
/// is the rent recognised this month when the lease's rent is spread evenly over its term.
///
/// <paramref name="Days"/> counts the days this month is charged for; zero means a full
/// month.
public sealed record ScheduleMonth(
    int Index,
    DateOnly Month,
    Fils CashRent,
    Fils StraightLine,
    DateOnly From = default,
    DateOnly To = default,
    int Days = 0)
{
    /// <summary>What straight line recognises beyond what is invoiced this month.</summary>
    public Fils StraightLineAdjustment => StraightLine - CashRent;

    /// <summary>
    /// True when this month is charged for only some of its days.
    /// </summary>
    public bool IsPartPeriod => Days > 0 && Days < DateTime.DaysInMonth(Month.Year, Month.Month);
}
