/*
 * One rent-roll row per lease, with monthly and annualised rent side by side.
 */
using GardeLia.Kernel;

namespace GardeLia.Rendering;

/// <summary>
/// AnnualisedRent is stored as given rather than derived from MonthlyRent; StubDays defaults to
/// zero.
/// </summary>
public sealed record RentRollRow(
    string LeaseId, string PropertyId, string TenantName, string Type, DateOnly StartMonth, int Months,
    Fils MonthlyRent, Fils AnnualisedRent, int StubDays = 0);
