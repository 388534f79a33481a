namespace GardeLia.Shell;

/// <summary>
/// The manual surface's read state: a query turns the chapter column into
/// search results, and <see cref="Chapter"/> is the chapter being read.
/// </summary>
internal sealed class HelpVm
{
    /// <summary>The text in the search box, verbatim; empty shows chapter + contents.</summary>
    public string Query { get; set; } = "";

    /// <summary>
    /// The chapter being read, zero-based into the document; the open one
    /// carries the highlighted contents row.
    /// </summary>
    public int Chapter { get; set; }

    /// <summary>
    /// A notice shown above the contents, if any.
    /// </summary>
    public string? Notice { get; set; }
}
