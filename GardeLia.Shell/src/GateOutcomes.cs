using GardeLia.Kernel;

namespace GardeLia.Shell;

/// <summary>
/// Sentences a screen says about an outcome that follows from a setting, worked out here so
/// that what a screen shows and what its check reads are the same words.
/// </summary>
internal static partial class GateOutcomes
{
    /// <summary>
    /// The reminder under the financial-year picker in Settings: which year the books' first
    /// entries fall in, how the years run after it, and, while the tax registration date can
    /// still be corrected, that it is corrected on the Company card and not here.
    /// </summary>
    /// <param name="canCorrectRegistrationDate">Whether the registration date can still be moved.</param>
    /// <param name="goLiveText">The day the books start, as the person reads dates; blank when
    /// there is none yet.</param>
    /// <param name="yearEndMonth">The year-end month, 1 to 12.</param>
    internal static string AccountingPeriodReminder(bool canCorrectRegistrationDate, string goLiveText, int yearEndMonth)
    {
        // A month outside 1 to 12 is read as December, the year end a book that never chose one
        // has.
        var end = FinancialYear.EndWords(yearEndMonth is >= 1 and <= 12 ? yearEndMonth : 12);
        var first = string.IsNullOrWhiteSpace(goLiveText)
            ? $"Each financial year ends on {end}."
            : $"These books start on {goLiveText.Trim()}, so their first financial year runs from then to the"
              + $" first {end} after it; each year after ends on {end}.";
        var reports = " Reports open on the year so far, and Close the year offers its year ends.";
        // Said only while moving the date is still allowed, so it never promises a correction
        // that would be refused.
        var registration = canCorrectRegistrationDate
            ? " The tax registration date is not set here: correct it on the Company card while no entry is"
              + " dated on or after it."
            : "";
        return first + reports + registration;
    }
}
