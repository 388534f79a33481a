namespace GardeLia.Shell;

/// <summary>
/// The settings page's choice words, one home.
/// </summary>
public static class SettingsWords
{
    /// <summary>
    /// Any value outside the two named orders reads as ISO, matching the DateFormat fallback.
    /// </summary>
    public static string Of(DateOrder v) => v switch
    {
        DateOrder.DayMonthYear => "Day/month/year (30/06/2025)",
        DateOrder.MonthDayYear => "Month/day/year (06/30/2025)",
        _ => "Year-month-day (2025-06-30)",
    };

    /// <summary>
    /// The examples match Amount output with grouping on.
    /// </summary>
    public static string Of(DecimalSeparator v) => v == DecimalSeparator.Comma
        ? "Comma (1.234,56)" : "Point (1,234.56)";

    public static string Of(CurrencyDisplay v) => v == CurrencyDisplay.Symbol
        ? "Symbol" : "Code";

    /// <summary>The words for any of the choices above, for a picker that is generic over them.</summary>
    public static string Of<T>(T v) where T : struct, Enum => v switch
    {
        DateOrder d => Of(d),
        DecimalSeparator s => Of(s),
        CurrencyDisplay c => Of(c),
        ThemeChoice t => Of(t),
        _ => v.ToString(),
    };

    /// <summary>
    /// Unknown values read as System, the default theme.
    /// </summary>
    public static string Of(ThemeChoice v) => v switch
    {
        ThemeChoice.Light => "Light",
        ThemeChoice.Dark => "Dark",
        _ => "System",
    };
}
