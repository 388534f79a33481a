namespace GardeLia.Kernel;

/// <summary>
/// What something is billed to a tenant as — not what it is in the ledger. A charge code
/// maps a named charge to a VAT treatment and a destination account, and the tenant ledger prices
/// and posts against that mapping rather than against a hardcoded rent/service/fit-out enum.
/// </summary>
public sealed record ChargeCode(
    string EntityId,
    string Code,
    string LabelEn,
    string LabelAr,
    VatTreatment Treatment,
    string AccountCode,
    bool IsRent = false,
    bool Defers = false,
    bool IsBuiltIn = false);
