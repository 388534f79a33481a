namespace GardeLia.RealEstate;

using GardeLia.Kernel;

/// <summary>
/// What a lease is owed: an invoice for each rent cheque that has come due, and each charge line's
/// invoice with the deferred releases that have fallen due.
/// </summary>
public static partial class LeaseDue
{
    /// <summary>
    /// The postings of one lease's schedule, derived fresh from its cheques and current charge lines.
    /// </summary>
    /// <param name="books">the selected entity's books</param>
    /// <param name="lease">the entity's lease</param>
    /// <param name="pdcs">the lease's cheques</param>
    /// <param name="charges">the lease's charge lines, any order</param>
    /// <param name="property">the leased property</param>
    /// <param name="asOf">the date the schedule is read to</param>
    /// <returns>
    /// The drafts, plus <b>Unreadable</b>: what the invoicing of a cheque reported it could not read.
    /// </returns>
    public static (List<JournalDraft> Drafts, List<string> Unreadable) Derive(
        BooksFile books,
        Lease lease,
        IReadOnlyList<Pdc> pdcs,
        IReadOnlyList<LeaseChargeLine> charges,
        Property property,
        DateOnly asOf)
    {
        var drafts = new List<JournalDraft>();
        var unreadable = new List<string>();
        string rentCode = ChargeCodes.RentFor(lease.Type);

        // Oldest first, the cheque number breaking ties.
        foreach (Pdc pdc in pdcs
            .Where(p => p.DueDate <= asOf)
            .OrderBy(p => p.DueDate)
            .ThenBy(p => p.ChequeNo, StringComparer.Ordinal))
        {
            // An issued cheque due by asOf fails the whole derivation rather than being skipped,
            // unlike in the catch-up, which filters them out.
            if (pdc.Direction != PdcDirection.Received)
            {
                // The whole derivation stops on the first such cheque, so no drafts are returned
                // for the lease.
                throw new PostingException($"cheque {pdc.ChequeNo} is an ISSUED cheque on a tenancy " +
                    "proposal; a cheque this entity pays out is not rent it has earned, and invoicing one " +
                    "would credit income that does not exist");
            }

            (JournalDraft draft, string? unread) = Invoice(books, lease, pdc, property, rentCode);
            if (unread is not null)
            {
                unreadable.Add(unread);
            }

            drafts.Add(draft);
        }

        // Each charge line invoices on its FromDate under the code it names; a deferred one releases the
        // months ended by asOf.
        foreach (LeaseChargeLine line in charges.Where(c => c.FromDate <= asOf)
            .OrderBy(c => c.FromDate).ThenBy(c => c.Seq))
        {
            // Releases for months not yet ended by asOf are dropped; the invoice itself is always
            // kept once FromDate is reached.
            drafts.AddRange(LeaseCharges.Post(books, lease.EntityId, lease, line, property)
                .Where(d => d.SourceType != "deferred_release"
                    || LeaseCatchUp.EndOfMonth(d.PostingDate) <= asOf));
        }

        return (drafts, unreadable);
    }

    /// <summary>
    /// Files a derived draft for review, once the lease it came from is found in the books of the entity
    /// the draft posts to. Returns the queue's id for it.
    /// </summary>
    /// <param name="books">the selected entity's books: the entity is inferred from the draft's own lines</param>
    /// <param name="queue">the review queue the draft is held in</param>
    /// <param name="leaseId">the lease the draft was derived from -- checked against the entity's leases</param>
    public static long File(BooksFile books, ReviewQueue queue, string leaseId, JournalDraft draft)
    {
        if (draft.Lines.Count == 0)
        {
            throw new PostingException("a derived draft with no lines cannot be filed for review");
        }

        // The entity is taken from the first line, so a draft needs at least one line, which is
        // checked above.
        string entityId = draft.Lines[0].EntityId;
        // The lease must belong to that entity, so a draft cannot be filed against a lease held in
        // other books.
        if (!books.GetLeases(entityId).Any(l => l.Id == leaseId))
        {
            throw new PostingException($"lease '{leaseId}' is not in the books of {entityId}, so nothing " +
                $"derived from it can be filed");
        }

        return queue.Enqueue(draft);
    }

    /// <summary>
    /// The rent invoice for one received cheque, raised on its due date as <c>INV-</c> and its cheque
    /// number. The VAT is worked out at the rate in force; where the cheque's face agrees with net plus
    /// that VAT within <see cref="ChequeVatTolerance"/>, the cheque's own split is used, so the invoice's
    /// receivable is exactly what the cheque settles. Otherwise the computed VAT stands and what could not
    /// be read off the cheque is returned beside the draft.
    /// </summary>
    public static (JournalDraft Draft, string? Unread) Invoice(BooksFile books, Lease lease, Pdc pdc,
        Property property, string? rentCode = null)
    {
        ChargeTerms terms = ChargeResolver.Resolve(books, lease.EntityId, rentCode ?? ChargeCodes.RentFor(lease.Type),
            pdc.NetAmount, pdc.DueDate, property);
        string? unread = null;
        if (Math.Abs((pdc.GrossAmount - terms.Gross).Value) <= ChequeVatTolerance.Value)
            terms = terms with { Vat = pdc.GrossAmount - pdc.NetAmount };
        else
            unread = $"cheque {pdc.ChequeNo}: its face value {pdc.GrossAmount} is not its net {pdc.NetAmount} "
                + $"plus {terms.Vat} VAT at the rate in force, so the invoice raises {terms.Gross}";
        return (PostingRules.InvoiceOnDue(lease, pdc, terms), unread);
    }

    /// <summary>The rounding allowance of the cheque VAT consistency check: one fil.</summary>
    public static readonly Fils ChequeVatTolerance = new(1);
}
