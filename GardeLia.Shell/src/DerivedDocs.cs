using System.Text.RegularExpressions;
using GardeLia.Kernel;
using GardeLia.Rendering;

namespace GardeLia.Shell;

/// <summary>
/// Labels derived from a document number rather than stored: reversals, charge exceptions
/// and review charge invoices.
/// </summary>
public static class DerivedDocs
{
    // "REV-X" takes X's label, "DEF-X-k" names charge X's label, a review charge invoice
    // ("INV-…-Cnn") names the charge from its description. Anything else has no label ("").
    public static string LabelOf(string docNo, string description, Func<string, string> chargeLabel)
    {
        // A reversal is labelled like the document it reverses; "REV-REV-X" unwinds recursively to
        // X.
        if (docNo.StartsWith("REV-", StringComparison.Ordinal))
            return LabelOf(docNo[4..], description, chargeLabel);
        if (docNo.StartsWith("DEF-", StringComparison.Ordinal))
        {
            var rest = docNo[4..];
            var dash = rest.IndexOf('-');
            // dash > 0 rejects "DEF--k" and a missing dash; an unknown code or a null from
            // chargeLabel gives "".
            return dash > 0 && chargeLabel(rest[..dash]) is { Length: > 0 } name ? name : "";
        }
        // Only numbers ending in "-C" and two digits count; the charge then comes from the
        // description, not the number.
        if (docNo.StartsWith("INV-", StringComparison.Ordinal)
            && docNo.Length > 4 && Regex.IsMatch(docNo, @"-C\d{2}$"))
            return ReviewQueueVm.ChargeOf(description) ?? "";
        return "";
    }

    /// <summary>Charge code → its entity's English label.</summary>
    public static Func<string, string> Labels(BooksFile books, string? entityId)
    {
        // With no entity every code maps to null, which the DEF branch turns into "".
        if (entityId is null)
            return _ => null!;
        // Codes match case-insensitively; two codes differing only in case would make ToDictionary
        // throw.
        var map = books.GetChargeCodes(entityId).ToDictionary(
            c => c.Code, c => c.LabelEn, StringComparer.OrdinalIgnoreCase);
        return code => map.GetValueOrDefault(code)!;
    }
}
