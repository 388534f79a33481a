using System.Globalization;
using GardeLia.Kernel;

namespace GardeLia.RealEstate;

/// <summary>
/// Which rate a charge is taxed at, and what that VAT is - decided in one place.
/// </summary>
/// <remarks>
/// A jurisdiction with one positive rate reads every one of these paths as before; only
/// a file with a SECOND positive rate sees the split. Residential rent is told apart by
/// the charge code the system already carries - no flag invented.
/// </remarks>
public static class VatRates
{
    /// <summary>The code for standard-rated residential supplies in the UAE file.</summary>
    public const string ResidentialStandard = "SR-RES";

    /// <summary>
    /// Only the charge code "rent_residential" on a standard-rated treatment moves to SR-RES; every
    /// other charge keeps the treatment's own code.
    /// </summary>
    public static string TaxCodeFor(ChargeCode code, bool hasSecondRate) =>
        hasSecondRate && code.Treatment == VatTreatment.Standard && code.Code == "rent_residential"
            ? ResidentialStandard
            : ChargeCodes.TaxCodeFor(code.Treatment);

    /// <summary>
    /// Non-standard-rated codes skip the second-rate lookup entirely, so they never read the books
    /// here.
    /// </summary>
    public static string TaxCodeFor(BooksFile books, string entityId, ChargeCode code) =>
        TaxCodeFor(code, code.Treatment == VatTreatment.Standard && HasSecondRate(books, entityId));

    /// <summary>A file stamps a second positive rate by adding its code; nothing else changes.</summary>
    public static bool HasSecondRate(BooksFile books, string entityId) =>
        books.GetTaxRate(entityId, ResidentialStandard, DateOnly.MaxValue) is not null;

    /// <summary>
    /// The positive tax codes a return's output is written under - one unless the file
    /// carries a second positive rate.
    /// </summary>
    public static IReadOnlyList<string> PositiveCodes(BooksFile books, string entityId) =>
        HasSecondRate(books, entityId) ? ["SR", ResidentialStandard] :
        ["SR"];

    /// <summary>The rate a code is taxed at on a date, in basis points; zero where it is not positive.</summary>
    public static int? RateFor(BooksFile books, string entityId, ChargeCode code, DateOnly on)
    {
        // Exempt and other unrated treatments return zero rather than null, so only a missing row
        // for a rated code yields null.
        if (code.Treatment is not (VatTreatment.Standard or VatTreatment.ZeroRated))
        {
            return 0;
        }
        // Null means no row is in force on that date; callers decide whether that refuses.
        return books.GetTaxRate(entityId, TaxCodeFor(books, entityId, code), on)?.RateBasisPoints;
    }

    /// <summary>The rate a lease type bills its rent at.</summary>
    public static int? RentRateFor(BooksFile books, string entityId, LeaseType type, DateOnly on)
    {
        // An unknown rent charge code gives null, which VatOnRent turns into a PostingException.
        var code = books.GetChargeCode(entityId, ChargeCodes.RentFor(type));
        return code is null ? null : RateFor(books, entityId, code, on);
    }

    /// <summary>
    /// The VAT on a rent at the rate in force for its lease type on a date.
    /// </summary>
    public static Fils VatOnRent(this LeaseType type, BooksFile books, string entityId, DateOnly on, Fils net) =>
        VatAt(net, RentRateFor(books, entityId, type, on) ?? throw new PostingException(
            $"no rate is in force on {on:yyyy-MM-dd} for {LeaseTypeExtensions.DisplayName(type)} rent in {entityId}"));

    /// <summary>
    /// The rate, in basis points, a lease type's rent bears under the UAE's built-in setup,
    /// read off the rent charge code's treatment.
    /// </summary>
    public static int UaeRentRate(LeaseType type)
    {
        var code = ChargeCodes.RentFor(type);
        // A code with no built-in treatment is read as exempt, so it gets a zero rate rather than
        // failing.
        var treatment = ChargeCodes.BuiltInTreatment(code) ?? VatTreatment.Exempt;
        return TaxSetup.Uae.TreatmentFor(code, treatment) == VatTreatment.Standard
            ? TaxSetup.Uae.StandardRateBasisPoints
            : 0;
    }

    /// <summary>A charge's rate under the UAE's setup.</summary>
    public static int UaeRateFor(ChargeCode code) =>
        code.Treatment == VatTreatment.Standard
            ? TaxSetup.Uae.StandardRateBasisPoints
            : 0;

    /// <summary>
    /// The VAT on an amount at a rate in basis points, computed once - so the invoice line,
    /// the journal and the WIP backing all carry the same fils.
    /// </summary>
    public static Fils VatAt(Fils net, int basisPoints) =>
        new((long)Math.Round(net.Value * (basisPoints / 10000m), MidpointRounding.AwayFromZero));

    /// <summary>A rate the way a tax bill states it - 5%, 9%, 2.5%.</summary>
    public static string Percent(int basisPoints) =>
        (basisPoints / 100m).ToString("0.##", CultureInfo.InvariantCulture) + "%";

    /// <summary>"Output VAT 5%" - the wording a rate-bearing line carries.</summary>
    public static string OutputVatWords(int basisPoints) => "Output VAT " + Percent(basisPoints);
}
