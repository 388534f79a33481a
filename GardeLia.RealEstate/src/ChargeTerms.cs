using GardeLia.Kernel;

namespace GardeLia.RealEstate;

/// <summary>
/// What a charge resolves to: its code, the net amount, the VAT, the tax code that carries
/// it and the emirate it is declared in.
/// </summary>
public sealed record ChargeTerms(ChargeCode Code, Fils Net, Fils Vat, string TaxCode, string Emirate)
{
    /// <summary>
    /// Gross is derived from Net and Vat every time it is read, so the two parts and their total
    /// cannot drift apart.
    /// </summary>
    public Fils Gross => Net + Vat;

    /// <summary>The wording the VAT line carries.</summary>
    public string VatDescription { get; init; } = "Output VAT";
}
