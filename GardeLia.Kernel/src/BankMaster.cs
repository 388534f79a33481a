namespace GardeLia.Kernel;

/// <summary>
/// Master record for a bank statement header. Money as Fils; dates DateOnly/DateTime.
/// No clock reads in this code.
/// </summary>
public sealed record BankStatementMaster(
    string Id,
    string EntityId,
    string Account,
    string Currency,
    Fils Opening,
    Fils Closing,
    string SourceLabel,
    string ContentSha256,
    DateTime ImportedUtc,
    string? BankAccountId = null);

/// <summary>
/// Master record for one statement line. SignedFils carries the amount as a single signed
/// integer. No float money; no clock reads.
/// </summary>
public sealed record BankStatementLineMaster(
    string StatementId,
    int Seq,
    DateOnly ValueDate,
    Fils SignedFils,
    string TxnCode,
    string Reference,
    string Narrative);
