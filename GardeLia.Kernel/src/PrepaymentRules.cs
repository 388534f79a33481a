using System;
using System.Collections.Generic;

namespace GardeLia.Kernel;

/// <summary>
/// One release journal per scheduled month; a catch-up month says in its narration how many months it covers.
/// </summary>
public static class PrepaymentRules
{
    /// <summary>
    /// Returns one draft per schedule entry in schedule order; an empty schedule gives an empty
    /// list.
    /// </summary>
    public static IReadOnlyList<JournalDraft> Release(Prepayment p)
    {
        var drafts = new List<JournalDraft>();
        var schedule = PrepaymentSchedule.Generate(p);

        for (var i = 0; i < schedule.Count; i++)
        {
            var r = schedule[i];
            // Catch-up entries carry their months covered in the narration.
            var note = r.IsCatchUp ? $" (catch-up: {r.CaughtUpMonths} months, none posted behind the month it was entered)" : "";
            // The key suffix is the schedule index padded to three digits (0 gives 000), so the
            // keys stay stable only while the schedule's order and length do not change.
            drafts.Add(new JournalDraft(
                DocNo: $"PRE-{p.Id}-{i:D3}",
                PostingDate: r.Month, DocDate: r.Month,
                SourceType: "prepayment_release", SourceDocumentId: p.Id,
                Description: $"{p.Description} {r.Month:yyyy-MM}{note}",
                Lines: new[]
                {
                    new LineDraft(p.EntityId, p.ExpenseAccountCode, p.PropertyId, r.Amount, Fils.Zero, p.Description),
                    new LineDraft(p.EntityId, p.PrepaidAccountCode, p.PropertyId, Fils.Zero, r.Amount, $"Release prepaid {p.Description.ToLowerInvariant()}"),
                }));
        }
        return drafts;
    }

    /// <summary>
    /// The opening charge: the full amount debited to the prepaid account and credited to the given account on the given date.
    /// </summary>
    public static JournalDraft Recognise(Prepayment p, string creditAccountCode, DateOnly on)
    {
        // The fixed OPEN suffix gives one opening key per prepayment, whatever the credit account
        // or date.
        return new JournalDraft(
            DocNo: $"PRE-{p.Id}-OPEN",
            PostingDate: on, DocDate: on,
            SourceType: "prepayment_opening", SourceDocumentId: p.Id,
            Description: $"{p.Description} prepaid {p.CoversFrom:yyyy-MM-dd} to {p.CoversTo:yyyy-MM-dd}",
            Lines: new[]
            {
                new LineDraft(p.EntityId, p.PrepaidAccountCode, p.PropertyId, p.Amount, Fils.Zero, p.Description),
                new LineDraft(p.EntityId, creditAccountCode, p.PropertyId, Fils.Zero, p.Amount, p.Description),
            });
    }
}
