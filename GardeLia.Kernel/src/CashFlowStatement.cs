namespace GardeLia.Kernel;

/// <summary>Identifies the Cash accounts and maps account codes to cash flow sections.</summary>
/// <param name="CashAccounts">The set of account codes that count as cash.</param>
/// <param name="Sections">The mapping from account code to cash flow section.</param>
public sealed record CashFlowMap(
    IReadOnlySet<string> CashAccounts, IReadOnlyDictionary<string, CashFlowSection> Sections)
{
    /// <summary>Returns the cash flow section for an account, or <see cref="CashFlowSection.Unclassified"/> if not mapped.</summary>
    /// <param name="accountCode">The account code to classify.</param>
    /// <returns>The cash flow section for the account.</returns>
    public CashFlowSection Classify(string accountCode) =>
        Sections.TryGetValue(accountCode, out CashFlowSection s) ? s : CashFlowSection.Unclassified;
}

/// <summary>A line of the cash flow statement: the amount for one account.</summary>
/// <param name="Section">The cash flow section this line belongs to.</param>
/// <param name="AccountCode">The account code.</param>
/// <param name="Name">The account's display name.</param>
/// <param name="Amount">The amount of the line.</param>
public sealed record CashFlowLine(
    CashFlowSection Section, string AccountCode, string Name, Fils Amount);
