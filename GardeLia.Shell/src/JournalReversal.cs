using GardeLia.Kernel;

namespace GardeLia.Shell;

/// <summary>
/// Reversing a posted entry, factored out of the Journals tab's button so its outcomes
/// are testable without a window: null means it posted, any other return is the line
/// to show.
/// </summary>
public static class JournalReversal
{
    /// <summary>The tab's own useful-empty line for the pre-selection state.</summary>
    public const string NoneSelected = "Select the entry to reverse in the list above.";

    /// <summary>
    /// Reverses <paramref name="row"/>'s entry: null on posting, otherwise the refusal
    /// line, naming the kernel reason.
    /// </summary>
    public static string? Reverse(BooksFile books, JournalRowVm? row, DateOnly date, string reason)
    {
        // The checks run in a fixed order: selection, then reversal, then already reversed, then
        // reason. Only the first failing check is reported, and the engine is never reached before
        // all pass.
        if (row is null) return NoneSelected;
        if (row.IsReversal) return row.Doc + " is itself a reversal. To restore the entry, post it again.";
        if (row.IsReversed) return row.Doc + " is already reversed.";
        if (string.IsNullOrWhiteSpace(reason)) return "Say why it is being reversed; the reason is written on the reversal.";
        try
        {
            // The reason is trimmed before it is written; PostingException messages pass through
            // as the refusal line, and any other exception is not caught here.
            new PostingEngine(books).Reverse(row.JournalId, date, reason.Trim());
            return null;
        }
        catch (PostingException e) { return e.Message; }
    }
}
