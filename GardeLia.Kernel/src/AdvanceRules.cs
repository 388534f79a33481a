namespace GardeLia.Kernel;

/// <summary>Raised when an advance or application cannot be booked.</summary>
public sealed class AdvanceException : Exception
{
    /// <summary>
    /// Carries the message only; callers decide where the refusal text comes from.
    /// </summary>
    public AdvanceException(string message) : base(message) { }
}

/// <summary>
/// Journal drafts for advances and their settlement.
///
/// An advance is money received before the obligation it pays for is met. Receiving one
/// raises the bank balance against a liability on the advance account.
/// </summary>
public static class AdvanceRules
{
    /// <summary>Bank against the advance account.</summary>
    public static JournalDraft Receive(Advance a, string bankAccountCode, DateOnly on) =>
        new(
            a.Id + "-RCPT", on, on, "advance_receipt", a.Id,
            $"Advance received from {a.Counterparty}: {a.Description}",
            [
                new LineDraft(a.EntityId, bankAccountCode, a.PropertyId, a.Amount, Fils.Zero,
                    Description: a.Description),
                new LineDraft(a.EntityId, a.AdvanceAccountCode, a.PropertyId, Fils.Zero, a.Amount,
                    Description: $"Advance from {a.Counterparty}"),
            ],
            a.Counterparty);

    /// <summary>
    /// Settle part of an advance against an invoice.
    /// One entry: advance down, receivable down. It is not revenue.
    /// </summary>
    public static JournalDraft Apply(Advance a, AdvanceApplication app, string receivableAccountCode) =>
        new(
            a.Id + "-" + app.Id, app.AppliedOn, app.AppliedOn, "advance_application", app.Id,
            $"Advance {a.Id} applied to {app.InvoiceDocNo}",
            [
                new LineDraft(a.EntityId, a.AdvanceAccountCode, a.PropertyId, app.Amount, Fils.Zero,
                    Description: $"Advance applied to {app.InvoiceDocNo}"),
                new LineDraft(a.EntityId, receivableAccountCode, a.PropertyId, Fils.Zero, app.Amount,
                    Description: $"Settled by advance {a.Id}"),
            ],
            a.Counterparty);
}
