/*
 * Declares immutable record rows that report views return for journal control lines, lease
 * listings and countries, with money amounts held as Fils values.
 */
namespace GardeLia.Kernel;

// ---- report line views ----

public sealed record ControlLineRow(long LineId, long JournalId, DateOnly PostingDate,
    string DocNo, string SourceType, string Description, string Counterparty,
    string PropertyId, string AccountCode, Fils Debit, Fils Credit);

/// <summary>
/// StubDays is optional and defaults to zero when a caller leaves it out.
/// </summary>
public sealed record LeaseListRow(string Id, string PropertyId, string TenantName,
    string LeaseType, DateOnly StartDate, int Months, int Steps, Fils FirstMonthlyRent,
    Fils Contracted, int StubDays = 0);

public sealed record Country(string Code, string Name, string Currency, bool ArabLeague);
