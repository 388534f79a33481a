using GardeLia.Kernel;

namespace GardeLia.Shell;

/// <summary>One choice a picker offers: the code it writes into the field and the name beside it.</summary>
public sealed record LookupItem(string Code, string Name)
{
    /// <summary>How the row reads in the list.</summary>
    public string Shown => Name.Length > 0 ? Code + " · " + Name : Code;
}

/// <summary>The choices of one entity's books, read when asked, so a record added since is offered.</summary>
public sealed class Lookups(BooksFile books, string entityId)
{
    public IReadOnlyList<LookupItem> Accounts()
        => [.. books.GetAccounts(entityId).OrderBy(a => a.Code, StringComparer.Ordinal).Select(a => new LookupItem(a.Code, a.NameEn))];

    public IReadOnlyList<LookupItem> Properties()
        => [.. books.GetProperties(entityId).Select(p => new LookupItem(p.Id, p.Name))];

    /// <summary>The customers and suppliers named before: lease tenants and journal counterparties.</summary>
    public IReadOnlyList<LookupItem> Counterparties()
        => [.. books.GetLeases(entityId).Select(l => l.TenantName)
            .Concat(books.GetJournalHeaders().Select(h => h.CounterpartyName))
            .Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase)
            .Select(n => new LookupItem(n, ""))];

    /// <summary>The accounts marked as bank accounts, which money is received into and paid from.</summary>
    public IReadOnlyList<LookupItem> BankGlAccounts()
    {
        var banks = books.BankGlCodes(entityId);
        return [.. Accounts().Where(a => banks.Contains(a.Code))];
    }

    public IReadOnlyList<LookupItem> Leases()
        => [.. books.GetLeases(entityId).Select(l => new LookupItem(l.Id, l.TenantName))];

    public IReadOnlyList<LookupItem> ChargeCodes()
        => [.. books.GetChargeCodes(entityId).Select(c => new LookupItem(c.Code, c.LabelEn))];
}

/// <summary>How typed text narrows a list, and when it names one choice outright.</summary>
public static class LookupFilter
{
    /// <summary>
    /// The choices holding the text, best first: the code itself, then codes it begins, names it begins,
    /// names with a word it begins, then the text anywhere; at most <paramref name="max"/>.
    /// </summary>
    public static IReadOnlyList<LookupItem> Match(IReadOnlyList<LookupItem> all, string typed, int max)
    {
        var t = (typed ?? "").Trim();
        if (t.Length == 0) return [.. all.Take(max)];
        int? Rank(LookupItem i) =>
            i.Code.Equals(t, StringComparison.OrdinalIgnoreCase) ? 0
            : i.Code.StartsWith(t, StringComparison.OrdinalIgnoreCase) ? 1
            : i.Name.StartsWith(t, StringComparison.OrdinalIgnoreCase) ? 2
            : i.Name.Split(' ').Any(w => w.StartsWith(t, StringComparison.OrdinalIgnoreCase)) ? 3
            : i.Code.Contains(t, StringComparison.OrdinalIgnoreCase) || i.Name.Contains(t, StringComparison.OrdinalIgnoreCase) ? 4
            : null;
        return [.. all.Select(i => (Item: i, Rank: Rank(i))).Where(x => x.Rank is not null)
            .OrderBy(x => x.Rank).Select(x => x.Item).Take(max)];
    }

    /// <summary>The one choice the text names: its code, or a name no other choice shares; else null.</summary>
    public static LookupItem? Exact(IReadOnlyList<LookupItem> all, string typed)
    {
        var t = (typed ?? "").Trim();
        if (t.Length == 0) return null;
        var byCode = all.FirstOrDefault(i => i.Code.Equals(t, StringComparison.OrdinalIgnoreCase));
        if (byCode is not null) return byCode;
        var byName = all.Where(i => i.Name.Equals(t, StringComparison.OrdinalIgnoreCase)).Take(2).ToList();
        return byName.Count == 1 ? byName[0] : null;
    }
}
