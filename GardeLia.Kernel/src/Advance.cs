namespace GardeLia.Kernel;

/// <summary>
/// A money-on-account advance received from a customer against a future invoice. As with
/// deposits, retainers and tenant-deposit transfers, the advance lives in the line entity it
/// was paid into. PropertyId is optional so a vendor advance can also live here without Property
/// context.
/// </summary>
public sealed record Advance(
    string Id,
    string EntityId,
    string? PropertyId,
    string Counterparty,
    Fils Amount,
    DateOnly ReceivedOn,
    string AdvanceAccountCode,
    string? Description);

/// <summary>
/// Ties part of an advance to one invoice; nothing here stops several applications sharing an
/// AdvanceId.
/// </summary>
public sealed record AdvanceApplication(
    string Id,
    string EntityId,
    string AdvanceId,
    string InvoiceDocNo,
    Fils Amount,
    DateOnly AppliedOn);

/// <summary>
/// Unapplied is supplied by the caller, not computed from Advance.Amount minus Applied.
/// </summary>
public sealed record AdvancePosition(Advance Advance, Fils Applied, Fils Unapplied)
{
    /// <summary>
    /// Reads Unapplied alone; Applied is never consulted.
    /// </summary>
    public bool IsFullyApplied => Unapplied.IsZero;
}
