namespace GardeLia.Kernel;

/// <summary>
/// The advance register and its reconciliation to the ledger account.
///
/// The register is the operational view — which advance belongs to which invoice and how
/// much is left to apply. The account is the authoritative one, because the ledger is the
/// single source of truth. They are maintained together, so they should agree.
///
/// When they do not, that is a finding worth stating, never a file worth repairing.
/// Recomputing the register to absorb the variance would erase the evidence of whatever
/// produced it.
/// </summary>
public sealed record AdvanceTieOut(
    DateOnly AsOf, Fils RegisterUnapplied, Fils LedgerBalance,
    IReadOnlyList<AdvancePosition> Positions)
{
    /// <summary>
    /// Register minus ledger: positive means the register shows more unapplied than the account
    /// holds. Register 5,000 against ledger 4,200 gives a difference of 800.
    /// </summary>
    public Fils Difference => new(RegisterUnapplied.Value - LedgerBalance.Value);
    public bool Ties => Difference.IsZero;
}

/// <summary>
/// Builds the register view and checks it against the ledger; neither side is ever rewritten to
/// make them agree.
/// </summary>
public static class AdvanceRegister
{
    /// <summary>Every advance received on or before <paramref name="asOf"/> with what has been applied to it.</summary>
    public static IReadOnlyList<AdvancePosition> Positions(BooksFile books, string entityId, DateOnly asOf)
    {
        // Applications dated after asOf are excluded, so a position reflects only what had been
        // applied by that date.
        var applicationsByAdvance = books.GetAdvanceApplications(entityId)
            .Where(x => x.AppliedOn <= asOf)
            .GroupBy(x => x.AdvanceId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => new Fils(g.Sum(x => x.Amount.Value)),
                          StringComparer.Ordinal);

        var positions = new List<AdvancePosition>();
        // Advances received after asOf are left out entirely, even if later applications exist for
        // them.
        foreach (var advance in books.GetAdvances(entityId).Where(a => a.ReceivedOn <= asOf))
        {
            // An advance with no applications yet is fully unapplied.
            var applied = applicationsByAdvance.TryGetValue(advance.Id, out var n) ? n : Fils.Zero;
            positions.Add(new AdvancePosition(advance, applied, new Fils(advance.Amount.Value - applied.Value)));
        }

        return positions;
    }

    /// <summary>
    /// Register against its account. Liability balance is credits less debits.
    /// </summary>
    public static AdvanceTieOut TieOut(
        BooksFile books, string entityId, string advanceAccountCode, DateOnly asOf)
    {
        var positions = Positions(books, entityId, asOf);
        // Sums unapplied amounts across all positions; an over-applied advance contributes a
        // negative figure here.
        var register = new Fils(positions.Sum(p => p.Unapplied.Value));

        // Takes every posted line on the account up to asOf, whatever journal produced it, so
        // postings outside the register still show up as a difference.
        var ledger = new Fils(books.GetAllPostedLines()
            .Where(l => l.EntityId == entityId
                     && l.AccountCode == advanceAccountCode
                     && l.PostingDate <= asOf)
            .Sum(l => l.Credit.Value - l.Debit.Value));

        return new AdvanceTieOut(asOf, register, ledger, positions);
    }

    /// <summary>
    /// Why this application cannot be booked, or null if it is permitted.
    /// </summary>
    public static string? RefusalFor(
        BooksFile books, Advance advance, string invoiceDocNo, Fils amount,
        DateOnly appliedOn, Fils invoiceOutstanding, string invoiceCounterparty)
    {
        // Zero and negative amounts are refused before any other check.
        if (amount.Value <= 0)
        {
            return "An application must be for a positive amount.";
        }

        // Counterparty names are compared ignoring case, so names that differ only in case count
        // as the same customer.
        if (!string.Equals(advance.Counterparty, invoiceCounterparty, StringComparison.OrdinalIgnoreCase))
        {
            return $"Advance {advance.Id} is from {advance.Counterparty}, " +
                   $"but {invoiceDocNo} is owed by {invoiceCounterparty}. " +
                   $"An advance can only settle its own customer's invoice.";
        }

        // An application dated on the receipt day itself is allowed.
        if (appliedOn < advance.ReceivedOn)
        {
            return $"The advance was received on {advance.ReceivedOn:yyyy-MM-dd} and cannot " +
                   $"be applied on {appliedOn:yyyy-MM-dd}, before the money arrived.";
        }

        // The remaining balance counts every application booked against the advance, whatever its
        // date, so applications booked with later dates are deducted too.
        var position = Positions(books, advance.EntityId, DateOnly.MaxValue)
            .FirstOrDefault(p => p.Advance.Id == advance.Id);
        // If no position is found, the full advance amount is taken as available.
        var unapplied = position?.Unapplied ?? advance.Amount;

        if (amount.Value > unapplied.Value)
        {
            return $"Advance {advance.Id} has {unapplied} left unapplied and cannot cover {amount}.";
        }

        // Both limits must hold: the lesser of the unapplied balance and the invoice outstanding
        // caps the amount.
        if (amount.Value > invoiceOutstanding.Value)
        {
            return $"{invoiceDocNo} has {invoiceOutstanding} outstanding and cannot absorb {amount}. " +
                   $"Applying more would leave the customer overpaid with no refund recorded.";
        }

        return null;
    }
}
