using GardeLia.Kernel;

namespace GardeLia.RealEstate;

/// <summary>What has been raised against each rent cheque, asked of the books rather than believed of
/// the cheque.
///
/// A rent invoice is found by its source document or by its <c>INV-</c> number naming a received
/// cheque, and is then held against that cheque's lease and covered period, so every cheque for the
/// same period of the same lease sees it.</summary>
public sealed class RentPeriodIndex
{
    public const string RentInvoiceSource = "rent_invoice";

    /// <summary>
    /// Maps a received cheque number, compared without case, to its lease and covered period.
    /// </summary>
    private readonly Dictionary<string, (string LeaseId, DateOnly From, DateOnly To)> _periodOf;
    /// <summary>
    /// Keyed by period rather than cheque, so every cheque covering the same lease and dates shares
    /// one entry.
    /// </summary>
    private readonly Dictionary<(string LeaseId, DateOnly From, DateOnly To), (RentPeriodState State, string DocNo)> _raised = new();

    private RentPeriodIndex(Dictionary<string, (string LeaseId, DateOnly From, DateOnly To)> periodOf)
    {
        _periodOf = periodOf;
    }

    /// <summary>Indexes each received cheque's lease and covered period, then notes the rent invoices
    /// the books have posted and the review queue holds against them.</summary>
    public static RentPeriodIndex Build(BooksFile books, string entityId)
    {
        // When one cheque number appears more than once, its first row sets the period.
        var index = new RentPeriodIndex(books.GetPdcs(entityId)
            .Where(p => p.Direction == "Received")
            .GroupBy(p => p.ChequeNo, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => (LeaseId: g.First().LeaseId, From: g.First().CoveredFrom, To: g.First().CoveredTo),
                StringComparer.OrdinalIgnoreCase));

        foreach (var source in books.GetJournalSources())
            if (source.SourceType == RentInvoiceSource)
                index.Note(source.SourceDocumentId, source.DocNo, RentPeriodState.Posted);

        // Held items carry no posted source, so they are the only view of an accrual that is waiting.
        // A rejected one does not count: the periods it covered may be invoiced again.
        foreach (var item in books.GetReviewItems(null, entityId))
            if (item.Draft.SourceType == RentInvoiceSource)
                index.Note(item.Draft.SourceDocumentId, item.Draft.DocNo,
                    item.State == ReviewState.Rejected ? RentPeriodState.None
                    : item.State == ReviewState.Accepted ? RentPeriodState.Posted
                    : RentPeriodState.Pending);

        return index;
    }

    private void Note(string? sourceDoc, string docNo, RentPeriodState state)
    {
        // The source document is tried first; failing that, a doc number of the form INV- followed
        // by a known cheque number names the cheque.
        string? ident = sourceDoc is not null && _periodOf.ContainsKey(sourceDoc)
            ? sourceDoc
            : docNo.StartsWith("INV-", StringComparison.Ordinal) && _periodOf.ContainsKey(docNo[4..])
                ? docNo[4..]
                : null;
        // Invoices that name no received cheque are ignored.
        if (ident is null)
            return;

        var period = _periodOf[ident];
        // The strongest state seen wins, so a rejected item never hides a posted or pending
        // invoice for the same period, whatever the order they are read in.
        if (!_raised.TryGetValue(period, out var seen) || state > seen.State)
            _raised[period] = (state, docNo);
    }

    private static (string LeaseId, DateOnly From, DateOnly To) Key(Pdc pdc)
        => (pdc.LeaseId, pdc.CoveredFrom, pdc.CoveredTo);

    public RentPeriodState StateOf(Pdc pdc)
        => _raised.TryGetValue(Key(pdc), out var raised) ? raised.State : RentPeriodState.None;

    public string? DocOf(Pdc pdc)
        => _raised.TryGetValue(Key(pdc), out var raised) ? raised.DocNo : null;

    /// <summary>Records an accrual the caller did not go through the recorder for. Never demotes: a
    /// period the books already posted is not made pending again.</summary>
    public void MarkPending(Pdc pdc, string docNo)
    {
        // Never lowers a state: a pending or posted period is left alone.
        if (StateOf(pdc) >= RentPeriodState.Pending)
            return;
        _raised[Key(pdc)] = (RentPeriodState.Pending, docNo);
    }
}
