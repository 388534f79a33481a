using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeLia.Shell;

/// <summary>
/// One source transaction waiting for a decision, with what the posting would say. The note is
/// the operator's.
/// </summary>
public sealed partial class ReviewItemVm : ObservableObject
{
    // Nullable: an item has no note until the operator writes one.
    [ObservableProperty] private string? _note;

    /// <summary>
    /// Id defaults to 0 when not set; only the display fields are required.
    /// </summary>
    public long Id { get; init; }
    public required string Date { get; init; }
    public required string Doc { get; init; }
    /// <summary>The bank's own reference, named for what it is. <see cref="DocShown"/> carries it
    /// beside the journal number, because operators know a transaction by the number on their
    /// bank statement and reconcile against that.</summary>
    public string DocLabel { get; init; } = "";
    /// <summary>The card face text: the doc, then where it came from.</summary>
    public string DocShown => DocLabel.Length == 0 ? Doc : $"{Doc} · {DocLabel}";
    /// <summary>
    /// Amount is already-formatted text, so it cannot be summed or compared as a number here.
    /// </summary>
    public required string Source { get; init; }
    public required string Description { get; init; }
    public required string Counterparty { get; init; }
    public required string Amount { get; init; }
    public required string StateText { get; init; }
    /// <summary>
    /// IsPending is fixed at creation, while the tick below can change and raises change notices.
    /// </summary>
    public bool IsPending { get; init; }

    [ObservableProperty] private bool _isTicked;

    /// <summary>Named for the document, so the tick is announced as what it does.</summary>
    public string TickName => "Tick " + Doc + " to post it";

    /// <summary>What the engine would post.</summary>
    public ObservableCollection<ReviewLineVm> Lines { get; } = new();
}

/// <summary>
/// The lines are set once and never change after creation, so this raises no change notices even
/// though it is observable.
/// </summary>
public sealed class ReviewLineVm : ObservableObject
{
    public required string Account { get; init; }
    public string AccountName { get; init; } = "";
    public required string Property { get; init; }
    public required string Description { get; init; }
    /// <summary>
    /// Debit and Credit are display text, formatted before they reach this model.
    /// </summary>
    public required string Debit { get; init; }
    public required string Credit { get; init; }
}
