namespace GardeLia.Shell;

// The Banking & Accounting surface's callbacks into the app shell.
public sealed record BankingActions(
    Action<string>? ChooseImportBank = null,
    Action<string>? Show = null,
    Action<string>? RequestRemove = null,
    Action? ConfirmRemove = null,
    Action? CancelRemove = null,
    Action<string, string>? SetBank = null,
    Action? AddBankAccount = null);
