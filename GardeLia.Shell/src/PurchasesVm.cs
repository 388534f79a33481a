/*
 * Holds the purchases ledger's display state and builds per-rate VAT totals for it: ByRate sums
 * VAT amounts by tax code and labels each with its rate on a given date, giving an empty list when
 * no second rate is declared.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GardeLia.Kernel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeLia.Shell;

public sealed partial class PurchasesVm : ObservableObject
{
    public HistoryFilterVm History { get; set; } = null!;

    [ObservableProperty] private string _totalBilledText = "";
    [ObservableProperty] private string _totalOutstandingText = "";

    [ObservableProperty] private string _outstandingNote = "";

    /// <summary>Purchase VAT totalled per rate; empty unless a second rate is declared.</summary>
    public IReadOnlyList<VatRateTotal> VatByRate { get; set; } = System.Array.Empty<VatRateTotal>();

    public ObservableCollection<MoneyRowVm> Rows { get; } = new();
}

/// <summary>An aggregated VAT presentation line — clearly aggregated, not a per-transaction tax report.</summary>
public sealed record VatRateTotal(string Label, string Value);

public static class VatTotals
{
    public static IReadOnlyList<VatRateTotal> ByRate(BooksFile books, string entityId,
        IEnumerable<(string Code, Fils Value)> vat, DateOnly on)
    {
        // With one rate only, the empty result matches VatByRate's default, so no breakdown is
        // shown.
        if (!RealEstate.VatRates.HasSecondRate(books, entityId)) return Array.Empty<VatRateTotal>();
        // Materialised once because the input is scanned again for every code.
        var byCode = vat.ToList();
        var lines = new List<VatRateTotal>();
        lines.AddRange(RealEstate.VatRates.PositiveCodes(books, entityId).Select(code =>
        {
            // A code with no matching amounts still yields a line, totalling Fils.Zero.
            var total = byCode.Where(v => v.Code == code).Aggregate(Fils.Zero, (a, v) => a + v.Value);
            var rateBp = books.GetTaxRate(entityId, code, on)?.RateBasisPoints;
            // Falls back to the bare code when no rate applies on that date.
            var label = rateBp.HasValue
                ? $"VAT at {RealEstate.VatRates.Percent(rateBp.Value)}"
                : $"VAT {code}";
            return new VatRateTotal(label, MoneyRowVm.Amount(total));
        }));
        return lines.AsReadOnly();
    }
}
