using System.Globalization;

using GardeLia.Kernel;

namespace GardeLia.RealEstate;

/// <summary>What one cheque payment turned into. A refusal comes back as a message the tenant at the
/// counter can be told in their own terms.</summary>
public sealed record ChequePaymentOutcome(
    bool Recorded,
    string Message,
    long? ReceiptJournalId = null,
    long? InvoiceReviewId = null);

/// <summary>"Tenant X paid cheque N today" is one false move from posting rent revenue a second time,
/// or from leaving the receivable standing on a tenant who is in fact current. This is the
/// single place that sentence becomes a journal: the cheque is cleared in <c>PdcStateMachine</c>, the
/// receipt is posted by the kernel, and the books are told the new state.</summary>
public static class ChequePayments
{
    public static ChequePaymentOutcome Record(BooksFile books, ReviewQueue queue,
        string entityId, string chequeNo, DateOnly paidOn, Func<DateTime>? clock = null)
    {
        // The books name the cheque and its lease.
        var master = books.GetPdcs(entityId)
            .FirstOrDefault(p => string.Equals(p.ChequeNo, chequeNo, StringComparison.OrdinalIgnoreCase));
        // Cheque numbers are matched without regard to case, and the first match wins.
        if (master is null)
            return new ChequePaymentOutcome(false,
                $"There is no cheque {chequeNo} in the register.");
        var pdc = ReMasters.ToPdc(master);

        if (pdc.Direction != PdcDirection.Received)
            return new ChequePaymentOutcome(false,
                $"Cheque {pdc.ChequeNo} is one you issued, not rent received. "
                + "Record its payment as a journal.");
        // Only a cheque still on hand can be paid; any later state means a receipt already exists,
        // and recording it again would settle the receivable twice.
        if (pdc.State != PdcState.OnHand)
            return new ChequePaymentOutcome(false,
                $"Cheque {pdc.ChequeNo} is already {Words(pdc.State)}, so its payment is already recorded.");
        // Payment on the due date itself is allowed; only days before it are refused.
        if (paidOn < pdc.DueDate)
            return new ChequePaymentOutcome(false,
                $"Cheque {pdc.ChequeNo} is dated {pdc.DueDate:yyyy-MM-dd} and cannot be paid before then. "
                + "If the tenant paid early, record the money as an advance on Sales.");

        var lease = books.GetLeases(entityId).FirstOrDefault(l => l.Id == pdc.LeaseId);
        if (lease is null)
            return new ChequePaymentOutcome(false,
                $"Cheque {pdc.ChequeNo} names lease {pdc.LeaseId}, which is not in the books.");
        var leaseTerms = ReMasters.ToLease(lease);
        var property = books.GetProperty(leaseTerms.PropertyId);
        if (property is null)
            return new ChequePaymentOutcome(false,
                $"Lease {leaseTerms.Id}'s property {leaseTerms.PropertyId} is not in the books.");

        // What has been raised against the cheque's period, asked of the books rather than read off
        // the cheque itself.
        var periods = RentPeriodIndex.Build(books, entityId);
        // The state is asked of the period index, so a sibling cheque for the same lease and
        // period that already carries an invoice counts for this one too.
        bool documented = periods.StateOf(pdc) == RentPeriodState.Posted;
        bool waiting = periods.StateOf(pdc) == RentPeriodState.Pending;
        // With no invoice found, the new one is numbered from the cheque, which is the same INV-
        // form the index uses to find it again later.
        string invoiceNo = periods.DocOf(pdc) ?? "INV-" + pdc.ChequeNo;

        // A cheque settles a receivable, so the receivable must exist: one that was never accrued, or
        // was accrued and never reviewed through, is raised now. The draft is built but not filed until
        // the cheque has cleared — here it is only a refusal that needs no undoing.
        JournalDraft? invoice = null;
        // A posted or pending invoice is never raised a second time; only a period with none gets
        // a fresh draft.
        if (!documented && !waiting)
        {
            try
            {
                (invoice, _) = LeaseDue.Invoice(books, leaseTerms, pdc, property);
            }
            catch (PostingException ex)
            {
                return new ChequePaymentOutcome(false,
                    $"Cheque {pdc.ChequeNo}'s rent invoice cannot be raised, so its payment would settle "
                    + $"nothing: {ex.Message}. Fix that first.");
            }
        }

        // State first, money second: an illegal move is refused before a receipt is ever built.
        long receiptJournalId;
        try
        {
            (Pdc cleared, IReadOnlyList<JournalDraft> postings) = PdcStateMachine.Fire(
                leaseTerms, pdc, PdcEvent.DirectClear, paidOn);
            // Only the first draft the state machine returns is posted here as the receipt.
            receiptJournalId = new PostingEngine(books, clock).Post(postings[0]);
            // The cheque's new state is written only after the receipt posts, so a failed post
            // leaves it on hand and the payment can be retried.
            books.UpdatePdcState(cleared.ChequeNo, cleared.State.ToString(), null);
        }
        catch (PostingException ex)
        {
            return new ChequePaymentOutcome(false,
                $"Cheque {pdc.ChequeNo} was not recorded: {ex.Message}");
        }

        // The invoice is filed for review only once the receipt has posted, so a refused clearing
        // never leaves an orphan invoice in the queue.
        long? invoiceReviewId = invoice is null
            ? null
            : LeaseDue.File(books, queue, leaseTerms.Id, invoice);

        // Invariant culture keeps the figure's separators the same whatever the machine's locale.
        string rent = pdc.GrossAmount.ToMajor().ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
        // What the receipt settled, so the tenant hears whether anything is still owed on this cheque.
        string settles = documented
            ? "It settles invoice " + invoiceNo + ", already posted, so the tenant owes nothing on this cheque."
            : waiting
            ? "Its invoice " + invoiceNo + " is waiting in the review queue; once you confirm it the two net off."
            : "Its invoice " + invoiceNo + " had not been raised, so it is now in the review queue; once you confirm it the two net off.";
        return new ChequePaymentOutcome(true,
            $"Cheque {pdc.ChequeNo} recorded as paid on {paidOn:yyyy-MM-dd}: {rent} into the bank "
            + $"against rent receivable (CLR-{pdc.ChequeNo}). {settles}",
            receiptJournalId,
            invoiceReviewId);
    }

    /// <summary>Reads the state in words instead of its C# name.</summary>
    private static string Words(PdcState s) => s switch
    {
        PdcState.OnHand => "on hand",
        _ => s.ToString().ToLowerInvariant(),
    };
}
