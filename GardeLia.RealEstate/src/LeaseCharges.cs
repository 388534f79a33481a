namespace GardeLia.RealEstate;

using GardeLia.Kernel;

/// <summary>
/// Resolve a leaseholding's extra charges to their postings.
/// <para>
/// A charge line names a <b>charge code</b>, and the code decides its treatment: the VAT the invoice
/// books under, and whether the charge is deferred and released over the months it covers. The terms
/// are resolved by <see cref="ChargeResolver"/> and posted through <see cref="PostingRules.InvoiceCharge"/>.
/// </para>
/// </summary>
public static class LeaseCharges
{
    /// <summary>The lines of a leaseholding, each with the charge code the line names.</summary>
    public static IReadOnlyList<ChargeLineView> ViewFor(BooksFile books, string entityId, string leaseId)
    {
        var views = new List<ChargeLineView>();
        foreach (LeaseChargeLineMaster line in books.GetLeaseChargeLines(leaseId))
        {
            // A line naming a code that is no longer set up stops the whole view rather than being
            // left out of it.
            ChargeCode code = books.GetChargeCode(entityId, line.ChargeCode)
                ?? throw new PostingException($"charge line {line.Seq} on {leaseId} names charge code " +
                    $"'{line.ChargeCode}', which is no longer set up; the line cannot be shown or posted " +
                    "until it is");

            views.Add(new ChargeLineView(line.ToChargeLine(), code));
        }

        return views;
    }

    /// <summary>The terms of one charge line, as of <paramref name="on"/>.</summary>
    public static ChargeTerms Resolve(BooksFile books, string entityId, LeaseChargeLine line,
        Property property, DateOnly on) => ChargeResolver.Resolve(books, entityId, line.ChargeCode,
            line.Amount, on, property);

    /// <summary>The postings for one line: the invoice, and, where the code defers, the monthly releases.</summary>
    public static IReadOnlyList<JournalDraft> Post(BooksFile books, string entityId, Lease lease,
        LeaseChargeLine line, Property property)
    {
        // The terms are resolved as of the line's FromDate, so a later change to the code does not
        // reprice an invoice already derived.
        ChargeTerms terms = Resolve(books, entityId, line, property, line.FromDate);

        var drafts = new List<JournalDraft>
        {
            PostingRules.InvoiceCharge(lease, terms, line.FromDate, $"{lease.Id}-C{line.Seq:D2}", null),
        };

        if (terms.Code.Defers)
        {
            // Releases use the line's own amount and months, not the resolved terms' amount.
            drafts.AddRange(PostingRules.ReleaseDeferred(lease, terms.Code, line.Amount,
                line.FirstMonth, line.MonthsCovered));
        }

        return drafts;
    }

    /// <summary>A charge line paired with the charge code it names.</summary>
    public sealed record ChargeLineView(LeaseChargeLine Line, ChargeCode Code)
    {
        /// <summary>The VAT treatment the code gives its sales -- what the invoice books under.</summary>
        public VatTreatment Treatment => Code.Treatment;

        /// <summary>Whether the charge is deferred and released over the months it covers.</summary>
        public bool Defers => Code.Defers;

        /// <summary>The code's English label.</summary>
        public string LabelEn => Code.LabelEn;
    }
}
