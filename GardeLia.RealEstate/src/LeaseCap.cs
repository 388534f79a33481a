using GardeLia.Kernel;

namespace GardeLia.RealEstate;

/// <summary>
/// The free version's five-lease limit: how many leases in one entity are still active,
/// and whether a new one may be registered.
///
/// An active lease is still running, still has an open cheque, or still has rent-bearing
/// months that are not all recognised.
/// </summary>
public static class LeaseCap
{
    public const int FreeActiveLeases = 5;

    /// <summary>
    /// Whether one lease is still active.
    /// </summary>
    /// <param name="standingRecognitions">
    /// How many of this lease's own recognitions still stand on the books.
    /// </param>
    /// <param name="openCheques">How many of this lease's cheques are still open.</param>
    public static bool IsActive(Lease lease, DateOnly today, int standingRecognitions, int openCheques)
    {
        // A lease counts as active through its last day, whatever its cheques or recognitions are.
        if (lease.LastDay >= today)
            return true;
        if (openCheques > 0)
            return true;
        // Zero standing recognitions means none are on the books, so the lease is not active.
        // Months with zero cash rent are left out because they are never recognised.
        return standingRecognitions != 0 && standingRecognitions < LeaseTermination.Kept(lease).Count(m => !m.CashRent.IsZero);
    }

    /// <summary>
    /// An open cheque: one whose money is still to be settled. A received, deposited or
    /// bounced cheque is open; any other state, or an unknown one, is closed.
    /// </summary>
    public static bool IsOpenCheque(string state) =>
        Enum.TryParse<PdcState>(state, out var parsed) && parsed is PdcState.OnHand or PdcState.Deposited or PdcState.Bounced;

    /// <summary>
    /// Ids of every lease still active at <paramref name="today"/>.
    ///
    /// One pass per list rather than a pass per lease, so this stays linear in the
    /// books' size rather than quadratic in it.
    /// </summary>
    public static IReadOnlyList<string> ActiveLeaseIds(BooksFile books, string entityId, DateOnly today)
    {
        // This is taken once for all leases and looked up by id below, so absent ids count as
        // zero.
        var recognised = books.StandingJournalsBySource("rent_recognition");
        // Cheque counts are grouped by lease with ordinal id matching; a lease with no open cheque
        // gets no entry, which reads as zero.
        var cheques = books.GetPdcs(entityId)
            .Where(p => IsOpenCheque(p.State))
            .GroupBy(p => p.LeaseId)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

        return books.GetLeases(entityId)
            .Where(m => IsActive(ReMasters.ToLease(m), today, standingRecognitions: recognised.GetValueOrDefault(m.Id), cheques.GetValueOrDefault(m.Id)))
            .Select(m => m.Id)
            .ToList();
    }

    /// <summary>
    /// Whether registering a new lease would break the free version's limit.
    ///
    /// <paramref name="capsRemoved"/> is true when the limit does not apply.
    /// </summary>
    /// <param name="openCheques">How many of the new lease's cheques, about to be filed, are open.</param>
    public static CapDecision CheckNew(BooksFile books, string entityId, Lease lease, DateOnly today, int openCheques, bool capsRemoved)
    {
        // This count is computed even when the limit is removed, so the decision always reports
        // it.
        var activeNow = ActiveLeaseIds(books, entityId, today);

        // A lease that would not be active does not count against the limit.
        if (capsRemoved || !IsActive(lease, today, 0, openCheques) || activeNow.Count < FreeActiveLeases)
            return new CapDecision(Allowed: true, ActiveNow: activeNow.Count, Prompt: null);

        // Refused only when the new lease would be active and at least five are already active, so
        // the prompt's count is always six or more.
        return new CapDecision(
            Allowed: false,
            ActiveNow: activeNow.Count,
            Prompt: "The free version keeps five active leases in one books file, and this lease would make "
                + $"{activeNow.Count + 1}. GardeLia Real Estate removes the limit: buy it on the About page. "
                + "A lease stops counting once its term has ended and its cheques have cleared, so nothing needs deleting.");
    }
}

/// <summary>What registering a lease would mean: whether it is allowed, how many leases are active now, and the prompt when it is not.</summary>
public sealed record CapDecision(bool Allowed, int ActiveNow, string? Prompt);
