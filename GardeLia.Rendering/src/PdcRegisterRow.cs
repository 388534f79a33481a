/*
 * One register row per cheque, with Fils amounts, a due date and a covered date range.
 */
using GardeLia.Kernel;

namespace GardeLia.Rendering;

/// <summary>
/// Direction and State are plain strings, so the record accepts any value.
/// </summary>
public sealed record PdcRegisterRow(
    string ChequeNo,
    string LeaseId,
    string PropertyId,
    string Direction,
    Fils Gross,
    Fils Net,
    DateOnly DueDate,
    DateOnly CoveredFrom,
    DateOnly CoveredTo,
    string State);
