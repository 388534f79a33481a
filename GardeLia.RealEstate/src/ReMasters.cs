/*
 * Maps leases, their charge lines and PDCs to and from their stored master records, copying each
 * field across. Lease type, PDC direction and PDC state are stored as enum names through ToString
 * and restored with Enum.Parse, so a stored name that no longer matches an enum member fails to
 * load. A lease stub is flattened to a day count and a cash rent, written as zero and Fils.Zero
 * when the lease has none.
 */
using GardeLia.Kernel;

namespace GardeLia.RealEstate;

/// <summary>
/// Conversion between the RE domain types and the rail's stores: dates and fils never pass through
/// string parsing. Pure data mapping — no persistence, no posting.
/// </summary>
public static class ReMasters
{
    // ---- lease + segments -------------------------------------------------

    public static LeaseMaster ToMaster(this Lease l) => new(
        l.Id, l.EntityId, l.PropertyId, l.TenantName, l.Type.ToString(), l.StartDate,
        l.Segments.Select(s => new LeaseSegment(s.Months, s.MonthlyCashRent)).ToList(),
        l.PredecessorLeaseId, l.TerminatedOn,
        l.Amendments?.Select(a => new LeaseAmendmentMaster(a.FromIndex,
            a.PriorSegments.Select(s => new LeaseSegment(s.Months, s.MonthlyCashRent)).ToList())).ToList(),
        l.Stub?.Days ?? 0, l.Stub?.CashRent ?? Fils.Zero);

    /// <summary>
    /// Stub days of zero or fewer come back as no stub, the inverse of how ToMaster writes a
    /// missing one. A null amendment list stays null.
    /// </summary>
    public static Lease ToLease(this LeaseMaster m) => new(
        m.Id, m.EntityId, m.PropertyId, m.TenantName, Enum.Parse<LeaseType>(m.LeaseType), m.StartDate,
        m.Segments.Select(s => new RentSegment(s.Months, s.MonthlyCashRent)).ToList(),
        m.PredecessorLeaseId, m.TerminatedOn,
        m.Amendments?.Select(a => new LeaseAmendment(a.FromIndex,
            a.PriorSegments.Select(s => new RentSegment(s.Months, s.MonthlyCashRent)).ToList())).ToList(),
        m.StubDays > 0 ? new LeaseStub(m.StubDays, m.StubCashRent) : null);

    /// <summary>
    /// Charge lines carry the same six fields in both directions, with no conversion.
    /// </summary>
    public static LeaseChargeLineMaster ToMaster(this LeaseChargeLine l) => new(
        l.LeaseId, l.Seq, l.ChargeCode, l.Amount, l.FromDate, l.ToDate);

    public static LeaseChargeLine ToChargeLine(this LeaseChargeLineMaster m) => new(
        m.LeaseId, m.Seq, m.ChargeCode, m.Amount, m.FromDate, m.ToDate);

    // ---- PDC --------------------------------------------------------------

    public static PdcMaster ToMaster(this Pdc p) => new(
        p.ChequeNo, p.LeaseId, p.EntityId, p.PropertyId, p.Direction.ToString(),
        p.GrossAmount, p.NetAmount, p.DueDate, p.CoveredFrom, p.CoveredTo, p.State.ToString(), p.ReplacesChequeNo);

    /// <summary>
    /// Enum.Parse throws if the stored direction or state is not a member name.
    /// </summary>
    public static Pdc ToPdc(this PdcMaster m) => new(
        m.ChequeNo, m.LeaseId, m.EntityId, m.PropertyId, Enum.Parse<PdcDirection>(m.Direction),
        m.GrossAmount, m.NetAmount, m.DueDate, m.CoveredFrom, m.CoveredTo, Enum.Parse<PdcState>(m.State), m.ReplacesChequeNo);
}
