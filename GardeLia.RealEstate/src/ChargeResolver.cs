using GardeLia.Kernel;

namespace GardeLia.RealEstate;

/// <summary>
/// The one place a charge is turned into money and VAT.
///
/// ## Why one resolver
///
/// Every posting path needs the same answer - given this charge, this amount and this
/// date, what is the VAT and which tax code carries it - so the arithmetic and the
/// rounding live here and nowhere else:
///
///   - it is pure and it takes the books, which is what lets the engine unit tests
///     resolve a charge without a database.
///   - what it refuses is a PostingException.
///   - a charge that cannot reach the VAT return raises rather than posting.
/// </summary>
public static class ChargeResolver
{
    /// <summary>
    /// Throws PostingException for an unknown charge code, a missing rate on a rated treatment, or
    /// a declarable UAE supply with no emirate.
    /// </summary>
    public static ChargeTerms Resolve(BooksFile books, string entityId, string chargeCode,
        Fils net, DateOnly on, Property property)
    {
        var code = books.GetChargeCode(entityId, chargeCode)
            ?? throw new PostingException($"charge code '{chargeCode}' is not set up for {entityId}; " +
                "a charge with no VAT treatment cannot be posted, because nothing downstream could " +
                "then tell the return what it was");

        var taxCode = VatRates.TaxCodeFor(books, entityId, code);
        var vat = Fils.Zero;
        var rate = 0;

        // Zero-rated goes through the rate lookup too, so a missing zero-rated row still refuses
        // rather than passing as nil.
        if (code.Treatment is VatTreatment.Standard or VatTreatment.ZeroRated)
        {
            var row = books.GetTaxRate(entityId, taxCode, on) ?? throw new PostingException(
                $"no {taxCode} rate is in force on {on:yyyy-MM-dd} for {entityId}; a missing rate read as " +
                "nil would understate the return by the whole of the VAT, so this refuses instead");
            // Rounds half away from zero to whole fils, e.g. 1,050 fils at 5% is 52.5, which posts
            // as 53, and -52.5 posts as -53.
            vat = new Fils((long)Math.Round(net.Value * row.AsFraction, MidpointRounding.AwayFromZero));
            rate = row.RateBasisPoints;
        }

        // The emirate check runs only for UAE entities; elsewhere a blank emirate passes through
        // onto the terms unchanged.
        if (code.Treatment is VatTreatment.Standard or VatTreatment.ZeroRated or VatTreatment.Exempt
            && string.IsNullOrWhiteSpace(property.Emirate)
            && EntityJurisdiction.IsUae(books, entityId))
        {
            throw new PostingException($"property '{property.Id}' has no emirate, and '{chargeCode}' is a " +
                "declarable supply; the return splits standard-rated supplies by emirate, so this would reach no box");
        }

        // Exempt and out-of-scope charges reach here with VAT zero and rate zero, so a two-rate
        // file words their line "Output VAT 0%".
        return new ChargeTerms(code, net, vat, taxCode, property.Emirate)
        {
            VatDescription = VatRates.HasSecondRate(books, entityId) ? VatRates.OutputVatWords(rate) : "Output VAT",
        };
    }
}
