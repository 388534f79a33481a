namespace GardeLia.Shell;

/// <summary>
/// One thing wrong with the lease being entered, and the cell it is in: the part of the form, the
/// payment row (-1 for a header field) and the name of the bound property, so the screen can mark
/// the field and move the operator to it.
/// </summary>
public sealed record LeaseProblem(LeasePart Part, int Row, string Field, string Message);
