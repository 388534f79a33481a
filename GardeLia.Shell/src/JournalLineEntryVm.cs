using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeLia.Shell;

/// <summary>
/// One half filled in line of an entry being keyed: the account, the property, the description, then the
/// debit or the credit.
/// </summary>
/// <remarks>
/// A line holds either a debit or a credit: typing one clears the other.
/// </remarks>
public sealed partial class JournalLineEntryVm : ObservableObject
{
    /// <summary>
    /// Kept as the looked-up name of the account; IsBlank ignores it, along with the property id.
    /// </summary>
    [ObservableProperty]
    private string? _accountName;

    [ObservableProperty]
    private string _accountCode = "";

    [ObservableProperty]
    private string _propertyId = "";

    [ObservableProperty]
    private string _description = "";

    [ObservableProperty]
    private string _debitText = "";

    [ObservableProperty]
    private string _creditText = "";

    /// <summary>
    /// A line with only a property id still counts as blank, so a default property alone does not
    /// make it a line to post.
    /// </summary>
    public bool IsBlank => AccountCode.Length == 0 && Description.Length == 0 && DebitText.Length == 0 && CreditText.Length == 0;

    /// <summary>
    /// Any column not named, including Credit, reads the credit text. A new column must be added
    /// here and in Set.
    /// </summary>
    public string Get(EntryColumn c) => c switch
    {
        EntryColumn.Account => AccountCode,
        EntryColumn.Property => PropertyId,
        EntryColumn.Description => Description,
        EntryColumn.Debit => DebitText,
        _ => CreditText,
    };

    public void Set(EntryColumn c, string v)
    {
        switch (c)
        {
            case EntryColumn.Account:
                AccountCode = v;
                break;
            case EntryColumn.Property:
                PropertyId = v;
                break;
            case EntryColumn.Description:
                Description = v;
                break;
            // The other amount is cleared only when one is typed. Emptying a debit leaves the
            // credit as it was, so deleting never wipes both.
            case EntryColumn.Debit:
                DebitText = v;
                if (v.Length > 0)
                {
                    CreditText = "";
                }

                break;
            // Like Get, the fallback branch treats any column not listed as Credit.
            default:
                CreditText = v;
                if (v.Length > 0)
                {
                    DebitText = "";
                }

                break;
        }
    }
}

/// <summary>
/// Column is null when a problem belongs to the whole row rather than one cell.
/// </summary>
public sealed record EntryProblem(int Row, EntryColumn? Column, string Message);
