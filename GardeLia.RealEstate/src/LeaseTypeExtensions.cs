using System;

namespace GardeLia.RealEstate;

/// <summary>
/// Accrual treatment and display names are kept apart from the LeaseType enum itself.
/// </summary>
public static class LeaseTypeExtensions
{
    /// <summary>
    /// The lease types whose revenue the accrual engine straight-lines.
    /// </summary>
    public static bool IsStraightLined(this LeaseType t) =>
        t is LeaseType.ResidentialExempt or LeaseType.CommercialStandard;

    /// <summary>
    /// Jurisdiction-free display name. LeaseType names the revenue-recognition
    /// treatment, not a tax regime; a new locale supplies its own names without
    /// changing the branch logic above.
    /// </summary>
    public static string DisplayName(this LeaseType t) => t switch {
        LeaseType.ResidentialExempt   => "Residential",
        LeaseType.CommercialStandard  => "Commercial",
        LeaseType.ShortStayStandard   => "Short stay",
        _ => t.ToString()
    };

    /// <summary>
    /// A stored string that parses to a LeaseType gets that type's display name. Any other string
    /// is returned as it was stored.
    /// </summary>
    public static string DisplayName(this string stored) =>
        Enum.TryParse<LeaseType>(stored, out var t) ? t.DisplayName() : stored;
}
