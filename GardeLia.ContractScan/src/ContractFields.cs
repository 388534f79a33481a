namespace GardeLia.ContractScan;

// The identity field names. Only fields in this set are accepted as contract identity; anything
// else models the source suggests is dropped at the contract boundary. `lease_type` was removed:
// BERA's draft tags a commercial lease "Residential" — the same false value the enum and the
// reference-model tag already close — so it is no longer read or emitted.
public static class ContractFields
{
    /// <summary>
    /// The string values are the lookup keys that ScannedContract.Field matches ordinally, so
    /// renaming one breaks every lookup that uses the old spelling.
    /// </summary>
    public const string RegistrationNumber = "registration_number";
    public const string TenantNameEn = "tenant_name_en";
    public const string LandlordNameEn = "landlord_name_en";
    public const string BuildingName = "building_name";
    public const string UnitNumber = "unit_number";
    public const string PropertyType = "property_type";
    public const string PropertyUsage = "property_usage";
    public const string StartDate = "start_date";
    public const string EndDate = "end_date";
    public const string ContractPeriodMonths = "contract_period_months";
    public const string AnnualRent = "annual_rent";
    public const string Currency = "currency";
    public const string SecurityDeposit = "security_deposit";
    public const string ChequeCount = "cheque_count";

    /// <summary>
    /// This order is the fixed order that ScannedContract.Fields is documented to follow, so add
    /// new names here in that same position.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        RegistrationNumber, TenantNameEn, LandlordNameEn, BuildingName, UnitNumber,
        PropertyType, PropertyUsage, StartDate, EndDate, ContractPeriodMonths,
        AnnualRent, Currency, SecurityDeposit, ChequeCount,
    ];

    // Fields a posting cannot be built without — if any is low confidence the reader blocks the
    // rail from emitting. `lease_type` was dropped. The lease type (`property_usage`,
    // else `property_type`) is added to the posting check separately, via LeaseTypeField.
    public static readonly IReadOnlyList<string> PostingCritical =
        [StartDate, EndDate, AnnualRent, Currency, TenantNameEn];
}
