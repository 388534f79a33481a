using GardeLia.Kernel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeLia.Shell;

/// <summary>
/// The charge code form being filled in: a new code, or a saved one opened again. The text fields
/// are kept as typed; <see cref="ChargeCodesVm"/> trims and checks them before a save.
/// </summary>
/// <remarks>
/// A built-in code's labels may change and nothing else: its treatment, account and deferral are
/// closed on the form, and the save takes them from the books whatever the form holds. A code is
/// never renamed once saved.
/// </remarks>
public sealed partial class ChargeCodeEditVm : ObservableObject
{
    [ObservableProperty] private string _code = "";
    [ObservableProperty] private string _labelEn = "";
    [ObservableProperty] private string _labelAr = "";
    [ObservableProperty] private VatTreatment _treatment;
    [ObservableProperty] private string _accountCode = "";
    [ObservableProperty] private bool _defers;

    /// <summary>True when the form adds a code not yet in the books.</summary>
    public bool IsNew { get; init; }

    /// <summary>True when the code ships with the product.</summary>
    public bool IsBuiltIn { get; init; }

    /// <summary>The code is a key that never changes, so it is open only on a new code.</summary>
    public bool CanEditCode => IsNew;

    public bool CanEditTreatment => !IsBuiltIn;
    public bool CanEditAccount => !IsBuiltIn;
    public bool CanEditDeferral => !IsBuiltIn;
}
