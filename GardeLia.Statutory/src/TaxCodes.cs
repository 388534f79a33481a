/*
 * Codes carried by posted lines and tax rates; the VAT summary builds its return rows by matching
 * lines and rates against these exact strings.
 */
namespace GardeLia.Statutory;

public static class TaxCodes
{
    public const string StandardRated = "SR";
    /// <summary>
    /// If any rate or any period line carries this code, the summary adds a separate second-rate
    /// row on each side.
    /// </summary>
    public const string StandardRatedResidential = "SR-RES";
    public const string ZeroRated = "ZR";
    public const string Exempt = "EX";
    public const string ReverseCharge = "RC";
    public const string StandardBlocked = "SR-BLOCKED";
    public const string OutOfScope = "OS";
    public const string IrrecoverableVat = "IRV";
}
