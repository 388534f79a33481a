/*
 * Compares, for one entity and month, the prepayment register's unreleased total with one
 * account's posted debit-minus-credit balance at month end. TieOut sums each prepayment's
 * scheduled releases up to the month and keeps a position per prepayment alongside the totals.
 * PrepaymentTieOut then reports the gap and whether it is zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GardeLia.Kernel;

/// <summary>Report identity.</summary>
public sealed record PrepaymentTieOut(DateOnly AsOfMonth, Fils RegisterUnreleased, Fils LedgerBalance, IReadOnlyList<PrepaymentPosition> Positions)
{
    /// <summary>
    /// Positive when the register holds more than the ledger; for example, register 500 against
    /// ledger 450 gives 50.
    /// </summary>
    public Fils Difference => new(RegisterUnreleased.Value - LedgerBalance.Value);
    public bool Ties => Difference.IsZero;
}

public static class PrepaymentRegister
{
    /// <summary>
    /// The identity: the register's unreleased balance at <paramref name="asOfMonth"/> against the named account's signed posted balance
    /// at that month's end.
    /// </summary>
    public static PrepaymentTieOut TieOut(BooksFile books, string entityId, string prepaidAccountCode, DateOnly asOfMonth)
    {
        // Any day given selects the same month.
        var month = new DateOnly(asOfMonth.Year, asOfMonth.Month, 1);
        var positions = new List<PrepaymentPosition>();
        var registerTotal = Fils.Zero;

        foreach (var p in books.GetPrepayments(entityId))
        {
            // Releases scheduled in or before the month count as released; later ones stay in the
            // unreleased amount.
            var released = PrepaymentSchedule.Generate(p).Where(r => r.Month <= month).Aggregate(Fils.Zero, (a, r) => a + r.Amount);
            var unreleased = new Fils(p.Amount.Value - released.Value);
            positions.Add(new PrepaymentPosition(p, released, unreleased));
            registerTotal += unreleased;
        }

        // First day plus one month, minus one day, is the month's last day, so lines posted on any
        // day of the month count.
        var monthEnd = month.AddMonths(1).AddDays(-1);
        var ledgerTotal = new Fils(books.GetAllPostedLines()
            .Where(l => l.EntityId == entityId && l.AccountCode == prepaidAccountCode && l.PostingDate <= monthEnd)
            .Sum(l => l.Debit.Value - l.Credit.Value));

        return new PrepaymentTieOut(month, registerTotal, ledgerTotal, positions);
    }
}
