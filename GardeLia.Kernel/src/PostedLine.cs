/*
 * Records a journal line after posting, combining the LineDraft fields with its id, parent journal
 * id, line number and posting date.
 */
namespace GardeLia.Kernel;

public sealed record PostedLine(
    long Id,
    long JournalId,
    int LineNo,
    string EntityId,
    string AccountCode,
    string PropertyId,
    Fils Debit,
    Fils Credit,
    string Description,
    DateOnly PostingDate,
    string? TaxCode = null,
    string? Emirate = null);
