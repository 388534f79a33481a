using System;
using GardeLia.Kernel;

namespace GardeLia.RealEstate;

/// <summary>
/// How a file's rent-side charges are taxed. This is the
/// whole regulatory question, isolated to one place: the seeded codes and the invoice
/// pass both consult it.
/// </summary>
/// <param name="Registered">Whether the taxpayer is a taxable person at all.</param>
/// <param name="Commercial">The treatment commercial charges take.</param>
/// <param name="Residential">The treatment residential rent takes.</param>
/// <param name="StandardRateBasisPoints">The standard rate, in basis points.</param>
/// <param name="EffectiveFrom">The date the rates apply from.</param>
/// <param name="ResidentialRateBasisPoints">
/// The residential rate, when residential rent is standard-rated at a rate of its own.
/// A different positive rate lands on a separate `SR-RES` code; null or equal to the
/// standard rate is the plain shape.
/// </param>
public sealed record TaxSetup(
    bool Registered,
    VatTreatment Commercial,
    VatTreatment Residential,
    int StandardRateBasisPoints,
    DateOnly EffectiveFrom,
    int? ResidentialRateBasisPoints = null)
{
    /// <summary>The default baseline: a VAT registrant, commercial charges standard-rated,
    /// residential rent exempt, 5%.</summary>
    public static TaxSetup Uae { get; } = new(
        Registered: true,
        Commercial: VatTreatment.Standard,
        Residential: VatTreatment.Exempt,
        StandardRateBasisPoints: 500,
        EffectiveFrom: new DateOnly(2018, 1, 1),
        ResidentialRateBasisPoints: null);

    /// <summary>The residential rate when it differs from the standard one and has a
    /// code to post under — null in every other case.</summary>
    public int? SecondRateBasisPoints => Registered
        && Commercial == VatTreatment.Standard
        && Residential == VatTreatment.Standard
        && ResidentialRateBasisPoints is { } r
        && r > 0 && r != StandardRateBasisPoints
            ? r
            : null;

    /// <summary>
    /// A built-in charge's treatment under this setup. A charge ruled outside scope stays
    /// outside scope; residential rent takes the residential treatment and every other
    /// charge the commercial one.
    /// </summary>
    public VatTreatment TreatmentFor(string code, VatTreatment ruled)
        => ruled is VatTreatment.OutOfScope
            ? VatTreatment.OutOfScope
            : code == ChargeCodes.RentResidential ? Residential : Commercial;
}
