using System;
using System.Collections.Generic;

namespace GardeLia.Kernel;

/// <summary>
/// Turns fixed-asset events into journals. The monthly depreciation run, an acquisition addition,
/// and a disposal each become a balanced draft the ledger will accept; none of them is booked
/// until the host posts it, so an event can be reviewed before it reaches the books.
/// </summary>
public static class AssetRules
{
    /// <summary>The charge journals for each month in the run, in month order. Stops after a disposal month.</summary>
    public static IReadOnlyList<JournalDraft> MonthlyRun(Asset a, AssetDisposal? disposal = null)
    {
        var drafts = new List<JournalDraft>();
        var rows = DepreciationEngine.Schedule(a);
        var what = a.Kind == AssetKind.Intangible ? "Amortisation" : "Depreciation";
        foreach (var r in rows)
        {
            // The disposal month itself still produces a journal; only months after it stop the
            // run.
            if (disposal is not null && r.Month > new DateOnly(disposal.DisposedOn.Year, disposal.DisposedOn.Month, 1)) break;
            // The reference is unique per asset and month, so posting the same run twice collides
            // on the reference rather than passing silently.
            var reference = $"DEP-{a.Id}-{r.Month:yyyyMM}";
            var lines = new[]
            {
                new LineDraft(a.EntityId, a.ChargeAccountCode, a.PropertyId, r.Charge, Fils.Zero, $"{what} - {a.Description}"),
                new LineDraft(a.EntityId, a.AccumulatedAccountCode, a.PropertyId, Fils.Zero, r.Charge, $"Accumulated {what.ToLowerInvariant()}")
            };
            // Both the date and the period are the charge month's first day.
            drafts.Add(new JournalDraft(reference, r.Month, r.Month, "depreciation", a.Id, $"{what} {r.Month:yyyy-MM} - {a.Description}", lines));
        }
        return drafts;
    }

    /// <summary>The acquisition of an asset, debiting its carrying account and crediting the funder. The host passes the proper funding account.</summary>
    public static JournalDraft Acquire(Asset a, string creditAccountCode, DateOnly on)
    {
        var lines = new[]
        {
            new LineDraft(a.EntityId, a.CostAccountCode, a.PropertyId, a.Cost, Fils.Zero, a.Description),
            new LineDraft(a.EntityId, creditAccountCode, a.PropertyId, Fils.Zero, a.Cost, a.Description)
        };
        // The reference has no date part, so an asset has one acquisition reference.
        return new JournalDraft($"ACQ-{a.Id}", on, on, "asset_addition", a.Id, $"Addition - {a.Description}", lines);
    }

    /// <summary>
    /// The disposal journal: derecognise cost and accumulated depreciation, record the proceeds,
    /// and take the difference between them and the carrying amount to profit or loss. A gain is
    /// credited, a loss debited, so the entry balances against the derecognised carrying amount.
    /// </summary>
    public static JournalDraft Dispose(Asset a, AssetDisposal disposal, string proceedsAccountCode,
        string gainAccountCode, string lossAccountCode)
    {
        // The measurement month is the disposal month, and that month's charge is included,
        // matching the last journal MonthlyRun emits.
        var accumulated = DepreciationEngine.AccumulatedAt(a, disposal.DisposedOn, disposal);
        var carrying = new Fils(a.Cost.Value - accumulated.Value);
        // Example: cost 100,000, accumulated 60,000, proceeds 50,000 gives carrying 40,000 and a
        // gain of 10,000 credited; proceeds 30,000 would give a 10,000 loss debited.
        var outcome = new Fils(disposal.Proceeds.Value - carrying.Value);

        var lines = new System.Collections.Generic.List<LineDraft>
        {
            new LineDraft(a.EntityId, proceedsAccountCode, a.PropertyId, disposal.Proceeds, Fils.Zero, $"Proceeds - {a.Description}"),
            new LineDraft(a.EntityId, a.AccumulatedAccountCode, a.PropertyId, accumulated, Fils.Zero, $"Accumulated on disposal - {a.Description}"),
            new LineDraft(a.EntityId, a.CostAccountCode, a.PropertyId, Fils.Zero, a.Cost, $"Cost on disposal - {a.Description}")
        };
        // At exactly carrying amount no gain or loss line is added, and the three lines balance on
        // their own.
        if (outcome.Value > 0) lines.Add(new LineDraft(a.EntityId, gainAccountCode, a.PropertyId, Fils.Zero, outcome, $"Gain on disposal - {a.Description}"));
        else if (outcome.Value < 0) lines.Add(new LineDraft(a.EntityId, lossAccountCode, a.PropertyId, new Fils(-outcome.Value), Fils.Zero, $"Loss on disposal - {a.Description}"));

        return new JournalDraft($"DIS-{a.Id}", disposal.DisposedOn, disposal.DisposedOn, "asset_disposal", a.Id, $"Disposal of {a.Description}", lines);
    }
}
