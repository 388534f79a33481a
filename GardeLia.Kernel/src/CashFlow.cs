namespace GardeLia.Kernel;

/// <summary>Indirect cash flow for a date range. Net operating is profit for the period plus operating adjustments. Unclassified accounts break tie-out visibly.</summary>
public sealed record CashFlow(string EntityId, DateOnly From, DateOnly To, Fils ProfitForPeriod, Fils Operating, Fils Investing, Fils Financing, Fils ActualCashMovement, IReadOnlyList<string> UnclassifiedAccounts, IReadOnlyList<CashFlowLine>? Lines = null, Fils OpeningCash = default)
{
    public Fils NetOperating => ProfitForPeriod + Operating;
    public Fils NetMovement => NetOperating + Investing + Financing;
    /// <summary>
    /// Closing cash is built from the actual cash movement rather than NetMovement.
    /// </summary>
    public Fils ClosingCash => OpeningCash + ActualCashMovement;
    /// <summary>
    /// Ties only when the computed movement equals actual cash and no account is left unclassified,
    /// so an unclassified account fails the check even if the totals match.
    /// </summary>
    public bool Ties => NetMovement == ActualCashMovement && UnclassifiedAccounts.Count == 0;
}
