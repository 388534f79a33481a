namespace GardeLia.Kernel;

/// <summary>An International Bank Account Number as ISO 13616 sets it out: two letters of country, two check digits, then the account.</summary>
public static class Iban
{
    // Lengths for the countries whose accounts these books most often hold; any other country is held to 15-34.
    private static readonly Dictionary<string, int> LengthByCountry = new(StringComparer.Ordinal)
    {
        ["AE"] = 23, ["BH"] = 22, ["CH"] = 21, ["DE"] = 22, ["EG"] = 29, ["FR"] = 27, ["GB"] = 22,
        ["JO"] = 30, ["KW"] = 30, ["LB"] = 28, ["NL"] = 18, ["QA"] = 29, ["SA"] = 24,
    };

    /// <summary>Upper case with every space and dash taken out, as the books store it.</summary>
    public static string Compact(string iban)
        => new(iban.Where(c => !char.IsWhiteSpace(c) && c != '-').Select(char.ToUpperInvariant).ToArray());

    /// <summary>In groups of four, as a statement prints it.</summary>
    public static string Printed(string iban)
    {
        var c = Compact(iban);
        return string.Join(" ", Enumerable.Range(0, (c.Length + 3) / 4).Select(i => c.Substring(i * 4, Math.Min(4, c.Length - i * 4))));
    }

    /// <summary>Null when the IBAN passes its mod-97 check; else a sentence saying what is wrong.</summary>
    public static string? Problem(string iban)
    {
        var c = Compact(iban);
        if (c.Length < 4 || !char.IsAsciiLetterUpper(c[0]) || !char.IsAsciiLetterUpper(c[1])
            || !char.IsAsciiDigit(c[2]) || !char.IsAsciiDigit(c[3]) || !c.All(char.IsAsciiLetterOrDigit))
            return $"\"{iban}\" is not an IBAN: it starts with two letters of country and two check digits, for example AE07 0331 2345 6789 0123 456.";
        var expected = LengthByCountry.TryGetValue(c[..2], out var n) ? n : 0;
        if (expected > 0 ? c.Length != expected : c.Length is < 15 or > 34)
            return $"\"{iban}\" has {c.Length} characters; an IBAN from {c[..2]} has {(expected > 0 ? expected.ToString() : "15 to 34")}. Check it against the bank statement.";
        var remainder = 0;
        foreach (var ch in c[4..] + c[..4])
            foreach (var digit in char.IsAsciiDigit(ch) ? ch.ToString() : (ch - 'A' + 10).ToString())
                remainder = (remainder * 10 + (digit - '0')) % 97;
        return remainder == 1 ? null
            : $"\"{iban}\" fails its check digits, so a character is mistyped. Check it against the bank statement.";
    }
}
