using System.Collections.Generic;

namespace GardeLia.Kernel;

/// <summary>
/// One row of the non-current-asset movement schedule: opening gross amount, additions, disposals,
/// closing gross amount, then the accumulated depreciation walk, and the two resulting carrying amounts.
///
/// The roll-forward identity holds both ways up. <c>Opening + Additions − Disposals = Closing</c>
/// on the gross amount, and the same on the accumulated.
/// </summary>
public sealed record AssetMovementRow(
    string Label,
    Fils OpeningCost, Fils Additions, Fils DisposalsCost, Fils ClosingCost,
    Fils OpeningAccumulated, Fils Charge, Fils DisposalsAccumulated, Fils ClosingAccumulated)
{
    /// <summary>
    /// Net book values are derived, never stored, so they cannot disagree with the cost and
    /// accumulated columns.
    /// </summary>
    public Fils OpeningNetBookValue => new Fils(OpeningCost.Value - OpeningAccumulated.Value);
    public Fils ClosingNetBookValue => new Fils(ClosingCost.Value - ClosingAccumulated.Value);

    /// <summary>Both walks roll forward.</summary>
    public bool RollsForward
        => OpeningCost + Additions - DisposalsCost == ClosingCost
        && OpeningAccumulated + Charge - DisposalsAccumulated == ClosingAccumulated;
}

/// <summary>The full schedule, with a total and a tie-out to the ledger.</summary>
public sealed record AssetMovement(
    System.DateOnly From,
    System.DateOnly To,
    IReadOnlyList<AssetMovementRow> Rows,
    AssetMovementRow Total,
    Fils LedgerCost,
    Fils LedgerAccumulated)
{
    /// <summary>The schedule's closing gross amount less the ledger's own — zero when the books and the register agree.</summary>
    public Fils CostDifference => new Fils(Total.ClosingCost.Value - LedgerCost.Value);

    /// <summary>The accumulated-depreciation counterpart. Together the two checks tie the schedule to the ledger.</summary>
    public Fils AccumulatedDifference => new Fils(Total.ClosingAccumulated.Value - LedgerAccumulated.Value);

    /// <summary>True when the asset schedule and the general ledger agree on both the gross amount and the accumulated depreciation.</summary>
    public bool TiesToLedger => CostDifference.IsZero && AccumulatedDifference.IsZero;
}
