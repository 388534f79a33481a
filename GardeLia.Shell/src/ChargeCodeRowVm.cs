namespace GardeLia.Shell;

/// <summary>
/// One line of the charge code list, already written for the screen: the treatment, the account
/// and the deferral are display text. The list is rebuilt on every load, so a row never changes
/// after it is made.
/// </summary>
public sealed class ChargeCodeRowVm
{
    public string Code { get; init; } = "";
    /// <summary>The English label, the name on invoices.</summary>
    public string Label { get; init; } = "";
    public string LabelAr { get; init; } = "";
    public string Treatment { get; init; } = "";
    /// <summary>The account's code with its name beside it, or the code alone where the chart has
    /// no such account.</summary>
    public string Account { get; init; } = "";
    /// <summary>"Yes" or "No".</summary>
    public string Defers { get; init; } = "";
    /// <summary>"Built in" or "Yours".</summary>
    public string Origin { get; init; } = "";
    public bool IsBuiltIn { get; init; }
    public bool IsRent { get; init; }
    /// <summary>Why a built-in's fields are closed; empty for a code of the user's own.</summary>
    public string Protection { get; init; } = "";
}
