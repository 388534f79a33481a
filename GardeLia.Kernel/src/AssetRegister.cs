namespace GardeLia.Kernel;

/// <summary>Builds the fixed-asset movement table from an entity's own Assets rows and per-asset depreciation schedule over a month range. Nothing here posts a ledger line.</summary>
public static class AssetRegister
{
    /// <summary>Rolls every asset on <paramref name="books"/>'s <paramref name="entityId"/> up to its own <see cref="Asset.Kind"/>, plus a grand total and a separate check against the ledger.</summary>
    public static AssetMovement Movement(BooksFile books, string entityId,
        DateOnly from, DateOnly to)
    {
        // Both ends are snapped to the first of their month, so a range of 2024-03-17 to
        // 2024-05-02 covers March through May, and every month comparison below works on
        // month-start dates only.
        DateOnly start = new(from.Year, from.Month, 1), end = new(to.Year, to.Month, 1);
        // A month is "before the range" when it falls on or before this date, so an asset first
        // charged in February of a March start counts in the opening figures, not in additions.
        DateOnly beforeStart = start.AddMonths(-1);
        IReadOnlyList<Asset> assets = books.GetAssets(entityId);
        // ToDictionary throws on a repeated AssetId, so at most one disposal per asset is assumed.
        var disposals = books.GetAssetDisposals(entityId).ToDictionary(d => d.AssetId, StringComparer.Ordinal);
        var rows = new List<AssetMovementRow>();
        // Kinds are visited in a fixed order so tangible always comes before intangible; a kind
        // with no assets gives no row at all.
        foreach (AssetKind kind in new[] { AssetKind.Tangible, AssetKind.Intangible })
        {
            var inKind = assets.Where(a => a.Kind == kind).ToList();
            if (inKind.Count == 0) continue;
            rows.Add(RowFor(kind == AssetKind.Intangible ? "Intangible assets" : "Tangible assets", inKind, disposals, start, end, beforeStart));
        }
        // The total is worked over every asset rather than summed from the kind rows, so it also
        // covers assets of any kind outside the two listed.
        AssetMovementRow total = RowFor("Total", assets, disposals, start, end, beforeStart);
        // Anchored at the range's own final month's end rather than a moving "today", so a range picked
        // for a past month shows that month's balance, not what it has drifted to since.
        DateOnly monthEnd = end.AddMonths(1).AddDays(-1);
        // Codes compare case-insensitively, so a ledger line coded "fa-100" still counts against
        // an asset naming "FA-100".
        HashSet<string> costCodes = assets.Select(a => a.CostAccountCode).ToHashSet(StringComparer.OrdinalIgnoreCase);
        HashSet<string> accCodes = assets.Select(a => a.AccumulatedAccountCode).ToHashSet(StringComparer.OrdinalIgnoreCase);
        List<PostedLine> lines = books.GetAllPostedLines()
            .Where(l => l.EntityId == entityId && l.PostingDate <= monthEnd).ToList();
        // Cost is a debit-normal balance, so it is Debit less Credit; no line matching leaves it
        // at zero.
        var costBalance = new Fils(lines.Where(l => costCodes.Contains(l.AccountCode)).Sum(l => l.Debit.Value - l.Credit.Value));
        // Accumulated depreciation is a contra-asset that carries a credit balance, hence Credit
        // less Debit.
        var depreciationBalance = new Fils(lines.Where(l => accCodes.Contains(l.AccountCode)).Sum(l => l.Credit.Value - l.Debit.Value));
        return new AssetMovement(start, end, rows, total, costBalance, depreciationBalance);
    }

    private static AssetMovementRow RowFor(string label, IReadOnlyList<Asset> assets,
        IReadOnlyDictionary<string, AssetDisposal> disposals, DateOnly start, DateOnly end, DateOnly beforeStart)
    {
        Fils opening = Fils.Zero, additions = Fils.Zero, disposed = Fils.Zero, closing = Fils.Zero,
            accOpen = Fils.Zero, expense = Fils.Zero, accDisposed = Fils.Zero, accEnd = Fils.Zero;
        foreach (Asset a in assets)
        {
            disposals.TryGetValue(a.Id, out AssetDisposal? disposal);
            // The disposal day is reduced to its month so it compares on the same footing as
            // FirstChargeMonth and the range ends.
            DateOnly? disposedMonth = disposal is null ? null : new DateOnly(disposal.DisposedOn.Year, disposal.DisposedOn.Month, 1);
            // An asset disposed in the month before the start is already gone by then; held0 needs
            // the disposal month to fall after beforeStart.
            bool held0 = a.FirstChargeMonth <= beforeStart && (disposedMonth is null || disposedMonth > beforeStart);
            bool bought = a.FirstChargeMonth >= start && a.FirstChargeMonth <= end;
            bool sold = disposedMonth is not null && disposedMonth >= start && disposedMonth <= end;
            // held0 + bought − sold equals held1 for each asset, which is what makes opening +
            // additions − disposals equal closing.
            bool held1 = a.FirstChargeMonth <= end && (disposedMonth is null || disposedMonth > end);
            if (held0)
            {
                opening += a.Cost;
                accOpen += DepreciationEngine.AccumulatedAt(a, beforeStart, disposal);
            }
            if (bought) additions += a.Cost;
            if (sold)
            {
                disposed += a.Cost;
                // Accumulated amount is taken as at the disposal month, the figure that leaves the
                // register with the asset.
                accDisposed += DepreciationEngine.AccumulatedAt(a, disposedMonth!.Value, disposal);
            }
            if (held1)
            {
                closing += a.Cost;
                accEnd += DepreciationEngine.AccumulatedAt(a, end, disposal);
            }
            foreach (DepreciationMonth m in DepreciationEngine.Schedule(a))
            {
                if (m.Month < start || m.Month > end) continue;
                // Charges after the disposal month are dropped, while the disposal month's own
                // charge still counts toward the range expense.
                if (disposedMonth is not null && m.Month > disposedMonth.Value) continue;
                expense += m.Charge;
            }
        }
        return new AssetMovementRow(label, opening, additions, disposed, closing, accOpen, expense, accDisposed, accEnd);
    }
}
