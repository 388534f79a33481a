using GardeLia.Kernel;

namespace GardeLia.Statutory;

/// <summary>Totals across purchase, supply, and GL rows.</summary>
public sealed record FafTotals(Fils PurchaseNet, Fils PurchaseVat, int PurchaseRows, Fils SupplyNet, Fils SupplyVat, int SupplyRows, Fils GlDebit, Fils GlCredit, int GlRows);
