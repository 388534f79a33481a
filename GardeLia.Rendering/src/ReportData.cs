using GardeLia.Kernel;

namespace GardeLia.Rendering;

/// <summary>
/// Joins the masters a report is printed off into the rows the books trial.
/// </summary>
public static class ReportData
{
    /// <summary>
    /// Rows come out one per lease in input order; a lease with no segments gets a zero monthly and
    /// annual rent.
    /// </summary>
    public static IReadOnlyList<RentRollRow> RentRollRows(IReadOnlyList<LeaseMaster> leases, DateOnly asOf)
    {
        var rows = new List<RentRollRow>();
        foreach (var lease in leases)
        {
            var monthly = Fils.Zero;
            if (lease.Segments.Count > 0)
            {
                // Before the first segment starts, the first segment's rent stands.
                monthly = lease.Segments[0].MonthlyCashRent;
                var cursor = lease.StartMonth;
                var found = false;
                foreach (var segment in lease.Segments)
                {
                    var end = cursor.AddMonths(segment.Months);
                    // Each segment covers the half-open span from cursor to cursor plus its
                    // months, so a date on a boundary falls in the later segment.
                    if (asOf >= cursor && asOf < end) { monthly = segment.MonthlyCashRent; found = true; break; }
                    cursor = end;
                }
                // Past the last segment the final rent holds until the stub check below overrides
                // it.
                if (!found && asOf >= cursor) monthly = lease.Segments[^1].MonthlyCashRent;

                // The stub covers the days after the term ends: it rents at the last rent when
                // the lease prices a stub, and at nothing when it does not.
                var term = lease.StartDate.AddMonths(lease.Segments.Sum(s => s.Months));
                // Expiry is the day before the term's end, so a three-month term from 1 Jan
                // expires 31 Mar and a 5-day stub runs 1 to 5 Apr.
                var expiry = term.AddDays(-1);
                if (lease.StubDays > 0 && asOf > expiry && asOf <= expiry.AddDays(lease.StubDays))
                    monthly = lease.StubCashRent.IsZero ? Fils.Zero : lease.Segments[^1].MonthlyCashRent;
            }
            // Annual is twelve times the monthly rent in force, so a 1,500 monthly gives 18,000.
            rows.Add(new RentRollRow(lease.Id, lease.PropertyId, lease.TenantName, lease.LeaseType,
                lease.StartMonth, lease.TotalMonths, monthly, new Fils(monthly.Value * 12), lease.StubDays));
        }
        return rows;
    }

    public static IReadOnlyList<PdcRegisterRow> PdcRegisterRows(IReadOnlyList<PdcMaster> pdcs) =>
        pdcs.Select(p => new PdcRegisterRow(p.ChequeNo, p.LeaseId, p.PropertyId, p.Direction,
            p.GrossAmount, p.NetAmount, p.DueDate, p.CoveredFrom, p.CoveredTo, p.State)).ToList();
}
