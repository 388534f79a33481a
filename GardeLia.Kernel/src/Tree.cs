using System.Text.Json.Serialization;

namespace GardeLia.Kernel;

/// An account's type.
public enum AccountType
{
    /// <summary>
    /// Member order matters only where a caller sorts or stores by the underlying value; the type
    /// checks below match by name.
    /// </summary>
    Asset,
    Liability,
    Equity,
    Income,
    Expense,
}

/// <summary>
/// Every type is either balance sheet or profit and loss, never both, and exactly Asset and Expense
/// are debit normal; the Trial balance tile relies on this to flip credit normal totals positive,
/// so a net of -2000 fils on Liability reads 2000.
/// </summary>
public static class AccountTypeExtensions
{
    /// Assets, liabilities and equity appear on the balance sheet.
    public static bool IsBalanceSheet(this AccountType t) =>
        t is AccountType.Asset or AccountType.Liability or AccountType.Equity;

    /// Income and expenses appear on the profit and loss.
    public static bool IsProfitAndLoss(this AccountType t) =>
        t is AccountType.Income or AccountType.Expense;

    /// Debit normal: asset and expense balances sit on the debit side.
    /// Liability, equity and income are credit normal.
    public static bool IsDebitNormal(this AccountType t) =>
        t is AccountType.Asset or AccountType.Expense;
}

/// The two reserved property ids: the office's own overhead and the
/// unallocated amounts.
public static class ReservedProperty
{
    /// <summary>
    /// Double underscores keep these apart from ordinary property ids; comparisons are exact and
    /// case sensitive.
    /// </summary>
    public const string Overhead = "__OVERHEAD__";
    public const string Unallocated = "__UNALLOCATED__";

    /// <summary>
    /// True only for the two ids above; the comparison uses ordinal equality.
    /// </summary>
    public static bool IsReserved(string id) =>
        id == Overhead || id == Unallocated;

    /// The name a statement prints for a reserved property; any other id
    /// is returned as it is.
    public static string DisplayName(string id) => id switch
    {
        Overhead => "Overhead, the office's own",
        Unallocated => "Unallocated",
        _ => id,
    };
}
