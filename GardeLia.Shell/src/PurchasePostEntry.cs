using GardeLia.Kernel;
using GardeLia.Rendering;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GardeLia.Shell;

/// <summary>One editable manual-entry line. Text fields, so every value that is not a
/// valid fils amount can surface per-line before anything is posted.</summary>
public sealed partial class PurchaseLineEntryVm : ObservableObject
{
    /// <summary>
    /// Fields start empty rather than null, so the Length tests in IsBlank are always valid.
    /// </summary>
    [ObservableProperty] private string _accountCode = "";
    [ObservableProperty] private string _propertyId = "";
    [ObservableProperty] private string _description = "";
    /// <summary>
    /// The amount is held as raw text so a bad entry can be flagged on its own line instead of
    /// failing a numeric binding.
    /// </summary>
    [ObservableProperty] private string _netText = "";

    // Selected per line: recovery is user judgment, so the treatment is a
    // deliberate choice, not a guess.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NeedsRecoveryPercent))]
    private PurchaseVatTreatment _treatment;
    // 0-100, used only for Apportioned.
    [ObservableProperty] private string _recoveryPercentText = "";
    // Display only - the account name for AccountCode.
    [ObservableProperty] private string? _accountName;

    /// <summary>
    /// A line counts as blank when account, description and amount are all empty. Property,
    /// treatment and percent are ignored.
    /// </summary>
    public bool IsBlank => AccountCode.Length == 0 && Description.Length == 0 && NetText.Length == 0;

    // True only for the one selection that takes a percentage.
    public bool NeedsRecoveryPercent => Treatment == PurchaseVatTreatment.Apportioned;

    // The recovery a treatment implies without user input: full for recoverable
    // and reverse-charge lines, none for blocked ones, and empty wherever the
    // user has to judge it.
    public string ImpliedRecoveryText => Treatment switch
    {
        PurchaseVatTreatment.Recoverable or PurchaseVatTreatment.ReverseCharge => "100",
        PurchaseVatTreatment.Blocked => "0",
        _ => "",
    };
}

/// <summary>
/// One read-only derived line, shown with its debit, credit and tax code; the
/// tax code is also given as a readable label.
/// </summary>
public sealed class PurchaseDerivedLineVm
{
    public required string AccountCode { get; init; }
    public required string AccountName { get; init; }
    public required string PropertyId { get; init; }
    public required string Description { get; init; }
    public required string DebitText { get; init; }
    public required string CreditText { get; init; }
    public required string TaxCode { get; init; }

    /// <summary>
    /// Unknown codes are shown as the code itself, and an empty code gives an empty label.
    /// </summary>
    public string TaxLabel => TaxCode switch
    {
        "SR" => "Standard rate",
        "SR-RES" => "Second rate",
        "SR-BLOCKED" => "Standard rate, blocked",
        "IRV" => "VAT not recoverable",
        "RC" => "Reverse charge",
        "" => "",
        _ => TaxCode,
    };
}

/// <summary>
/// Carries just enough of an existing posting (id, document number, date) to identify a possible
/// repeat entry.
/// </summary>
public sealed record PurchaseDuplicate(long JournalId, string DocNo, DateOnly PostingDate);
