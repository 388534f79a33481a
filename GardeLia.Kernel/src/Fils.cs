namespace GardeLia.Kernel;

using System.Globalization;

/// <summary>An amount of money in fils, the hundredth part of the major unit.</summary>
public readonly record struct Fils(long Value)
{
    public static readonly Fils Zero = new(0L);

    /// <summary>
    /// This rounds to the nearest fils, with halves going away from zero: 1.005 becomes 101 and
    /// -1.005 becomes -101. The cast to long throws when the result is out of range.
    /// </summary>
    public static Fils FromMajor(decimal major) =>
        new((long)decimal.Round(major * 100m, 0, MidpointRounding.AwayFromZero));

    public decimal ToMajor() => Value / 100m;

    public static Fils operator +(Fils a, Fils b) => new(a.Value + b.Value);
    public static Fils operator -(Fils a, Fils b) => new(a.Value - b.Value);
    public static Fils operator -(Fils a) => new(-a.Value);

    public bool IsZero => Value == 0L;
    public bool IsNegative => Value < 0L;

    /// <summary>
    /// Invariant culture always gives a dot and two decimals: 1234 fils prints "12.34" and -5
    /// prints "-0.05".
    /// </summary>
    public override string ToString() => ToMajor().ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>The same two decimals, with the given culture's decimal point.</summary>
    public string ToString(IFormatProvider provider) => ToMajor().ToString("0.00", provider);
}
