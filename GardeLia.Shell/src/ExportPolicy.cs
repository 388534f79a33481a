namespace GardeLia.Shell;

/// <summary>
/// Which outputs follow the display settings, so the export dialog and this
/// rule have one home. CSV and the PLAIN xlsx are data feeds (ISO codes,
/// invariant values); the formatted xlsx and the PDF are for people.
/// </summary>
public static class ExportPolicy
{
    /// <summary>
    /// Only these two follow the display settings; CSV and plain xlsx never do.
    /// </summary>
    public static bool FollowsDisplaySettings(ExportArtifact a) =>
        a is ExportArtifact.FormattedXlsx or ExportArtifact.Pdf;

    /// <summary>
    /// An artifact outside the four known ones gets empty text.
    /// </summary>
    public static string Describe(ExportArtifact a) => a switch
    {
        ExportArtifact.Csv => "CSV: ISO currency codes and invariant values (a data feed for another system, not a document to read).",
        ExportArtifact.PlainXlsx => "Plain xlsx: ISO currency codes with invariant typed values, in an Excel table you can pivot.",
        ExportArtifact.FormattedXlsx => "Formatted xlsx: follows your display settings (date order, digit grouping, currency).",
        ExportArtifact.Pdf => "PDF: follows your display settings; laid out to print.",
        _ => "",
    };
}
