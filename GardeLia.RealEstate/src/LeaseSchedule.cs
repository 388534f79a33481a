using GardeLia.Kernel;

namespace GardeLia.RealEstate;

/// <summary>Header metadata of a lease schedule workbook (the <c>SCHEDULE</c> sheet).</summary>
public sealed record ScheduleHeader(
    string LeaseId,
    string EntityId,
    string PropertyId,
    string TenantName,
    LeaseType Type,
    DateOnly Start,
    DateOnly End,
    string? PredecessorLeaseId = null);

/// <summary>A row-level problem found while reading a schedule workbook.</summary>
public sealed record ScheduleProblem(int Row, ScheduleField Field, string Message);

/// <summary>
/// The result of derivation: the one derived <see cref="Lease"/> (the spine), the
/// <see cref="Pdcs"/> cashflow, and the <see cref="ChargeLines"/> schedule.
/// </summary>
public sealed record ScheduleDerivation(
    Lease? Lease,
    IReadOnlyList<Pdc> Pdcs,
    IReadOnlyList<LeaseChargeLine> ChargeLines,
    IReadOnlyList<ScheduleProblem> Problems,
    IReadOnlyList<string> Warnings)
{
    /// <summary>True when derivation succeeded and the lease and its schedule are available.</summary>
    public bool Derived => Lease is not null && Problems.Count == 0;
}
