using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeLia.Shell;

/// <summary>This period's reconciliation: imported statement lines matched against finalizations.</summary>
public sealed partial class ReconciliationVm : ObservableObject
{
    [ObservableProperty] private int _matchedCount;
    [ObservableProperty] private int _unmatchedCount;
    [ObservableProperty] private int _notConsideredCount;
    [ObservableProperty] private int _inLedgerCount;
    [ObservableProperty] private string _suspenseText = "";
    [ObservableProperty] private string _statementLabel = "";
    [ObservableProperty] private bool _noBankAccounts;
    [ObservableProperty] private string _importBankAccountId = "";
    [ObservableProperty] private string _shownStatementId = "";
    [ObservableProperty] private string _bankAccountText = "";
    [ObservableProperty] private bool _needsBankAccount;
    [ObservableProperty] private string _removeConfirmText = "";
    [ObservableProperty] private string _pendingRemoveId = "";
    [ObservableProperty] private string _problem = "";
    [ObservableProperty] private string _notConsideredText = "";

    /// <summary>
    /// Computed from StatementLabel rather than stored, so an empty label means no statement is
    /// shown; it is not raised by StatementLabel's change notification.
    /// </summary>
    public bool HasStatement => StatementLabel.Length > 0;
    /// <summary>
    /// True only while at least one line is unmatched; it is computed, so bindings see a new value
    /// only when this property's change is raised.
    /// </summary>
    public bool HasSuspense => UnmatchedCount > 0;

    /// <summary>
    /// Declared non-null but starts null until assigned, so reading it before then gives null.
    /// </summary>
    public HistoryFilterVm History { get; set; } = null!;

    public ObservableCollection<ReconRowVm> Rows { get; } = [];

    public ObservableCollection<BankChoiceVm> BankAccounts { get; } = [];

    /// <summary>Every statement filed &#x2014; the review picker.</summary>
    public ObservableCollection<StatementRowVm> Statements { get; } = [];
}

/// <summary>A bank account offered for the review pick and a statement's labelling.</summary>
public sealed record BankChoiceVm(string Id, string Label)
{
    /// <summary>
    /// Pickers and combo boxes that render the item by ToString show the label, not the id.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// One filed statement, as a row of the review picker: which account and month, how much
/// is reconciled, when it was imported, and whether it is the one being shown.
/// </summary>
public sealed class StatementRowVm : ObservableObject
{
    public required string Id { get; init; }
    public required string BankAccount { get; init; }
    public required string Period { get; init; }
    public required int LineCount { get; init; }
    public required string Lines { get; init; }
    public required string Reconciled { get; init; }
    public required string Imported { get; init; }
    public required string Shown { get; init; }
    /// <summary>
    /// Carries no change notification, so a row's shown state is fixed once built; marking another
    /// statement shown means new rows.
    /// </summary>
    public bool IsShown { get; init; }
    public required string Label { get; init; }

    public override string ToString() => Label;
}

public sealed class ReconRowVm : ObservableObject
{
    public required string Date { get; init; }
    public required string BankNarrative { get; init; }
    public required string Amount { get; init; }
    public required string Status { get; init; }
    public required string MatchReason { get; init; }
    public bool IsMatched { get; init; }
    /// <summary>
    /// Empty by default, so rows that are not matched need not set it.
    /// </summary>
    public string MatchedTo { get; init; } = "";
}
