namespace GardeLia.Kernel;

/// <summary>
/// A lease — commercial or residential — with its rent <see cref="Segments"/> and any
/// lease-modification <see cref="Amendments"/>:
/// <list type="bullet">
/// <item>A <b>renewal</b> is ONE lease carrying both segments (with <c>PredecessorLeaseId</c> pointing to the prior lease).</item>
/// <item>An <b>amendment</b> is ONE lease carrying segments plus Amendments.</item>
/// <item>An <b>assignment</b> is ONE lease whose tenant name changed (TenantName is current).</item>
/// </list>
/// Money is always an exact <see cref="Fils"/> integer. No floats, no clock reads.
/// </summary>
public sealed record LeaseMaster(
    string Id,
    string EntityId,
    string PropertyId,
    string TenantName,
    string LeaseType,
    DateOnly StartDate,
    IReadOnlyList<LeaseSegment> Segments,
    string? PredecessorLeaseId = null,
    DateOnly? TerminatedOn = null,
    IReadOnlyList<LeaseAmendmentMaster>? Amendments = null,
    int StubDays = 0,
    Fils StubCashRent = default)
{
    /// <summary>
    /// Summed across every segment, so two segments of 12 and 24 months give 36. An empty Segments
    /// list gives 0, and a null Segments throws. StubDays is not counted here, so a stub period
    /// never adds a partial month.
    /// </summary>
    public int TotalMonths => Segments.Sum(s => s.Months);

    /// <summary>
    /// The lease's anchor at the first of the StartDate's month. A DateOnly is immutable,
    /// so this is pure and replay-stable.
    /// </summary>
    public DateOnly StartMonth => new DateOnly(StartDate.Year, StartDate.Month, 1);
}
