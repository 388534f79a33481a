namespace GardeLia.Kernel;

/// <summary>A tax rate in force from a date, held in basis points.</summary>
public sealed record TaxRate(string EntityId, string TaxCode, DateOnly EffectiveFrom, int RateBasisPoints)
{
    /// <summary>The rate as a fraction: 500 basis points is 0.05.</summary>
    public decimal AsFraction => RateBasisPoints / 10000m;
}
