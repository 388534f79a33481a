namespace GardeLia.RealEstate;

using System;
using System.Collections.Generic;
using System.Linq;
using GardeLia.Kernel;

/// <summary>
/// Consecutive whole months at one monthly cash rent. A tenancy is a sequence of
/// these; a rent change is the next segment, not a field.
/// </summary>
public sealed record RentSegment(int Months, Fils MonthlyCashRent);

/// <summary>
/// One rent change to a lease, stored as what it replaced: the segments from
/// <paramref name="FromIndex"/> on.
/// </summary>
public sealed record LeaseAmendment(int FromIndex, IReadOnlyList<RentSegment> PriorSegments);

/// <summary>
/// One charge the lease carries: an amount for a whole number of calendar months.
/// </summary>
/// <remarks>Convention: <paramref name="FromDate"/> is the first day of the period and <paramref name="ToDate"/> the last.</remarks>
public sealed record LeaseChargeLine(string LeaseId, int Seq, string ChargeCode, Fils Amount, DateOnly FromDate, DateOnly ToDate)
{
    /// <summary>The number of calendar months the line covers, counting both end months.</summary>
    public int MonthsCovered => (ToDate.Year - FromDate.Year) * 12 + ToDate.Month - FromDate.Month + 1;

    /// <summary>First day of the month the line's period starts in.</summary>
    public DateOnly FirstMonth => new DateOnly(FromDate.Year, FromDate.Month, 1);
}

/// <summary>
/// Rent owed for a partial final period of fewer days than a month. A lease is whole months
/// (<see cref="Lease.Segments"/>) plus at most one stub.
/// </summary>
public sealed record LeaseStub(int Days, Fils CashRent);

/// <summary>
/// A rental agreement between one owner (Entity) and one tenant over one property.
/// A whole number of rental periods at one rate per segment. <see cref="Segments"/> is the
/// lease itself; everything else about it is derived from them.
/// </summary>
public sealed record Lease(
    string Id,
    string EntityId,
    string PropertyId,
    string TenantName,
    LeaseType Type,
    DateOnly StartDate,
    IReadOnlyList<RentSegment> Segments,
    // The lease this one renews; null when it stands alone.
    string? PredecessorLeaseId = null,
    // Day the lease ended before its term did; null when it ran its term out.
    DateOnly? TerminatedOn = null,
    // Changes to the lease; null when there are none.
    IReadOnlyList<LeaseAmendment>? Amendments = null,
    // The partial final period past the last whole month; null when the term ends on a whole month.
    LeaseStub? Stub = null)
{
    /// <summary>Last day the lease runs: the termination day when it falls before the end date, otherwise the end date.</summary>
    public DateOnly LastDay => (TerminatedOn.HasValue && TerminatedOn.Value < EndDate) ? TerminatedOn.Value : EndDate;

    /// <summary>Whole monthly periods in the lease.</summary>
    public int TotalMonths => Segments.Sum(s => s.Months);

    /// <summary>
    /// The whole lease's rent as one figure, summed segment by segment, plus the stub's rent.
    /// </summary>
    public Fils TotalNetConsideration =>
        Segments.Aggregate(Fils.Zero, (a, s) => a + new Fils(s.MonthlyCashRent.Value * s.Months))
        + (Stub?.CashRent ?? Fils.Zero);

    /// <summary>First day of the month the lease starts in.</summary>
    public DateOnly StartMonth => new DateOnly(StartDate.Year, StartDate.Month, 1);

    /// <summary>Day the whole months end on, before the stub: one day short of exactly the whole months later.</summary>
    public DateOnly WholeMonthsEnd => StartDate.AddMonths(TotalMonths).AddDays(-1);

    /// <summary>Day the lease ends on when it runs its term out, including the stub's days.</summary>
    public DateOnly EndDate => WholeMonthsEnd.AddDays(Stub?.Days ?? 0);

    /// <summary>Length of the term in words, such as "23 months and 30 days".</summary>
    public string TermWords => TermInWords(TotalMonths, Stub?.Days ?? 0);

    /// <summary>A number of whole months with an optional number of days, in words: "23 months and 30 days".</summary>
    public static string TermInWords(int months, int days) =>
        $"{months} month{(months == 1 ? "" : "s")}"
        + (days > 0 ? $" and {days} day{(days == 1 ? "" : "s")}" : "");

    /// <summary>Days in the lease, start and end days inclusive.</summary>
    public int TotalDays => EndDate.DayNumber - StartDate.DayNumber + 1;

    /// <summary>
    /// True when the lease starts on day 1 of a month, so StartMonth equals StartDate and every
    /// period from MonthAt and PeriodEnd is exactly one calendar month. For example, a start on 1
    /// March gives PeriodEnd(0) = 31 March, and 12 months give a WholeMonthsEnd of the last day of
    /// February the next year. Any other start day makes each period cross two calendar months: a
    /// start on 15 March gives PeriodEnd(0) = 14 April. Starts from the 29th on can also land on a
    /// shorter month, where AddMonths clamps to that month's last day, so period starts are no
    /// longer a fixed day of the month. Start on the first is the only case where LeaseChargeLine
    /// months, counted from FirstMonth, line up one-for-one with lease periods.
    /// </summary>
    public bool StartsOnTheFirst => StartDate.Day == 1;

    /// <summary>
    /// The lease runs at one rate for its whole term: every segment carries the same
    /// monthly rent, or the last single month differs only by a small remainder, and
    /// the stub, if there is one, is not rent-free where the term is not (or the reverse).
    /// </summary>
    public bool IsFlat => Segments.Count > 0 && (Segments.All(s => s.MonthlyCashRent == Segments[0].MonthlyCashRent) || IsOneRentWithFinalRemainder) && !HasRentFreeEnd;

    /// <summary>The stub is rent-free while the first segment is not, or the other way round.</summary>
    private bool HasRentFreeEnd =>
        Stub is LeaseStub stub && Segments.Count > 0 && stub.CashRent.IsZero != Segments[0].MonthlyCashRent.IsZero;

    /// <summary>Two segments whose second is a single month carrying the first rate plus a
    /// positive remainder smaller than the number of months.</summary>
    private bool IsOneRentWithFinalRemainder =>
        Segments.Count == 2 && Segments[1].Months == 1
        && Segments[0].MonthlyCashRent.Value >= 0 && Segments[1].MonthlyCashRent.Value - Segments[0].MonthlyCashRent.Value is var r && r > 0 && r < TotalMonths;

    /// <summary>First day of period <paramref name="index"/>: whole months in are months onto the start day.</summary>
    public DateOnly MonthAt(int index) => StartDate.AddMonths(index);

    /// <summary>Last day of period <paramref name="index"/>: one day short of a month in.</summary>
    public DateOnly PeriodEnd(int index) => StartDate.AddMonths(index + 1).AddDays(-1);
}
