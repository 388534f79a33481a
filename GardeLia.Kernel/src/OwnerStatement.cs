namespace GardeLia.Kernel;

/// <summary>One line of an owner's statement — a cash transaction affecting the entity.</summary>
/// <param name="PostingDate">The posting date of the transaction.</param>
/// <param name="DocNo">The source document number.</param>
/// <param name="Description">The narrative text of the transaction.</param>
/// <param name="PropertyId">The property the transaction belongs to.</param>
/// <param name="AccountCode">The Cash account the transaction moved.</param>
/// <param name="Debit">The debit amount of the line.</param>
/// <param name="Credit">The credit amount of the line.</param>
/// <param name="Balance">The running balance after this line.</param>
/// <param name="AccountName">The Cash account's display name.</param>
public sealed record OwnerStatementLine(
    DateOnly PostingDate, string DocNo, string Description,
    string PropertyId, string AccountCode, Fils Debit, Fils Credit,
    Fils Balance, string AccountName = "");

/// <summary>An owner statement for a property-owning entity: opening balance, cash transactions, and closing balance.</summary>
/// <param name="EntityId">The property-owning entity.</param>
/// <param name="PropertyId">The specific property within the entity.</param>
/// <param name="From">The start of the reporting period (inclusive).</param>
/// <param name="To">The end of the reporting period (inclusive).</param>
/// <param name="Opening">The balance at <c>From</c>.</param>
/// <param name="Lines">The cash transactions occurring within the period.</param>
/// <param name="TotalDebit">The total of the lines' debits.</param>
/// <param name="TotalCredit">The total of the lines' credits.</param>
/// <param name="Closing">The balance at <c>To</c>.</param>
public sealed record OwnerStatement(
    string EntityId, string PropertyId, DateOnly From, DateOnly To, Fils Opening,
    IReadOnlyList<OwnerStatementLine> Lines, Fils TotalDebit, Fils TotalCredit, Fils Closing)
{
    /// <summary>True when the closing balance equals opening + total credit − total debit.</summary>
    public bool Ties => Closing == Opening + TotalCredit - TotalDebit;
}
