using GardeLia.Kernel;

namespace GardeLia.RealEstate;

/// <summary>One supporting PDC recorded in the rent schedule worksheet. The schedule carries its own
/// record of the cheques that fund it, independently of the register, so the two can be reconciled.</summary>
public sealed record SchedulePayment(
    int Row,
    string? ChargeCode,
    DateOnly? Due,
    string? ChequeNo,
    Fils? Amount,
    DateOnly? CoveredFrom,
    DateOnly? CoveredTo);
