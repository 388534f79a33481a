/*
 * Checks how typed dates are read against a date-format setting and a fixed today, and how a typed
 * text narrows an account list or names exactly one account.
 */
using GardeLia.Shell;

namespace GardeLia.Tests;

public class ShellInputTests
{
    /// <summary>
    /// Fixed so that results never depend on the clock: "0110" has no year and takes 2026 from
    /// here.
    /// </summary>
    private static readonly DateOnly Today = new(2026, 10, 13);

    [Theory]
    [InlineData("010126", "dd/MM/yyyy", "2026-01-01")]
    [InlineData("030426", "MM/dd/yyyy", "2026-03-04")]
    [InlineData("1.1.26", "dd/MM/yyyy", "2026-01-01")]
    [InlineData("jan 1 2026", "dd/MM/yyyy", "2026-01-01")]
    [InlineData("0110", "dd/MM/yyyy", "2026-10-01")]
    [InlineData("2026-01-01", "MM/dd/yyyy", "2026-01-01")]
    [InlineData("20260101", "yyyy-MM-dd", "2026-01-01")]
    public void ADateIsReadTheWayThePersonWroteIt(string typed, string format, string expected) =>
        Assert.Equal(DateOnly.Parse(expected), DateInput.ParseDate(typed, format, Today));

    [Theory]
    [InlineData("010126", "yyyy-MM-dd")]
    [InlineData("310226", "dd/MM/yyyy")]
    [InlineData("13/13/26", "dd/MM/yyyy")]
    [InlineData("1 foo 26", "dd/MM/yyyy")]
    public void ADateThatCannotBeReadWithoutGuessingIsRefused(string typed, string format) =>
        Assert.Null(DateInput.ParseDate(typed, format, Today));

    [Fact]
    public void TypedTextNarrowsAListBestFirstAndAnAmbiguousNameNamesNothing()
    {
        LookupItem[] accounts =
        [
            new("41", "Income"), new("4100", "Rental income"), new("1100", "Bank current account"),
            new("2410", "Accrued rent"), new("6100", "Rent expense"), new("6200", "Repairs"), new("6300", "Repairs"),
        ];
        // With this data, the exact code 41 comes first, then 4100, which starts with it, then
        // 2410, which holds it.
        Assert.Equal(["41", "4100", "2410"], LookupFilter.Match(accounts, "41", 12).Select(i => i.Code));
        Assert.Equal(["4100", "6100", "2410", "1100"], LookupFilter.Match(accounts, "rent", 12).Select(i => i.Code));
        Assert.Equal("4100", LookupFilter.Exact(accounts, "rental income")?.Code);
        // Two accounts share the name Repairs, so the exact lookup cannot choose one and gives
        // null.
        Assert.Null(LookupFilter.Exact(accounts, "Repairs"));
    }
}
