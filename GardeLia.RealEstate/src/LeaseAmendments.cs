using GardeLia.Kernel;

namespace GardeLia.RealEstate;

/// <summary>
/// Changing a lease's rent from a given month on: where that month sits in the
/// schedule, the amended segments, and why an amendment is refused.
/// </summary>
public static class LeaseAmendments
{
    /// <summary>
    /// How many <see cref="ScheduleMonth"/> months lie from the lease's start up
    /// to the month <paramref name="anyDayInMonth"/> falls in, zero for the first month
    /// however late in it that date comes.
    /// </summary>
    public static int IndexOf(Lease lease, DateOnly anyDayInMonth) =>
        (anyDayInMonth.Year - lease.StartMonth.Year) * 12
        + anyDayInMonth.Month - lease.StartMonth.Month;

    /// <summary>
    /// The lease's own segments up to <paramref name="fromIndex"/>, the last one cut short
    /// where that month falls inside it, followed by the new steps.
    /// </summary>
    public static IReadOnlyList<RentSegment> Amended(
        Lease lease,
        int fromIndex,
        IReadOnlyList<RentSegment> newSteps)
    {
        // Worked example: with segments of 12 and 24 months and fromIndex 18, this keeps the
        // 12-month segment whole plus the first 6 months of the second, then adds the new steps.
        var kept = new List<RentSegment>();
        var remaining = fromIndex;
        foreach (var segment in lease.Segments)
        {
            // When fromIndex is zero or negative, no old segment is kept and the result is just
            // the new steps.
            if (remaining <= 0)
                break;
            // This cuts only the segment that holds the change month; earlier segments pass
            // through with their own length.
            var months = Math.Min(remaining, segment.Months);
            kept.Add(segment with { Months = months });
            remaining -= months;
        }
        return [.. kept, .. newSteps];
    }

    /// <summary>
    /// Why a lease cannot be amended from a given month, or null when it can.
    /// </summary>
    /// <param name="fromIndex"><see cref="IndexOf"/> the month the change takes effect.</param>
    /// <param name="standingRecognitions">
    /// How many of the lease's months are recognised and still standing.
    /// </param>
    /// <param name="firstWaitingIndex">
    /// The index of the first month whose recognition waits in the review queue, or null.
    /// </param>
    public static string? RefusalFor(
        Lease lease,
        int fromIndex,
        int standingRecognitions,
        int? firstWaitingIndex)
    {
        // This is the calendar month the change takes effect, which the refusal messages below
        // show.
        var month = lease.StartMonth.AddMonths(fromIndex);

        // An early end is checked first, so the message points to undoing it before any other rule
        // applies.
        if (lease.TerminatedOn is { } ended)
            return $"Lease {lease.Id} ended early on {ended:yyyy-MM-dd}, so it is not amended. Reject its "
                + "true-up in the review queue to undo the early end first.";
        if (!lease.StartsOnTheFirst)
        {
            return $"Lease {lease.Id} starts on {lease.StartDate:yyyy-MM-dd}, part of the way through a month. Amending a "
                + "lease that starts mid-month is not built yet: end it early and enter the new terms as its renewal.";
        }
        if (lease.Stub is not null)
        {
            return $"Lease {lease.Id} ends on {lease.EndDate:yyyy-MM-dd}, part of the way through a month. Amending a "
                + "lease that ends mid-month is not built yet: end it early and enter the new terms as its renewal.";
        }
        // A negative index means a month before the start, since IndexOf counts from the start
        // month.
        if (fromIndex < 0)
            return $"Lease {lease.Id} starts on {lease.StartDate:yyyy-MM-dd}, after that month.";
        if (fromIndex >= lease.TotalMonths)
            return $"Lease {lease.Id} runs to {lease.EndDate:yyyy-MM-dd}. Terms after its end are a new lease, its renewal, "
                + "not an amendment.";
        // The change month is itself recognised whenever more months stand than lie before it, so
        // the amendment would rewrite booked rent.
        if (standingRecognitions > fromIndex)
            return $"Months of lease {lease.Id} from {month:yyyy-MM} are already recognised. Reverse them first, then amend the lease.";
        // Only a waiting month at or after the change month blocks, because earlier months keep
        // the old rent anyway.
        if (firstWaitingIndex is { } waiting && waiting >= fromIndex)
        {
            return $"Recognition of lease {lease.Id} for {lease.StartMonth.AddMonths(waiting):yyyy-MM} waits in the review queue at the "
                + "old rent. Reject it there first; Monthly runs proposes it again at the new rent.";
        }
        return null;
    }
}
