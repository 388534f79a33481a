using GardeLia.Kernel;

namespace GardeLia.RealEstate;

/// <summary>
/// A post-dated cheque: a promise of money that has not moved yet.
/// </summary>
public sealed record Pdc(
    string ChequeNo,
    string LeaseId,
    string EntityId,
    string PropertyId,
    PdcDirection Direction,
    Fils GrossAmount,
    Fils NetAmount,
    DateOnly DueDate,
    DateOnly CoveredFrom,
    DateOnly CoveredTo,
    PdcState State,
    string? ReplacesChequeNo = null);
