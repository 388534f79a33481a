using GardeLia.Kernel;

namespace GardeLia.Shell;

/// <summary>Words between what is stored and what the register shows.</summary>
public static class MasterWords
{
    /// <summary>The row to start a choice list on, found by the stored value it begins with; the first row where the
    /// header has no preferred value or the value is not in the list.</summary>
    public static int DefaultChoice(string header, IReadOnlyList<string> options)
    {
        // Only these two headers have a preferred start; the match must be exact, including case.
        string? preferred = header switch { "Jurisdiction" => "Dubai", "Use" => "Residential", _ => null };
        int at = preferred is null ? -1 : options.ToList().FindIndex(o => o == preferred);
        // An empty list also gives 0, so the caller must not index it without checking.
        return at < 0 ? 0 : at;
    }

    /// <summary>The treatment's English name as the register shows it.</summary>
    public static string Treatment(string stored) => stored switch
    {
        nameof(VatTreatment.ZeroRated) => "Zero-rated",
        nameof(VatTreatment.OutOfScope) => "Out of scope",
        _ => stored,
    };

    /// <summary>The stored value of a choice, as the row shows it.</summary>
    public static string Choice(MasterColumn column, string stored)
        => column.Header == "VAT treatment" ? Treatment(stored) : stored;


    /// <summary>
    /// Headers without their own wording here fall back to the column's stored note; the date
    /// format is lower-cased so, for example, yyyy-MM-dd reads as yyyy-mm-dd.
    /// </summary>
    public static string Note(MasterColumn column, string dateFormat) => column.Header switch
    {
        "VAT treatment" => "How VAT applies to this charge: standard, zero-rated, exempt or out of scope.",
        "Label (Arabic)" => "The name in Arabic, shown beside the English one in the charge lists.",
        "Effective from" => "The first day this rate applies, as " + dateFormat.ToLowerInvariant() + ". A rate change is a new row, never an edit.",
        _ => column.Note,
    };
}
