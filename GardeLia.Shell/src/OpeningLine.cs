using GardeLia.Kernel;

namespace GardeLia.Shell;

/// <summary>
/// One account line of an opening balance, with its debit and credit amounts.
/// </summary>
public sealed record OpeningLine(string AccountCode, Fils Debit, Fils Credit);
