using GardeLia.Kernel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeLia.Shell;

/// <summary>
/// One row of the lease's payment schedule as it is typed: the charge, the due date, the cheque,
/// the amount and the period it pays for. Every cell is text, so a cell that does not read can be
/// quoted back to the operator; <see cref="LeaseEntryVm"/> reads the cells, resolves the charge and
/// fills the periods.
/// </summary>
/// <remarks>
/// The charge is held twice: <see cref="ChargeCode"/> is what the cell says (a code, or a label as
/// typed), <see cref="Resolved"/> the charge code it was found to name. A change of the text that no
/// longer names the held charge lets it go, so the row never carries a charge it does not say.
/// </remarks>
public sealed partial class PaymentEntryVm : ObservableObject
{
    /// <summary>The charge as typed, or the code it resolved to.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ChargeText))]
    private string _chargeCode = "";

    /// <summary>The charge code the charge cell names; null until it is resolved, or where it names
    /// nothing known.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ChargeText), nameof(Treatment))]
    private ChargeCode? _resolved;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Treatment))]
    private string _dueText = "";

    [ObservableProperty] private string _chequeText = "";

    /// <summary>
    /// The period's two ends. A period the form wrote (<see cref="FillPeriod"/>) stays the form's
    /// to write again; one the operator typed is theirs.
    /// </summary>
    [ObservableProperty] private string _fromText = "";
    [ObservableProperty] private string _toText = "";

    /// <summary>The rate a charge is taxed at on the date a due cell names, in basis points; set
    /// by the lease form when the row joins its schedule.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Treatment))]
    private Func<ChargeCode, string, int?>? _rateOf;

    private string _amountText = "";

    /// <summary>
    /// The amount as it is held: a figure is written with thousands separators and two decimals,
    /// e.g. 9500 as 9,500.00; text that is not an amount is kept as typed, so the refusal can quote
    /// it.
    /// </summary>
    public string AmountText
    {
        get => _amountText;
        set => SetProperty(ref _amountText, LeaseEntryVm.Grouped(value));
    }

    /// <summary>
    /// The charge cell: the resolved charge's name, or what was typed while it names nothing known.
    /// Typing in it is taken as the charge.
    /// </summary>
    public string ChargeText
    {
        get => Resolved is { } code && code.LabelEn.Trim().Length > 0 ? code.LabelEn : ChargeCode;
        set
        {
            // Committing the cell unchanged leaves the charge as it was.
            if (value == ChargeText) return;
            ChargeCode = value ?? "";
        }
    }

    /// <summary>The resolved charge's English label; empty while nothing is resolved.</summary>
    public string Label => Resolved?.LabelEn ?? "";

    /// <summary>True when the row's resolved charge is a rent.</summary>
    public bool IsRent => Resolved is { IsRent: true };

    /// <summary>
    /// The resolved charge's VAT treatment in words, with the rate beside it where one is in force,
    /// e.g. "Standard, 5%"; empty while nothing is resolved.
    /// </summary>
    public string Treatment
    {
        get
        {
            if (Resolved is not { } code) return "";
            var words = SurfaceData.SplitCamel(code.Treatment.ToString());
            // A nil rate (exempt, out of scope, zero rated) and a missing one show the treatment
            // alone.
            return RateOf?.Invoke(code, DueText) is int rate && rate > 0 ? words + ", " + LeaseEntryVm.Percent(rate) : words;
        }
    }

    /// <summary>True while the period shown is the one the form last wrote.</summary>
    public bool PeriodIsFilled { get; private set; }

    /// <summary>
    /// Whether the form may write the period: it is empty, or it is still the one the form wrote.
    /// A period typed by hand, even one end of it, is left alone.
    /// </summary>
    public bool PeriodMayBeFilled => PeriodIsFilled || (FromText.Trim().Length == 0 && ToText.Trim().Length == 0);

    /// <summary>
    /// A row with nothing typed in it. A period the form filled itself does not count as typed.
    /// An amount of 0 does: it is a rent-free payment.
    /// </summary>
    public bool IsBlank => ChargeCode.Trim().Length == 0 && DueText.Trim().Length == 0
        && ChequeText.Trim().Length == 0 && AmountText.Trim().Length == 0
        && (PeriodIsFilled || (FromText.Trim().Length == 0 && ToText.Trim().Length == 0));

    // Set while the form writes the period, so its own writing is not taken for typing.
    private bool _filling;

    /// <summary>Writes the period the form worked out. It stays the form's until the operator
    /// changes either end.</summary>
    public void FillPeriod(string from, string to)
    {
        _filling = true;
        try
        {
            FromText = from;
            ToText = to;
        }
        finally { _filling = false; }
        PeriodIsFilled = true;
    }

    // Only a real change reaches these, so typing an end again as it was keeps the period the
    // form's.
    partial void OnFromTextChanged(string value)
    {
        if (!_filling) PeriodIsFilled = false;
    }

    partial void OnToTextChanged(string value)
    {
        if (!_filling) PeriodIsFilled = false;
    }

    /// <summary>A held charge the new text no longer names, by its code or its English label, is
    /// let go.</summary>
    partial void OnChargeCodeChanged(string value)
    {
        if (Resolved is { } held && !Names(held, value)) Resolved = null;
    }

    private static bool Names(ChargeCode code, string text)
    {
        var typed = (text ?? "").Trim();
        return string.Equals(code.Code, typed, StringComparison.OrdinalIgnoreCase)
            || string.Equals(code.LabelEn.Trim(), typed, StringComparison.OrdinalIgnoreCase);
    }
}
