using System;
using System.Collections.Generic;
using System.Linq;

namespace GardeLia.Kernel;

/// <summary>
/// A disposal event, which the asset book itself does not record (a disposal is a transaction,
/// not a property of the asset).
/// </summary>
/// <param name="AssetId">The disposed asset.</param>
/// <param name="DisposedOn">The date of the disposal; charging runs through the month it falls in.</param>
/// <param name="Proceeds">Money received, or zero for a write-off.</param>
public sealed record AssetDisposal(string AssetId, DateOnly DisposedOn, Fils Proceeds);

/// <summary>
/// The schedule of a fixed asset: every monthly charge across its life, and the accumulated total
/// and net book value at any month end. This is the asset-register face of the same numbers the
/// ledger carries; its accumulated total at a balance date must equal the accumulated-depreciation
/// account balance there, or the two have drifted and one of them is wrong.
/// </summary>
public static class DepreciationEngine
{
    /// <summary>The full schedule. Straight line divides evenly; reducing balance applies a monthly rate and lets the final month sweep the residue to nil.</summary>
    public static IReadOnlyList<DepreciationMonth> Schedule(Asset a)
    {
        // A non-depreciated asset yields an empty schedule, so every sum over it is nil and
        // MonthlyRun emits no journals.
        var rows = new List<DepreciationMonth>();
        if (!a.IsDepreciated) return rows;
        // A zero or negative rate would make every computed charge nil until the final month,
        // which would then take the whole depreciable amount at once.
        if (a.Method == DepreciationMethod.ReducingBalance && a.ReducingRateBasisPoints <= 0)
            throw new PostingException($"asset '{a.Id}' uses reducing balance and carries no rate; the charge would be nil for ever");
        var total = a.Depreciable;
        if (total.IsZero) return rows;

        var running = Fils.Zero;
        if (a.Method == DepreciationMethod.StraightLine)
        {
            // The even split must return at least UsefulLifeMonths charges, since the loop indexes
            // it by month.
            var charges = PrepaymentSchedule.EvenSplit(total, a.UsefulLifeMonths);
            for (var i = 0; i < a.UsefulLifeMonths; i++)
            {
                running += charges[i];
                rows.Add(new DepreciationMonth(a.FirstChargeMonth.AddMonths(i), charges[i], running));
            }
            return rows;
        }

        // Reducing balance: basis points to a monthly fraction. The final month takes whatever
        // remains so the asset reaches nil exactly at the end of its life.
        var monthlyRate = a.ReducingRateBasisPoints / 10000m / 12m;
        for (var i = 0; i < a.UsefulLifeMonths; i++)
        {
            // Remaining is measured against the depreciable amount, but the charge below is
            // computed on cost less charged so far, so the rate bites on cost and the cap keeps
            // the total within the depreciable amount.
            var remaining = new Fils(total.Value - running.Value);
            if (remaining.Value <= 0) break;
            // Example: cost 1,200,000 fils at 2,000 basis points gives a monthly rate of 0.2/12,
            // so the first raw charge is 20,000.
            var raw = (long)System.Math.Round((a.Cost.Value - running.Value) * monthlyRate, System.MidpointRounding.AwayFromZero);
            var charge = new Fils(raw <= remaining.Value ? raw : remaining.Value);
            // The last month always takes the full remainder, so the accumulated total equals the
            // depreciable amount exactly, however rounding fell earlier.
            if (i == a.UsefulLifeMonths - 1) charge = remaining;
            // Months that round to nil before the last are skipped, so rows can have gaps and are
            // not one per month.
            if (charge.Value <= 0 && i < a.UsefulLifeMonths - 1) continue;
            running += charge;
            rows.Add(new DepreciationMonth(a.FirstChargeMonth.AddMonths(i), charge, running));
        }
        return rows;
    }

    /// <summary>Accumulated depreciation at the end of <paramref name="month"/>, with charges after a disposal removed.</summary>
    public static Fils AccumulatedAt(Asset a, DateOnly month, AssetDisposal? disposal = null)
    {
        // Any day in the month is normalised to its first, which is how schedule months are keyed.
        var stop = new DateOnly(month.Year, month.Month, 1);
        if (disposal is not null)
        {
            var lastCharged = LastChargeMonth(disposal.DisposedOn);
            // A disposal date earlier than the requested month caps the total, so asking for a
            // later month never adds charges past the disposal.
            stop = Min(stop, lastCharged);
        }
        // A disposal also closes the measurement: accumulated depreciation is read off at the
        // month of disposal, so the charge for that month is included.
        return Schedule(a).Where(r => r.Month <= stop)
            .Aggregate(Fils.Zero, (x, r) => x + r.Charge);
    }

    /// <summary>Net book value at the end of the month: cost less accumulated depreciation.</summary>
    public static Fils NetBookValueAt(Asset a, DateOnly month, AssetDisposal? disposal = null)
        => new Fils(a.Cost.Value - AccumulatedAt(a, month, disposal).Value);

    /// <summary>A disposal still charges the month in which it happens; the accumulated total stops at that month.</summary>
    private static DateOnly LastChargeMonth(DateOnly disposedOn) => new DateOnly(disposedOn.Year, disposedOn.Month, 1);

    private static DateOnly Min(DateOnly a, DateOnly b) => a < b ? a : b;
}
