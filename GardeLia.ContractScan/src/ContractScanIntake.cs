using GardeLia.Kernel;
using GardeLia.RealEstate;

namespace GardeLia.ContractScan;

// Confirms a reviewed contract into the books and puts the postings that have fallen due in the
// review queue.
//
// Not everything is due when the lease goes in. A contract entered before its first rent date
// has nothing to post yet, so only what has fallen due by the run date is enqueued.
public sealed record IntakeOutcome(
    string LeaseId,
    int PdcsWritten,
    IReadOnlyList<string> Notes,
    /// <summary>The non-rent charge lines written, as distinct from the rent derived from them.</summary>
    int ChargeLinesWritten = 0,
    /// <summary>Review-queue ids of the postings that came due and are now waiting in the queue.</summary>
    IReadOnlyList<long>? DerivedReviewIds = null,
    /// <summary>Postings redated off a closed month at entry. Empty when nothing needed it.</summary>
    IReadOnlyList<RedatedPosting>? RedatedPostings = null)
{
    /// <summary>
    /// Null lists fall back to empty ones, so callers can count or enumerate without checking for
    /// null.
    /// </summary>
    public IReadOnlyList<long> Derived => DerivedReviewIds ?? Array.Empty<long>();
    public IReadOnlyList<RedatedPosting> Redated => RedatedPostings ?? Array.Empty<RedatedPosting>();
}

public static class ContractScanIntake
{
    public static IntakeOutcome Confirm(BooksFile books, ContractProposal proposal,
        string reviewedBy, ReviewQueue queue, DateOnly asOf)
    {
        // A blank or whitespace-only name is refused before anything is written, so no lease or
        // cheque lands in the books unattributed.
        if (string.IsNullOrWhiteSpace(reviewedBy))
            throw new PostingException("a contract scan cannot be confirmed without naming who reviewed it");

        var notes = new List<string>();
        var lease = proposal.Lease;

        // The property has to be in the books already; nothing is derived for a lease on a
        // property that was never set up.
        var property = books.GetProperty(lease.PropertyId)
            ?? throw new PostingException($"property '{lease.PropertyId}' is not in the books, so " +
                "nothing this contract implies could be priced or reported; the property is set up " +
                "before the contract that sits on it");
        // Derivation runs before the lease is added, so a property or due-date failure throws
        // while the books are still untouched.
        var (due, postingNotes) = DeriveDue(books, proposal, property, asOf);

        // Postings that would land in a closed month are redated; the ones moved are reported.
        var (dated, redated) = ClosedMonthDating.Apply(books, lease.EntityId, due);
        // From here on only the redated drafts are used; the originals are never enqueued.
        due = dated;

        // The lease is added before any draft is enqueued, because EnqueueDerived refuses a draft
        // whose lease is not yet in the books of its entity.
        books.AddLease(new LeaseMaster(
            Id: lease.Id, EntityId: lease.EntityId, PropertyId: lease.PropertyId,
            TenantName: lease.TenantName, LeaseType: lease.Type.ToString(), StartDate: lease.StartDate,
            Segments: lease.Segments.Select(s => new LeaseSegment(s.Months, s.MonthlyCashRent)).ToList(),
            PredecessorLeaseId: lease.PredecessorLeaseId, null, null,
            lease.Stub?.Days ?? 0, lease.Stub?.CashRent ?? Fils.Zero));

        // Every cheque on the proposal is written whatever its due date; only postings are limited
        // to what has fallen due.
        foreach (var pdc in proposal.Pdcs)
            books.AddPdc(new PdcMaster(
                ChequeNo: pdc.ChequeNo, LeaseId: pdc.LeaseId, EntityId: pdc.EntityId, PropertyId: pdc.PropertyId,
                Direction: pdc.Direction.ToString(), GrossAmount: pdc.GrossAmount, NetAmount: pdc.NetAmount,
                DueDate: pdc.DueDate, CoveredFrom: pdc.CoveredFrom, CoveredTo: pdc.CoveredTo,
                State: pdc.State.ToString(), ReplacesChequeNo: pdc.ReplacesChequeNo));

        // Non-rent charges are kept as charge lines on the lease.
        if (proposal.Charges.Count > 0)
            books.SetLeaseChargeLines(lease.EntityId, lease.Id,
                proposal.Charges.Select(c => new LeaseChargeLineMaster(
                    c.LeaseId, c.Seq, c.ChargeCode, c.Amount, c.FromDate, c.ToDate)).ToList());

        // Only postings that have fallen due by the run date reach the queue.
        var derived = due
            .Select(d => EnqueueDerived(books, queue, lease.Id, d))
            .ToList();

        notes.Add($"confirmed by {reviewedBy} from {proposal.Source.SourceFile}");
        notes.AddRange(postingNotes);
        if (proposal.Charges.Count > 0)
            notes.Add($"{proposal.Charges.Count} non-rent charge line(s) written from the schedule");
        if (proposal.NeedsAttention)
            notes.Add($"{proposal.Warnings.Count} warning(s) were on the proposal when it was confirmed");
        // With no due postings the note still records the run date, so an empty result reads as
        // "not yet due" rather than as a failure.
        notes.Add(derived.Count == 0
            ? $"nothing had fallen due by {asOf:yyyy-MM-dd}, so no posting was proposed yet"
            : $"{derived.Count} posting(s) due on or before {asOf:yyyy-MM-dd} are waiting in the review queue");
        if (redated.Count > 0)
            notes.Add(ClosedMonthDating.Sentence(redated));

        // PdcsWritten and ChargeLinesWritten are the proposal counts; a failure part-way throws
        // instead of returning a partial count.
        return new IntakeOutcome(lease.Id, proposal.Pdcs.Count, notes, proposal.Charges.Count,
            derived, redated);
    }

    // Owned by LeaseDue; re-exposed here.
    public static readonly Fils ChequeVatTolerance = LeaseDue.ChequeVatTolerance;

    private static (List<JournalDraft> Drafts, List<string> Notes) DeriveDue(BooksFile books,
        ContractProposal proposal, Property property, DateOnly asOf)
        => LeaseDue.Derive(books, proposal.Lease, proposal.Pdcs, proposal.Charges, property, asOf);

    /// <summary>
    /// The entity is read from the first line only, so a draft is expected to keep all its lines in
    /// one entity.
    /// </summary>
    public static long EnqueueDerived(BooksFile books, ReviewQueue queue, string leaseId, JournalDraft draft)
    {
        // The lease must already be in the books of the draft's entity before anything derived
        // from it is filed.
        if (draft.Lines.Count == 0)
            throw new PostingException("a scan-derived draft with no lines cannot be filed for review");
        var entity = draft.Lines[0].EntityId;
        if (!books.GetLeases(entity).Any(l => l.Id == leaseId))
            throw new PostingException($"lease '{leaseId}' is not in the books of {entity}, so nothing derived from it can be filed; " +
                "a scan's postings follow the confirmation of its contract and never precede it");
        return queue.Enqueue(draft);
    }
}
