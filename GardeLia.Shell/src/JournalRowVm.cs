using CommunityToolkit.Mvvm.ComponentModel;
using GardeLia.Kernel;

namespace GardeLia.Shell;

/// <summary>
/// Init-only values, so a row never raises change notifications after it is built. Refreshing the
/// grid means building new rows.
/// </summary>
public sealed class JournalRowVm : ObservableObject
{
    public required string Date { get; init; }
    public required string Doc { get; init; }
    /// <summary>
    /// The document's own name, where the books hold one: "Invoice 2026-00031"
    /// while Doc keeps "RC-31". Empty when nothing is stored for the row, in
    /// which case the Journals tab shows Doc alone.
    /// </summary>
    public string DocLabel { get; init; } = "";
    /// <summary>The number the grid shows: the system's Doc, then the row's own
    /// number beside it, when there is one.</summary>
    public string DocShown => DocLabel.Length == 0 ? Doc : $"{Doc} · {DocLabel}";
    public required string Source { get; init; }
    public required string Description { get; init; }
    public required string Counterparty { get; init; }
    public required string Amount { get; init; }
    public required string Lines { get; init; }
    public required string PostedBy { get; init; }
    /// <summary>
    /// A reversal entry itself, which Reverse refuses to reverse in turn.
    /// </summary>
    public bool IsReversal { get; init; }
    /// <summary>The kernel id the Reverse button needs.</summary>
    public long JournalId { get; init; }
    /// <summary>True when some reversal already targets this entry, so Reverse is refused with a reason rather than failing on press.</summary>
    public bool IsReversed { get; init; }
}
