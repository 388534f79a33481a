using System.Globalization;

namespace GardeLia.Kernel;

/// <summary>
/// The fiscal year on the month-end rule.
/// </summary>
/// <remarks>
/// <para>▶ <b>Rule:</b> the fiscal year of a date is the year whose end falls on or after it; an end that does not exist in that year is taken on its last day. So the default, December, makes a calendar year, and February 29 leaves every other year ending on the 28th. Year 0 — the period before the first book — is not a fiscal year and lies outside every range this yields. A year that straddles a jurisdiction's civil-year statute changes nothing here: the draw still comes from the last day of the year, whatever that year starts or ends on.</para>
/// <para>◆ <b>Decision:</b> the end month is one setting per entity, stored as text like every other setting, so a book reopens in the year it was kept in without the date it was set. Default December.</para>
/// </remarks>
public static class FinancialYear
{
    /// <summary>The settings key holding the fiscal year's last month, 1–12.</summary>
    public const string EndMonthKey = "fy_end_month";

    /// <summary>December — a calendar year, and what every book had before the setting existed.</summary>
    public const int DefaultEndMonth = 12;

    /// <summary>The entity's fiscal-year end month, or December when none has been set.</summary>
    public static int EndMonthOf(BooksFile books, string entityId)
    {
        // NumberStyles.None rejects signs, spaces and separators, so any stored text that is not
        // plain digits from 1 to 12 falls back to December rather than throwing.
        return int.TryParse(books.GetSetting(entityId, EndMonthKey), NumberStyles.None, CultureInfo.InvariantCulture, out int end)
               && end >= 1 && end <= DefaultEndMonth
            ? end : DefaultEndMonth;
    }

    /// <summary>Sets the entity's fiscal-year end month; validated <b>before</b> anything is written.</summary>
    public static void SetEndMonth(BooksFile books, string entityId, int month)
    {
        // Checked before the write so an out-of-range month never reaches settings, where reading
        // it back would silently become December.
        if (month < 1 || month > DefaultEndMonth) throw new ArgumentOutOfRangeException(nameof(month), month, "a month is 1 to 12");
        // Stored in invariant culture so it parses back under the same rule EndMonthOf reads with.
        books.SetSetting(entityId, EndMonthKey, month.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>Where end month <paramref name="endMonth"/> falls in <paramref name="year"/> — the month's last day, so the 30th in a 30-day month and the 28th or 29th in February.</summary>
    public static DateOnly EndIn(int year, int endMonth) =>
        new(year, endMonth, DateTime.DaysInMonth(year, endMonth));

    /// <summary>The fiscal year holding <paramref name="date"/>: the year ending on or after it, from the day after last year's end to this year's.</summary>
    public static (DateOnly From, DateOnly To) YearContaining(DateOnly date, int endMonth)
    {
        DateOnly end = EndIn(date.Year, endMonth);
        // A date past this year's end belongs to next year's fiscal year; with end month 3, 15 Apr
        // 2025 moves to the year ending 31 Mar 2026.
        if (date > end) end = EndIn(date.Year + 1, endMonth);
        // The start is the day after the previous end, so with end month 2 the year ending 28 Feb
        // 2025 starts on 1 Mar 2024, the day after 29 Feb 2024.
        return (EndIn(end.Year - 1, endMonth).AddDays(1), end);
    }

    /// <summary>The end month in words, for a choice among months the caller owns (invariant culture, never the machine's).</summary>
    public static string EndWords(int endMonth) =>
        $"{DateTime.DaysInMonth(2025, endMonth)} {CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(endMonth)}"
        + (endMonth == 2 ? " (29 in a leap year)" : "");
}
