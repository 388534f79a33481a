using GardeLia.Kernel;

namespace GardeLia.RealEstate;

/// <summary>What ending a lease early does to its books: a <b>true-up</b> of the rent
/// recognised so far against what was contractually due, and, when the tenant broke the contract, a
/// <b>termination penalty</b> recognised whole on the day it happens.</summary>
public static class LeaseTermination
{
    /// <summary>The straight-line schedule, cut short at the termination date when the lease ended
    /// early.</summary>
    public static IReadOnlyList<ScheduleMonth> Kept(Lease lease)
    {
        var schedule = StraightLineEngine.Generate(lease);
        if (lease.TerminatedOn is not { } ended)
            return schedule;
        // Cutting with a zero contractual figure keeps the months; any true-up revenue the cut
        // computes is discarded here.
        return StraightLineEngine.Terminate(schedule, TermIndex(schedule, ended), Fils.Zero).Schedule;
    }

    /// <summary>How many months of <paramref name="schedule"/> start on or before
    /// <paramref name="lastDay"/>.</summary>
    public static int TermIndex(IReadOnlyList<ScheduleMonth> schedule, DateOnly lastDay)
    {
        int kept = 0;
        // Counts leading months only, so the schedule is assumed to run in month order; a date
        // before the first month gives 0.
        while (kept < schedule.Count && schedule[kept].Month <= lastDay)
            kept++;
        return kept;
    }

    /// <summary>The cash rent of the schedule's months up to <paramref name="lastDay"/>.</summary>
    public static Fils CashRentRunTo(Lease lease, DateOnly lastDay)
    {
        var schedule = StraightLineEngine.Generate(lease);
        return schedule.Take(TermIndex(schedule, lastDay)).Aggregate(Fils.Zero, (a, r) => a + r.CashRent);
    }

    /// <summary>Why a termination cannot be recorded, if it cannot. Ending a lease that has already
    /// ended would stack a second true-up on the first.</summary>
    public static string? RefusalFor(Lease lease, DateOnly lastDay, int standingRecognitions)
    {
        // Checked first so an ended lease is refused whatever the other dates say.
        if (lease.TerminatedOn is { } ended)
            return $"Lease {lease.Id} already ended early on {ended:yyyy-MM-dd}. Reject its true-up in the review queue to undo that.";
        if (lastDay < lease.StartDate)
            return $"Lease {lease.Id} starts on {lease.StartDate:yyyy-MM-dd}, after that day.";
        // Ending on the lease's own end date or later is not early, so it is refused.
        if (lastDay >= lease.EndDate)
            return $"Lease {lease.Id} runs to {lease.EndDate:yyyy-MM-dd}, so ending it then is not early. Nothing needs recording.";

        int kept = TermIndex(StraightLineEngine.Generate(lease), lastDay);
        // Refused when more months are already recognised than the cut keeps, as the true-up would
        // then sit on top of revenue for months that no longer exist.
        if (standingRecognitions > kept)
            return $"Months of lease {lease.Id} after that day are already recognised. Reverse them first, then end the lease.";

        return null;
    }

    /// <summary>The reversing true-up and, when the tenant broke the contract, the penalty.
    /// <paramref name="contractuallyDue"/> and <paramref name="penalty"/> are the user's figures: the
    /// system does not know how far along the final month was, nor what the agreement fixes.</summary>
    public static IReadOnlyList<JournalDraft> Proposals(
        Lease lease, DateOnly lastDay, Fils contractuallyDue, ChargeTerms? penalty)
    {
        var schedule = StraightLineEngine.Generate(lease);
        var (_, revenue) = StraightLineEngine.Terminate(schedule, TermIndex(schedule, lastDay), contractuallyDue);

        var proposals = new List<JournalDraft>();
        // A zero true-up yields no draft, so the list can be empty when no penalty applies.
        if (!revenue.IsZero)
            proposals.Add(PostingRules.TerminationTrueUp(lease, lastDay, revenue));
        if (penalty is not null)
            proposals.Add(PostingRules.TerminationPenalty(lease, penalty, lastDay));
        return proposals;
    }
}
