using GardeLia.Kernel;

namespace GardeLia.Statutory;

// One warning attached to a return. Id is a stable token, matched by Vat201.Warns.
public sealed record Vat201Warning(string Id, string Title, string Detail);

// VAT Form 201 computed from posted lines.
public sealed record Vat201(
    string EntityId,
    DateOnly PeriodStart,
    DateOnly PeriodEnd,
    IReadOnlyList<Vat201Box> Boxes,
    IReadOnlyList<Vat201Warning> Warnings)
{
    /// <summary>
    /// Throws if no box has this id. Box ids are unique because Build adds each one once.
    /// </summary>
    public Vat201Box Box(string id) => Boxes.First(b => b.Id == id);
    // Payable is output less input; a negative figure means the entity is owed a refund.
    public Fils Box14Payable => Box("12").Vat - Box("13").Vat;
    /// <summary>
    /// Matches on the stable Id token, so rewording Title or Detail does not change the result.
    /// </summary>
    public bool Warns(string id) => Warnings.Any(w => w.Id == id);
}

// Computes Vat201 from BooksFile's PostedLines rather than a parallel ledger.
// Code keys on PostedLine.TaxCode and the account type. GL descriptions are display text only,
// so a renamed account never silently drops tax from the return.
public static class Vat201Builder
{
    /// <summary>
    /// from and to are both inclusive. The two account codes default to "2300" for output VAT and
    /// "2310" for input VAT.
    /// </summary>
    public static Vat201 Build(BooksFile books, string entityId, DateOnly from, DateOnly to,
        string outputVatAccount = "2300", string inputVatAccount = "2310")
    {
        // Lines are filtered to the entity and period once, and every box is summed from this
        // list.
        var lines = books.GetAllPostedLines()
            .Where(l => l.EntityId == entityId && l.PostingDate >= from && l.PostingDate <= to)
            .ToList();

        // Net credits over the matching lines.
        long Sum(Func<PostedLine, bool> p) => lines.Where(p).Sum(l => l.Credit.Value - l.Debit.Value);

        // Net credits on non-VAT revenue accounts for one colour of supply.
        long Revenue(Func<PostedLine, bool> p) => Sum(l =>
            l.AccountCode != outputVatAccount && l.AccountCode != inputVatAccount
            && books.GetAccount(entityId, l.AccountCode).Type is AccountType.Income or AccountType.Liability
            && p(l));

        // Net debits on cost and expense accounts for one colour of input.
        long Outlay(Func<PostedLine, bool> p) => lines
            .Where(l => l.AccountCode != outputVatAccount && l.AccountCode != inputVatAccount
                        && books.GetAccount(entityId, l.AccountCode).Type is AccountType.Expense
                        && p(l))
            .Sum(l => l.Debit.Value - l.Credit.Value);

        // A null emirate matches every line on the output VAT account for the code.
        long VatOn(string code, string? emirate = null) => lines
            .Where(l => l.AccountCode == outputVatAccount && l.TaxCode == code
                        && (emirate is null || l.Emirate == emirate))
            .Sum(l => l.Credit.Value - l.Debit.Value);

        // Input tax is read as net debits, so a credit on the input VAT account reduces the claim.
        long InputOn(string code) => lines
            .Where(l => l.AccountCode == inputVatAccount && l.TaxCode == code)
            .Sum(l => l.Debit.Value - l.Credit.Value);

        var boxes = new List<Vat201Box>();

        // Boxes 1a-1g: standard rated supplies, net and output tax, one row per emirate.
        var supplies = Fils.Zero;
        var outputTax = Fils.Zero;
        foreach (var (emirate, box) in EmirateBox)
        {
            // Only lines whose Emirate exactly matches a key in EmirateBox reach a 1a-1g row. Any
            // other spelling, or a null emirate, is left out of boxes 1 and 8.
            var net = Revenue(l => l.TaxCode is "SR" or "SR-RES" && l.Emirate == emirate);
            // SR and SR-RES share a row, so both codes add into the same emirate's net and tax.
            var vat = VatOn("SR", emirate) + VatOn("SR-RES", emirate);
            boxes.Add(new Vat201Box(box, $"Standard rated supplies in {emirate}", new Fils(net), new Fils(vat)));
            supplies += new Fils(net);
            outputTax += new Fils(vat);
        }

        // Box 3: reverse charge supplies (the buyer self-accounts). Net comes from the outlays, tax from output VAT.
        var rcNet = Outlay(l => l.TaxCode == "RC");
        // With no emirate filter, reverse charge output tax is taken across all emirates.
        var rcVat = VatOn("RC");
        boxes.Add(new Vat201Box("3", "Supplies subject to the reverse charge provisions", new Fils(rcNet), new Fils(rcVat)));

        // Boxes 4 and 5: zero rated (ZR) and exempt (EX) supplies. Value only, no tax.
        boxes.Add(new Vat201Box("4", "Zero rated supplies",
            new Fils(Revenue(l => l.TaxCode == "ZR")), Fils.Zero));
        boxes.Add(new Vat201Box("5", "Exempt supplies",
            new Fils(Revenue(l => l.TaxCode == "EX")), Fils.Zero));

        // Boxes 6-7: imports, always zero here.
        boxes.Add(new Vat201Box("6", "Goods imported into the UAE", Fils.Zero, Fils.Zero));
        boxes.Add(new Vat201Box("7", "Adjustments to goods imported into the UAE", Fils.Zero, Fils.Zero));

        // Box 8: totals of the outputs. The tax total is exactly output VAT on the GL, because zero and exempt carry no tax.
        var totalOut = supplies + new Fils(rcNet)
                     + boxes.First(b => b.Id == "4").Amount + boxes.First(b => b.Id == "5").Amount;
        // Zero rated and exempt add nothing to the output tax, so box 8's tax is standard rated
        // plus reverse charge output VAT.
        var totalOutTax = outputTax + new Fils(rcVat);
        boxes.Add(new Vat201Box("8", "Totals (outputs)", totalOut, totalOutTax));

        // Box 9: standard rated expenses and their recoverable input tax.
        var stdIn = Outlay(l => l.TaxCode is "SR" or "SR-RES");
        var stdInTax = InputOn("SR") + InputOn("SR-RES");
        boxes.Add(new Vat201Box("9", "Standard rated expenses", new Fils(stdIn), new Fils(stdInTax)));

        // Box 10 uses the same RC outlay filter as box 3, so the two net figures are always equal.
        var rvIn = Outlay(l => l.TaxCode == "RC");
        var rvInTax = InputOn("RC");
        boxes.Add(new Vat201Box("10", "Supplies subject to the reverse charge provisions (inputs)", new Fils(rvIn), new Fils(rvInTax)));

        // Box 11: totals of the inputs.
        boxes.Add(new Vat201Box("11", "Totals (inputs)", new Fils(stdIn + rvIn), new Fils(stdInTax + rvInTax)));

        // Box 12: total output tax due. Box 13: recoverable input tax, both sides of any reverse charge included.
        // Box 14: box 12 less box 13.
        // Payable, which may be negative, is what the filer settles with the FTA.
        boxes.Add(new Vat201Box("12", "Total value of due tax for the period", Fils.Zero, totalOutTax));
        // Box 13 equals the box 11 tax total, so box 14 is box 12 less box 11's tax.
        boxes.Add(new Vat201Box("13", "Total value of recoverable tax for the period", Fils.Zero, new Fils(stdInTax + rvInTax)));
        boxes.Add(new Vat201Box("14", "Payable tax for the period", Fils.Zero,
            totalOutTax - new Fils(stdInTax + rvInTax)));

        var warnings = new List<Vat201Warning>();
        var overhead = OverheadRecovery(lines, boxes, inputVatAccount);
        if (overhead is not null) warnings.Add(overhead);

        return new Vat201(entityId, from, to, boxes, warnings);
    }

