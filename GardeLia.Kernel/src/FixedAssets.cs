namespace GardeLia.Kernel;

/// <summary>
/// A capital asset.
/// </summary>
public sealed record Asset(
    string Id,
    string EntityId,
    string? PropertyId,
    string Description,
    AssetKind Kind,
    string CostAccountCode,
    string AccumulatedAccountCode,
    string ChargeAccountCode,
    Fils Cost,
    Fils Residual,
    DateOnly InServiceDate,
    /// <summary>Zero means this asset is not depreciated.</summary>
    int UsefulLifeMonths,
    DepreciationMethod Method = DepreciationMethod.StraightLine,
    /// <summary>Annual rate in basis points, used by the reducing-balance method.</summary>
    int ReducingRateBasisPoints = 0)
{
    /// <summary>
    /// Depreciation begins with the month the asset is put into service.
    /// </summary>
    public DateOnly FirstChargeMonth =>
        new(InServiceDate.Year, InServiceDate.Month, 1);

    /// <summary>
    /// A useful life of zero, or a negative one, marks the asset as not depreciated.
    /// </summary>
    public bool IsDepreciated => UsefulLifeMonths > 0;

    /// <summary>
    /// Floored at zero: if the residual exceeds cost, nothing is depreciable. Cost 1,000 with
    /// residual 1,200 gives 0, not -200.
    /// </summary>
    public Fils Depreciable => new(Math.Max(0, Cost.Value - Residual.Value));
}

/// <summary>One month of depreciation for one asset.</summary>
public sealed record DepreciationMonth(
    DateOnly Month, Fils Charge, Fils AccumulatedAfter)
{
    public Fils Charge_ => Charge;
}
