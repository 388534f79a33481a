using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeLia.Shell;

/// <summary>A list of leases. Read-only.</summary>
public sealed partial class LeasesVm : ObservableObject
{
    /// <summary>
    /// Set by the host after construction; null until then.
    /// </summary>
    public HistoryFilterVm History { get; set; } = null!;

    /// <summary>The contracted total across the whole register.</summary>
    [ObservableProperty] private string _contractedTotalText = "";

    /// <summary>
    /// Rows stay in lease order; ChargeRows repeats each lease's id in its Lease column rather than
    /// nesting under the row.
    /// </summary>
    public ObservableCollection<LeaseRowVm> Rows { get; } = new();

    /// <summary>Every contracted charge on every lease, flattened under its lease.</summary>
    public ObservableCollection<LeaseChargeRowVm> ChargeRows { get; } = new();

    /// <summary>What the charge register means — set by the view.</summary>
    [ObservableProperty] private string _chargesNote = "";
}

/// <summary>One row in the flattened charge-register detail.</summary>
public sealed class LeaseChargeRowVm : ObservableObject
{
    public required string Lease { get; init; }
    public required string Code { get; init; }
    public required string Label { get; init; }
    public required string Amount { get; init; }

    /// <summary>Frequency — one-off, monthly, quarterly, annual, ... .</summary>
    public required string Period { get; init; }

    /// <summary>
    /// How the charge is booked, passed through as text.
    /// </summary>
    public required string Treatment { get; init; }

    /// <summary>
    /// Passed through as text; nothing here derives or checks it.
    /// </summary>
    public required string Defers { get; init; }
}

/// <summary>One listed lease.</summary>
public sealed class LeaseRowVm : ObservableObject
{
    public required string Id { get; init; }
    public required string Property { get; init; }
    public required string Tenant { get; init; }
    public required string Type { get; init; }
    public required string Start { get; init; }
    public required string Months { get; init; }
    public required string MonthlyRent { get; init; }
    public required string Contracted { get; init; }

    /// <summary>
    /// Defaults to "1" when the source gives no step count.
    /// </summary>
    public string Steps { get; init; } = "1";
}

/// <summary>Every cheque on the register — each row carrying its number, due date, direction, what it
/// covers, and how it currently stands. Read-only.</summary>
public sealed partial class PdcRegisterVm : ObservableObject
{
    /// <summary>
    /// Set by the host after construction; null until then.
    /// </summary>
    public HistoryFilterVm History { get; set; } = null!;

    /// <summary>On-hand total across the register.</summary>
    [ObservableProperty] private string _onHandTotalText = "";

    /// <summary>Bounced total, summed the same way as <see cref="OnHandTotalText"/>.</summary>
    [ObservableProperty] private string _bouncedTotalText = "";

    /// <summary>How many cheques currently need attention.</summary>
    [ObservableProperty] private int _bouncedCount;

    /// <summary>Set by the view.</summary>
    [ObservableProperty] private string? _notice;

    /// <summary>
    /// NeedsAttention and CanRecordPayment come in with each row and are never recomputed here.
    /// </summary>
    public ObservableCollection<PdcRowVm> Rows { get; } = new();
}

/// <summary>One cheque on the whole register.</summary>
public sealed class PdcRowVm : ObservableObject
{
    public required string ChequeNo { get; init; }
    public required string Due { get; init; }
    public required string Lease { get; init; }
    public required string Property { get; init; }
    public required string Direction { get; init; }
    public required string Covers { get; init; }
    public required string Gross { get; init; }
    public required string State { get; init; }

    /// <summary>The payer's name, or empty when the register has none.</summary>
    public string Tenant { get; init; } = "";

    /// <summary>Whether this row needs attention.</summary>
    public bool NeedsAttention { get; init; }

    /// <summary>Whether a payment may be recorded against this row — set by the host.</summary>
    public bool CanRecordPayment { get; init; }
}
