using GardeLia.Kernel;

namespace GardeLia.ContractScan;

/// <summary>
/// Turns a contract scan's charge types into ledger charge codes. The charge TYPE is the
/// authority; the free-text label is never read.
/// </summary>
public static class ScanChargeMapping
{
    /// <summary>
    /// Rent, other, unknown, null and any unlisted type map to null; WhyNotMapped gives the reason
    /// for each.
    /// </summary>
    public static string? CodeFor(string? chargeType) => chargeType switch
    {
        ScanChargeTypes.SecurityDeposit => "security_deposit",
        ScanChargeTypes.RegistrationFee => "ejari_recovery",
        ScanChargeTypes.RegistrationAdmin => "admin_fee",
        ScanChargeTypes.AdminFee => "admin_fee",
        ScanChargeTypes.ServiceCharge => "service_charge",
        ScanChargeTypes.Commission => "commission",
        _ => null,
    };

    /// <summary>A registration fee printed with VAT is booked as an admin fee.</summary>
    public static string? CodeFor(string? chargeType, Fils? printedVat)
    {
        // A null, zero or negative VAT leaves the registration fee on its usual mapping; only a
        // positive printed VAT moves it to admin_fee.
        if (chargeType != ScanChargeTypes.RegistrationFee || printedVat is not { } vat || vat.Value <= 0)
            return CodeFor(chargeType);
        return "admin_fee";
    }

    public static string WhyNotMapped(string? chargeType) => chargeType switch
    {
        ScanChargeTypes.BaseRent => "it is rent, which is the lease's rent steps rather than a charge on it",
        ScanChargeTypes.Other => "their vocabulary classifies it as 'other', meaning a label was printed that they do not recognise. Choosing a charge code for it here would invent a VAT treatment for money whose nature nobody has established",
        ScanChargeTypes.Unknown => "it carries no charge label at all. An unlabelled row is not evidence of anything, and a charge code chosen for it would be a VAT treatment nobody decided",
        null => "it carries no charge type at all",
        _ => $"'{chargeType}' is not a charge type this build maps",
    };

    /// <summary>
    /// The net of a charge: the printed net when both net and VAT were printed, the printed figure
    /// for a code that is not standard-rated, and otherwise the printed figure net of VAT.
    /// </summary>
    public static Fils NetFor(ChargeCode code, Fils? printedNet, Fils? printedVat, Fils printedFigure,
        int rateBasisPoints)
    {
        // When both net and VAT are printed, the printed net wins even if it disagrees with the
        // rate.
        if (printedNet.HasValue && printedVat.HasValue)
            return printedNet.Value;
        if (code.Treatment != VatTreatment.Standard)
            return printedFigure;
        // Only a standard-rated code with no printed split is grossed back. For example, at 500
        // basis points a printed 1050 would be treated as 1000 net plus 50 VAT, depending on how
        // NetOfVat rounds.
        return ContractMapper.NetOfVat(printedFigure, rateBasisPoints);
    }
}

/// <summary>
/// The charge TYPES a scanned payment row can carry. `unknown` is the absence of a type: the row
/// carries no label at all.
/// </summary>
public static class ScanChargeTypes
{
    public const string BaseRent = "base_rent";
    public const string SecurityDeposit = "security_deposit";
    public const string RegistrationFee = "registration_fee";
    public const string RegistrationAdmin = "registration_admin";
    public const string AdminFee = "admin_fee";
    public const string ServiceCharge = "service_charge";
    public const string Commission = "commission";
    public const string Other = "other";
    public const string Unknown = "unknown";

    /// <summary>
    /// This lists every type, including rent, other and unknown, which CodeFor does not map.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        BaseRent, SecurityDeposit, RegistrationFee, RegistrationAdmin, AdminFee,
        ServiceCharge, Commission, Other, Unknown,
    ];

    /// <summary>A rent step is a lease FACT and stays on the step — never a charge.</summary>
    public static bool IsRent(string? chargeType) => chargeType == BaseRent;

    /// <summary>
    /// Whether the row says WHAT it is. `unknown` is not an error; `other` is a label that was
    /// printed but not recognised, and counts as classified.
    /// </summary>
    public static bool IsClassified(string? chargeType) => chargeType is not null && chargeType != Unknown;
}
