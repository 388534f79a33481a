namespace GardeLia.ContractScan;

using GardeLia.Kernel;
using GardeLia.RealEstate;

/// <summary>The GardeLia-side context needed to map a scan onto a lease.</summary>
public sealed record MappingContext(string EntityId, string PropertyId, string LeaseId,
    string BaseCurrency, IReadOnlyDictionary<string, ChargeCode>? ChargeCodes = null,
    ScanRates? Rates = null);

/// <summary>
/// Rate lookups keyed by a date, so per-lease tax categories can be stamped
/// 'as at' a given date rather than with the current rate.
/// </summary>
public sealed record ScanRates(Func<LeaseType, DateOnly, int?> Rent, Func<ChargeCode, DateOnly, int?> Charge)
{
    /// <summary>
    /// Each lookup reads the entity's own books and passes the requested date through, unlike Uae,
    /// which ignores the date.
    /// </summary>
    public static ScanRates From(BooksFile books, string entityId) =>
        new((t, on) => VatRates.RentRateFor(books, entityId, t, on),
            (c, on) => VatRates.RateFor(books, entityId, c, on));

    /// <summary>The current UAE schedule, whatever the date.</summary>
    public static ScanRates Uae { get; } = new((t, _) => VatRates.UaeRentRate(t), (c, _) => VatRates.UaeRateFor(c));
}

/// <summary>A reviewable lease created from a scan: the Lease, any PDCs and any charge lines.</summary>
public sealed record ContractProposal(Lease Lease, IReadOnlyList<Pdc> Pdcs, IReadOnlyList<string> Warnings,
    ScannedContract Source, IReadOnlyList<LeaseChargeLine>? ChargeLines = null)
{
    /// <summary>
    /// Any single warning flags the proposal; only an empty list clears it.
    /// </summary>
    public bool NeedsAttention => Warnings.Count > 0;

    /// <summary>
    /// A null ChargeLines reads as an empty list, so callers can enumerate Charges without a null
    /// check.
    /// </summary>
    public IReadOnlyList<LeaseChargeLine> Charges => ChargeLines ?? [];
}
