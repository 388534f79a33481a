using System.Globalization;

namespace GardeLia.Shell;

/// <summary>
/// A date as a person types it: in the order the user's date format sets (day first, month first or
/// ISO), with any of / - . or a space between the parts, or none at all (010126, 01012026, 0110), a month
/// written as a word in any position, and ISO (2026-01-01) whatever the order. A day and month alone take
/// the year of <c>asOf</c>. An impossible date is refused, never rolled over.
/// </summary>
public static class DateInput
{
    public static DateOnly? ParseDate(string text, string format, DateOnly? asOf = null)
    {
        var year = (asOf ?? DateOnly.FromDateTime(DateTime.Today)).Year;
        var iso = format.StartsWith("yyyy", StringComparison.Ordinal);
        var monthFirst = format.StartsWith("MM", StringComparison.Ordinal);
        var parts = (text ?? "").Trim().Split(['/', '-', '.', ' '], StringSplitOptions.RemoveEmptyEntries);

        if (parts.Length == 1 && parts[0].All(char.IsAsciiDigit))
        {
            var d = parts[0];
            // A run of digits: yyyyMMdd under ISO order, which cannot read a shorter run without guessing.
            if (iso)
                return d.Length == 8 ? Make(d[..4], d[4..6], d[6..]) : null;
            parts = d.Length switch
            {
                4 => [d[..2], d[2..]],
                6 => [d[..2], d[2..4], d[4..]],
                8 => [d[..2], d[2..4], d[4..]],
                _ => [],
            };
            if (parts.Length == 0) return null;
        }
        if (parts.Length is < 2 or > 3) return null;

        // A month written as a word: the other parts are the day, then the year.
        var named = Array.FindIndex(parts, p => MonthOf(p) is not null);
        if (named >= 0)
        {
            var rest = parts.Where((_, i) => i != named).ToArray();
            return rest.All(p => p.All(char.IsAsciiDigit))
                ? Make(rest.Length > 1 ? rest[1] : year.ToString(CultureInfo.InvariantCulture), MonthOf(parts[named])!.Value.ToString(CultureInfo.InvariantCulture), rest[0])
                : null;
        }
        if (!parts.All(p => p.All(char.IsAsciiDigit))) return null;
        if (parts.Length == 3 && parts[0].Length == 4)
            return Make(parts[0], parts[1], parts[2]);
        if (iso) return null;
        var y = parts.Length == 3 ? parts[2] : year.ToString(CultureInfo.InvariantCulture);
        return monthFirst ? Make(y, parts[0], parts[1]) : Make(y, parts[1], parts[0]);
    }

    /// <summary>
    /// The last day of a month typed with its year, in the same forms as a date: 0126, 012026,
    /// 202601, 01/26, 1/2026, 2026-01, jan 26, January 2026. A month outside 1 to 12 is refused.
    /// </summary>
    public static DateOnly? ParseMonthEnd(string text)
    {
        var parts = (text ?? "").Trim().Split(['/', '-', '.', ' '], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 1 && parts[0].All(char.IsAsciiDigit))
        {
            var d = parts[0];
            // Six digits are a month then its year, unless the first two cannot be a month (202601).
            parts = d.Length switch
            {
                4 => [d[..2], d[2..]],
                6 when int.Parse(d[..2], CultureInfo.InvariantCulture) is >= 1 and <= 12 => [d[..2], d[2..]],
                6 => [d[..4], d[4..]],
                _ => [],
            };
        }
        if (parts.Length != 2) return null;

        string month, year;
        if (MonthOf(parts[0]) is { } m0) (month, year) = (m0.ToString(CultureInfo.InvariantCulture), parts[1]);
        else if (MonthOf(parts[1]) is { } m1) (month, year) = (m1.ToString(CultureInfo.InvariantCulture), parts[0]);
        else if (parts[0].Length == 4) (month, year) = (parts[1], parts[0]);
        else (month, year) = (parts[0], parts[1]);
        if (!month.All(char.IsAsciiDigit) || !year.All(char.IsAsciiDigit) || month.Length is 0 or > 2) return null;
        var m = int.Parse(month, CultureInfo.InvariantCulture);
        if (m is < 1 or > 12) return null;
        return Make(year, month, DateTime.DaysInMonth(YearOf(year), m).ToString(CultureInfo.InvariantCulture));

        static int YearOf(string y) => y.Length is 2 or 4 ? int.Parse(y, CultureInfo.InvariantCulture) + (y.Length == 2 ? 2000 : 0) : 1;
    }

    private static DateOnly? Make(string year, string month, string day)
    {
        if (year.Length is not (2 or 4) || month.Length > 2 || day.Length > 2) return null;
        var y = int.Parse(year, CultureInfo.InvariantCulture) + (year.Length == 2 ? 2000 : 0);
        var m = int.Parse(month, CultureInfo.InvariantCulture);
        var d = int.Parse(day, CultureInfo.InvariantCulture);
        return m is >= 1 and <= 12 && d >= 1 && d <= DateTime.DaysInMonth(y, m) ? new DateOnly(y, m, d) : null;
    }

    /// <summary>The month a word names, by its first three letters or in full, in any case.</summary>
    private static int? MonthOf(string word)
    {
        if (word.Length < 3 || !word.All(char.IsAsciiLetter)) return null;
        var names = CultureInfo.InvariantCulture.DateTimeFormat.MonthNames;
        var i = Array.FindIndex(names, n => n.Length > 0
            && (word.Length == 3 ? n.StartsWith(word, StringComparison.OrdinalIgnoreCase) : n.Equals(word, StringComparison.OrdinalIgnoreCase)));
        return i >= 0 ? i + 1 : null;
    }
}
