using System;
using System.Collections.Generic;
using GardeLia.Kernel;

namespace GardeLia.RealEstate;

/// <summary>The property-side cash-flow classification, assembled from the Kernel rows of
/// a file: which accounts count as cash, and which section every other balance sheet
/// account falls into.</summary>
public static class CashFlowClassification
{
    /// <summary>The fixed-asset cost accounts whose movements are investing activity.</summary>
    private static readonly HashSet<string> FixedAssetCost = new(StringComparer.Ordinal)
    {
        "1900", "1910", "1920", "1930", "1940", "1950", "1955", "1990"
    };

    /// <summary>The liabilities that are part of financing rather than of operating.</summary>
    private static readonly HashSet<string> FinancingLiabilities = new(StringComparer.Ordinal)
    {
        "2700", "2900", "2400", "2500"
    };

    /// <summary>
    /// Cash is gathered first so the fallback pass below can leave it out; the result maps only
    /// balance sheet accounts, with cash kept apart from every section.
    /// </summary>
    public static CashFlowMap For(BooksFile books, string entityId)
    {
        var liquid = new HashSet<string>(books.BankGlCodes(entityId), StringComparer.Ordinal);
        // The configured accounts, not only the ones with postings: a bank account with no
        // postings yet still counts as cash.
        foreach (var a in books.GetBankAccounts(entityId)) liquid.Add(a.GlAccountCode);
        // Account 1300 counts as cash as well.
        liquid.Add("1300");

        // Profit-and-loss accounts and cash get no entry. The indexer overwrites, so if an account
        // code were listed twice the later one's section would stand rather than an exception.
        var fallback = new Dictionary<string, CashFlowSection>(StringComparer.Ordinal);
        foreach (var t in books.GetAccounts(entityId))
            if (!liquid.Contains(t.Code) && !t.Type.IsProfitAndLoss())
                fallback[t.Code] = SectionOf(t);

        return new CashFlowMap(liquid, fallback);
    }

    /// <summary>The section a bare balance sheet account belongs in, from its category
    /// and code alone.</summary>
    public static CashFlowSection SectionOf(Account a) => a.Type switch
    {
        AccountType.Equity => CashFlowSection.Financing,
        AccountType.Asset when FixedAssetCost.Contains(a.Code) => CashFlowSection.Investing,
        AccountType.Asset when a.Code == "1800" => CashFlowSection.Financing,
        AccountType.Liability when FinancingLiabilities.Contains(a.Code) => CashFlowSection.Financing,
        _ => CashFlowSection.Operating,
    };
}