    /// <summary>
    /// Callers test for this token through Vat201.Warns, so changing its text breaks those checks.
    /// </summary>
    public const string OverheadRecoveryWarningId = "OVERHEAD-INPUT-VAT";

    // Input VAT on overhead is recoverable only to the extent it relates to taxable supplies. Recovering the whole of it in a period in which exempt supplies were also made is the canonical way a system gets this wrong.
    // We do not compute the split, because doing so would be inventing a figure to sign. What we can do is find the exposure on the books and warn.
    private static Vat201Warning? OverheadRecovery(List<PostedLine> lines, List<Vat201Box> boxes, string inputVatAccount)
    {
        var exempt = boxes.First(b => b.Id == "5").Amount;
        // With no exempt supplies there is nothing to apportion, so no warning is raised. A net
        // exempt figure below zero still counts as non-zero here.
        if (exempt.IsZero) return null;

        // A journal counts as claiming only if it has an overhead SR line on the input VAT account
        // whose debit exceeds its credit. Credit-heavy lines alone never start a warning.
        var claimed = lines
            .Where(l => IsOverhead(l) && l.AccountCode == inputVatAccount
                        && l.TaxCode == "SR" && l.Debit.Value > l.Credit.Value)
            .Select(l => l.JournalId)
            .ToHashSet();
        if (claimed.Count == 0) return null;

        // Stand down once a claiming journal also carries an IRV or SR-BLOCKED overhead line.
        var unwound = lines.Any(l =>
            IsOverhead(l)
            && claimed.Contains(l.JournalId)
            && l.TaxCode is "IRV" or "SR-BLOCKED"
        );
        // One IRV or SR-BLOCKED overhead line in any claiming journal silences the warning for the
        // whole period, whatever its amount.
        if (unwound) return null;

        // The total covers every SR overhead line on the input VAT account in the period, not just
        // the claiming journals. Credits net off debits, so a reversal in another journal lowers
        // the figure.
        var input = new Fils(lines
            .Where(l => IsOverhead(l) && l.AccountCode == inputVatAccount
                        && l.TaxCode == "SR")
            .Sum(l => l.Debit.Value - l.Credit.Value));

        // Invariant culture keeps the separators fixed whatever the server locale: 1234567.5
        // prints as "1,234,567.50".
        string Grouped(Fils f) => f.ToMajor().ToString("#,##0.00", System.Globalization.CultureInfo.InvariantCulture);

        // A net figure of zero or less is no recovery in full.
        if (input.Value <= 0) return null;

        return new Vat201Warning(
            OverheadRecoveryWarningId,
            "Overhead input VAT was recovered in full while exempt supplies were made",
            $"Box 5 reports exempt supplies of {Grouped(exempt)}. Input VAT of {Grouped(input)} on overhead costs, "
            + "the costs that belong to no single property, was recovered in full in this period. Input VAT on "
            + "overhead is recoverable only to the extent it relates to taxable supplies, so recovering all of it is "
            + "likely to overstate box 9 and understate the tax payable. GardeLia does not calculate the split and "
            + "will not propose one. It is yours to make. To apply it, post the irrecoverable share to the cost "
            + "account instead of to input VAT, and this notice stops.");
    }

    // Box numbers are the FTA's, so the columns land where the form puts them.
    private static readonly Dictionary<string, string> EmirateBox = new()
    {
        ["Abu Dhabi"] = "1a", ["Dubai"] = "1b", ["Sharjah"] = "1c", ["Ajman"] = "1d",
        ["Umm Al Quwain"] = "1e", ["Ras Al Khaimah"] = "1f", ["Fujairah"] = "1g",
    };

    // Codes that count as standard rated.
    internal static bool IsStandardRateCode(string? code) => code is "SR" or "SR-RES";

    // Lines posted to overhead rather than to a single property.
    internal static bool IsOverhead(PostedLine l) => l.PropertyId == "__OVERHEAD__";
}

// One row of a VAT summary: net and tax for one tax code on one side.
public sealed record VatSummaryRow(
    VatSummarySide Side,
    string TaxCode,
    string Label,
    string Rate,
    Fils Net,
    Fils Vat);
