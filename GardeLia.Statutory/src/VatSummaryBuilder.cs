using System.Globalization;
using System.Linq;
using GardeLia.Kernel;

namespace GardeLia.Statutory;

public sealed record VatSummary(
    string EntityId,
    DateOnly From,
    DateOnly To,
    IReadOnlyList<VatSummaryRow> Rows)
{
    /// <summary>
    /// Sums the VAT column of output rows only, so turnover figures never reach the total.
    /// </summary>
    public Fils OutputVat => Rows.Where(r => r.Side == VatSummarySide.Output)
        .Aggregate(Fils.Zero, (s, r) => s + r.Vat);

    public Fils InputVat => Rows.Where(r => r.Side == VatSummarySide.Input)
        .Aggregate(Fils.Zero, (s, r) => s + r.Vat);

    /// <summary>
    /// Negative when input VAT exceeds output VAT, that is, a reclaim rather than a payment.
    /// </summary>
    public Fils Payable => OutputVat - InputVat;

    /// <summary>
    /// First match only; null when that side and code were never added, e.g. a second-rate row with
    /// no second rate.
    /// </summary>
    public VatSummaryRow? Row(VatSummarySide side, string taxCode) =>
        Rows.FirstOrDefault(r => r.Side == side && r.TaxCode == taxCode);
}

/// <summary>
/// The working behind each figure on the return, computed from the ledger.
/// Vendor-neutral by construction: it is the shape of the return every
/// Bahraini small business keeps, whatever software it came out of.
/// </summary>
public static class VatSummaryBuilder
{
    /// <summary>
    /// Sums posted postings per rate over the period. Which side a
    /// posting counts on (net credit for output, net debit for input) follows
    /// from its account, so the only ledger knowledge needed is which
    /// accounts are VAT accounts rather than turnover or cost accounts.
    /// </summary>
    public static VatSummary Build(BooksFile books, string entityId, DateOnly from, DateOnly to,
        string outputVatAccount = "2300", string inputVatAccount = "2310")
    {
        // Both period ends are inclusive, so a posting dated on either boundary is counted.
        var lines = books.GetAllPostedLines()
            .Where(l => l.EntityId == entityId && l.PostingDate >= from && l.PostingDate <= to)
            .ToList();

        var types = books.GetAccounts(entityId)
            .ToDictionary(a => a.Code, a => a.Type, StringComparer.Ordinal);

        var rates = books.GetTaxRates(entityId);
        // A second-rate posting without a configured rate still gets its own row, shown as "no
        // rate set", instead of dropping out of the return.
        var hasSecondRate = rates.Any(r => r.TaxCode == TaxCodes.StandardRatedResidential)
            || lines.Any(l => l.TaxCode == TaxCodes.StandardRatedResidential);

        // Lines on accounts missing from the chart have no type and count as neither turnover nor
        // cost.
        AccountType? Type(PostedLine l) => types.TryGetValue(l.AccountCode, out var t) ? t : null;
        // The VAT accounts are excluded by code first, so their postings never land in turnover
        // whatever type they carry.
        bool IsTurnover(PostedLine l) => l.AccountCode != outputVatAccount
            && l.AccountCode != inputVatAccount
            && Type(l) is AccountType.Income or AccountType.Liability;
        bool IsCost(PostedLine l) => l.AccountCode != outputVatAccount
            && l.AccountCode != inputVatAccount
            && Type(l) is AccountType.Expense;

        // Net credit for turnover and output VAT, net debit for cost and input
        // VAT, so both read as what they are with no sign juggling later.
        Fils Amount(Func<PostedLine, bool> pick, bool creditPositive) =>
            new(lines.Where(pick).Sum(l => creditPositive ? l.Credit.Value - l.Debit.Value : l.Debit.Value - l.Credit.Value));

        // The rate in force over the period, collapsed to one figure
        // when it never changed.
        string Rate(string code)
        {
            var segments = rates.Where(r => r.TaxCode == code)
                .OrderBy(r => r.EffectiveFrom).ToList();
            // The rate already in force on the first day; null when every segment starts later.
            var current = segments.LastOrDefault(r => r.EffectiveFrom <= from);
            // Adds rates that begin inside the period; Distinct merges a repeated rate, so 1000
            // then 1000 basis points reads "10%", while 1000 then 1500 reads "10% then 15%".
            var rate = segments.Where(r => r.EffectiveFrom > from && r.EffectiveFrom <= to)
                .Prepend(current).Where(r => r is not null)
                .Select(r => Percent(r!.RateBasisPoints)).Distinct().ToList();
            return rate.Count == 0 ? "no rate set" : string.Join(" then ", rate);
        }

        var rows = new List<VatSummaryRow>();

        void Output(string code, string label, string rate) => rows.Add(new(VatSummarySide.Output, code, label, rate,
            Amount(l => IsTurnover(l) && l.TaxCode == code, creditPositive: true),
            Amount(l => l.AccountCode == outputVatAccount && l.TaxCode == code, creditPositive: true)));

        void Input(string code, string label, string rate) => rows.Add(new(VatSummarySide.Input, code, label, rate,
            Amount(l => IsCost(l) && l.TaxCode == code, creditPositive: false),
            Amount(l => l.AccountCode == inputVatAccount && l.TaxCode == code, creditPositive: false)));

        // Rows are added in return order: output rows first, then input rows.
        Output(TaxCodes.StandardRated, hasSecondRate ? "Standard rate: commercial and short-stay rent, and services" : "Standard rate", Rate(TaxCodes.StandardRated));
        if (hasSecondRate)
            Output(TaxCodes.StandardRatedResidential, "Second rate: residential rent", Rate(TaxCodes.StandardRatedResidential));
        Output(TaxCodes.ZeroRated, "Zero rate", "0%");
        Output(TaxCodes.Exempt, "Exempt", "exempt");

        bool HasReverseCharge = lines.Any(l => l.TaxCode == "RC");
        // Reverse charge appears on both sides: cost on the output row as turnover, and the same
        // code read from the input VAT account on the input row.
        if (HasReverseCharge) rows.Add(new VatSummaryRow(VatSummarySide.Output, "RC", "Reverse charge", Rate(TaxCodes.StandardRated),
            new(lines.Where(l => l.TaxCode == "RC" && IsCost(l)).Sum(l => l.Debit.Value - l.Credit.Value)),
            // The self-accounted liability written to the output VAT account.
            new(lines.Where(l => l.AccountCode == outputVatAccount && l.TaxCode == "RC").Sum(l => l.Credit.Value - l.Debit.Value))
        ));

        Input(TaxCodes.StandardRated, hasSecondRate ? "Standard rate: costs" : "Standard rate", Rate(TaxCodes.StandardRated));
        if (hasSecondRate) Input(TaxCodes.StandardRatedResidential, "Second rate: costs", Rate(TaxCodes.StandardRatedResidential));
        if (HasReverseCharge) Input("RC", "Reverse charge", Rate(TaxCodes.StandardRated));

        return new VatSummary(entityId, from, to, rows);
    }

    /// <summary>Basis points to a clean percentage ("10%", "7.5%").</summary>
    public static string Percent(int basisPoints) =>
        (basisPoints / 100m).ToString("0.##", CultureInfo.InvariantCulture) + "%";
}
