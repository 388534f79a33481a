using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeLia.Shell;

/// <summary>The ledger of journal entries. Read-only.</summary>
public sealed partial class JournalsVm : ObservableObject
{
    /// <summary>
    /// Assigned after construction; the null-forgiving default means reading it before the host
    /// sets it will throw.
    /// </summary>
    public HistoryFilterVm History { get; set; } = null!;

    /// <summary>Entries shown.</summary>
    [ObservableProperty] private int _count;
    /// <summary>
    /// Rows are added and cleared in place, so the bound grid sees each change without the
    /// collection being replaced.
    /// </summary>
    public ObservableCollection<JournalRowVm> Rows { get; } = new();
    /// <summary>
    /// Arrives already formatted; the view model never sums rows itself.
    /// </summary>
    [ObservableProperty] private string _totalText = "";
}

/// <summary>One listed property.</summary>
public sealed class PropertyRowVm : ObservableObject
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Emirate { get; init; }
    public required string UseClass { get; init; }
    public required string Leases { get; init; }
    /// <summary>
    /// Every column is preformatted text, so sorting on it is by string, not by amount.
    /// </summary>
    public required string NetPosition { get; init; }
}

/// <summary>A list of the estate's properties. Read-only.</summary>
public sealed partial class PropertiesVm : ObservableObject
{
    public ObservableCollection<PropertyRowVm> Rows { get; } = new();

    /// <summary>The geography column's header — the localisation's own (<c>Emirate</c> or
    /// <c>Governorate</c>), not hard-coded for one country.</summary>
    public string RegionHeader { get; init; } = "Emirate";

    /// <summary>The entity's depreciable assets.</summary>
    public ObservableCollection<AssetRowVm> AssetRows { get; } = new();

    /// <summary>Column totals for the asset register — cost and net book value — or empty when there is no
    /// cost text.</summary>
    public string AssetTotalsText =>
        AssetCostText.Length == 0 ? "" : $"Cost {AssetCostText} · net book value {AssetNbvText}";

    /// <summary>
    /// Each register keeps its own note, so the asset and prepayment explanations can differ.
    /// </summary>
    [ObservableProperty] private string _assetNote = "";
    [ObservableProperty] private string _assetCostText = "";
    [ObservableProperty] private string _assetNbvText = "";

    /// <summary>Prepayment assets and the amount each has left.</summary>
    public ObservableCollection<PrepaymentRowVm> PrepaymentRows { get; } = new();

    [ObservableProperty] private string _prepaymentNote = "";

    /// <summary>
    /// Text explaining how the unreleased prepayments compare with the books, shown beside the flag
    /// below.
    /// </summary>
    [ObservableProperty] private string _prepaymentTieText = "";
    /// <summary>
    /// Starts true so nothing is flagged until a comparison has actually been made.
    /// </summary>
    [ObservableProperty] private bool _prepaymentTies = true;
}

/// <summary>One depreciable asset.</summary>
public sealed class AssetRowVm : ObservableObject
{
    public required string Id { get; init; }
    public required string Description { get; init; }

    /// <summary>The property the asset is charged with.</summary>
    public required string Property { get; init; }

    public required string Kind { get; init; }

    public required string InService { get; init; }

    public required string Method { get; init; }

    /// <summary>
    /// Preformatted as text, so no unit or range is enforced here.
    /// </summary>
    public required string Life { get; init; }
    public required string Cost { get; init; }
    public required string Accumulated { get; init; }

    /// <summary>Cost less accumulated depreciation.</summary>
    public required string NetBookValue { get; init; }

    public required string State { get; init; }
}

/// <summary>One prepayment asset.</summary>
public sealed class PrepaymentRowVm : ObservableObject
{
    public required string Id { get; init; }
    public required string Description { get; init; }

    /// <summary>The property the charge runs against.</summary>
    public required string Property { get; init; }

    /// <summary>The period the payment covers.</summary>
    public required string Covers { get; init; }

    public required string Months { get; init; }
    public required string Amount { get; init; }

    /// <summary>Charged to income to date.</summary>
    public required string Released { get; init; }

    /// <summary>Still carried as a prepayment.</summary>
    public required string Unreleased { get; init; }
}
