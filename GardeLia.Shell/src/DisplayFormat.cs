using GardeLia.Kernel;

namespace GardeLia.Shell;

/// <summary>
/// Renders kernel values (integer minor units, `DateOnly`) through the
/// user's display settings. The kernel keeps invariant text for files
/// and for comparisons, so formatting policy lives here and nowhere else.
/// </summary>
public sealed class DisplayFormat
{
    /// <summary>
    /// Read on every call, so output always follows the settings this instance was built with.
    /// </summary>
    private AppSettings _settings;

    /// The .NET custom date pattern for the current order.
    public string DateFormat => _settings.DateOrder switch
    {
        DateOrder.DayMonthYear => "dd/MM/yyyy",
        DateOrder.MonthDayYear => "MM/dd/yyyy",
        _ => "yyyy-MM-dd",
    };

    /// <summary>
    /// Invariant culture keeps '/' literal; under some cultures the custom '/' becomes the
    /// culture's date separator.
    /// </summary>
    public string Date(DateOnly d) => d.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture);

    /// Grouping and separator are independent switches, so "1.234,56" and
    /// "1234.56" are both reachable.
    ///
    /// INVARIANT base, always: building on the current culture would write
    /// the CURRENT culture's own grouping and separator. Grouping is this
    /// app's own switch.
    public string Amount(Fils f)
    {
        // The invariant culture gives ',' for grouping and '.' for decimals, which the swap below
        // relies on.
        string s = f.ToMajor().ToString(_settings.GroupDigits ? "#,##0.00" : "0.00",
            System.Globalization.CultureInfo.InvariantCulture);
        // With a comma separator the two characters trade places: 1,234.56 becomes 1.234,56, and
        // 1234.56 becomes 1234,56.
        return _settings.DecimalSeparator == DecimalSeparator.Comma
            ? string.Create(s.Length, s, static (span, src) =>
            {
                for (int i = 0; i < src.Length; i++)
                    span[i] = src[i] == ',' ? '.' : src[i] == '.' ? ',' : src[i];
            })
            : s;
    }

    /// `isoCode` is e.g. "AED". Symbol mode falls back to the code when the
    /// font lacks a glyph for the currency: a rendered missing-glyph box is
    /// a bug.
    public string Currency(string isoCode)
    {
        // Code mode never consults the glyph probe.
        if (_settings.CurrencyDisplay == CurrencyDisplay.IsoCode) return isoCode;
        string? symbol = SymbolFor(isoCode);
        return symbol is not null && _glyph(symbol) ? symbol : isoCode;
    }

    /// <summary>
    /// Always code or symbol, a space, then the amount, for example "AED 1,234.56".
    /// </summary>
    public string Money(Fils f, string isoCode) => $"{Currency(isoCode)} {Amount(f)}";

    /// Whether the UI font has a glyph for a symbol. Without a probe,
    /// NOTHING has a glyph, so symbol mode falls back to codes rather than boxes.
    private readonly Func<string, bool> _glyph;
    /// <summary>
    /// With no probe every symbol counts as missing, so symbol mode shows codes.
    /// </summary>
    public DisplayFormat(AppSettings settings, Func<string, bool>? glyphAvailable = null)
    { _settings = settings; _glyph = glyphAvailable ?? (static _ => false); }

    /// <summary>
    /// Matching ignores case, so "aed" finds the same symbol; unlisted codes give null and show as
    /// codes.
    /// </summary>
    public static string? SymbolFor(string isoCode) => isoCode.ToUpperInvariant() switch
    {
        "AED" => "د.إ",
        "SAR" => "﷼",
        "USD" => "$",
        "EUR" => "€",
        "GBP" => "£",
        "OMR" => "﷼",
        "KWD" => "د.ك",
        _ => null,
    };
}
