using System.Collections.Generic;
using System.Linq;

namespace GardeLia.Kernel;

/// <summary>
/// Debit and credit hold the account's totals; Net keeps the debit-positive sign for both normal
/// sides.
/// </summary>
public sealed record TrialBalanceRow(string EntityId, string AccountCode, AccountType Type, Fils Debit, Fils Credit, string AccountName = "")
{
    /// <summary>Debit minus credit, whatever the account type.</summary>
    public Fils Net => Debit - Credit;
}

/// <summary>
/// One account's line on a financial statement. PresentationAmount is the magnitude the account
/// type's normal sign gives: a debit-normal account's signed balance is printed as is, a credit-normal
/// account's as its negation.
/// </summary>
public sealed record StatementLineItem(string AccountCode, string NameEn, string NameAr, AccountType Type, Fils DebitSignedBalance)
{
    /// <summary>The amount as the account's normal sign gives it for presentation.</summary>
    public Fils PresentationAmount => Type.IsDebitNormal() ? DebitSignedBalance : new Fils(-DebitSignedBalance.Value);
}

public sealed record TrialBalance(string EntityId, IReadOnlyList<TrialBalanceRow> Rows, Fils TotalDebit, Fils TotalCredit)
{
    /// <summary>
    /// Compares the totals only; rows are not rechecked.
    /// </summary>
    public bool Balances => TotalDebit == TotalCredit;

    /// <summary>
    /// Netting keeps the rows and their order; each row ends with one side nonzero, or both zero
    /// when the net is zero.
    /// </summary>
    public TrialBalance Netted()
    {
        // Each account appears once with its net on the debit side if positive, credit side if negative.
        var netted = Rows.Select(r => r.Net.Value >= 0
            ? r with { Debit = r.Net, Credit = Fils.Zero }
            : r with { Debit = Fils.Zero, Credit = new Fils(-r.Net.Value) }).ToList();
        // Totals are summed afresh from the netted rows; they can fall below the original totals
        // but stay equal if those were equal.
        return new TrialBalance(EntityId, netted, new Fils(netted.Sum(r => r.Debit.Value)), new Fils(netted.Sum(r => r.Credit.Value)));
    }
}
