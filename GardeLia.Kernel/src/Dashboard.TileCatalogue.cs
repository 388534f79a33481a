using System.Text.Json.Serialization;

namespace GardeLia.Kernel;

/// The tile catalogue: one entry per figure the dashboard offers, per
/// report, with the label shown. A tile names its figure and is
/// resolved from here.
public static class DashboardTiles
{
    // The reports a tile can pin.
    public const string TrialBalance = "Trial balance";

    /// <summary>
    /// Its result tile is the statement net negated, so a net credit balance, a profit, shows
    /// positive: a net of -1500 fils reads as 1500.
    /// </summary>
    public const string ProfitAndLoss = "Profit and loss";

    /// <summary>
    /// Headings here are sums of presentation amounts, already on the statement's sign, so no
    /// negation is applied as the Trial balance arm does.
    /// </summary>
    public const string BalanceSheet = "Balance sheet";

    /// <summary>
    /// Only this report needs a period; a tile of it without both From and To yields no value
    /// rather than an open range.
    /// </summary>
    public const string OwnerStatement = "Owner statement";

    /// <summary>
    /// The report names double as the keys Value switches on and the Report strings tiles store, so
    /// renaming one orphans every saved tile of that report.
    /// </summary>
    public static IReadOnlyList<string> Reports { get; } = [TrialBalance, ProfitAndLoss, BalanceSheet, OwnerStatement];

    /// <summary>
    /// Order within a report is the display order FiguresFor returns, so reordering entries here
    /// reorders the dashboard. Each figure id must also appear in the matching switch arm of Value,
    /// or its tile reads as null.
    /// </summary>
    public static IReadOnlyList<TileFigureSpec> Catalogue { get; } =
    [
        // Trial balance: the five type totals.
        new TileFigureSpec(TrialBalance, "tb.asset", "Total assets"),
        new TileFigureSpec(TrialBalance, "tb.liability", "Total liabilities"),
        new TileFigureSpec(TrialBalance, "tb.equity", "Total equity"),
        new TileFigureSpec(TrialBalance, "tb.income", "Total income"),
        new TileFigureSpec(TrialBalance, "tb.expense", "Total expenses"),

        // Profit and loss: the two totals and the result.
        new TileFigureSpec(ProfitAndLoss, "pl.income", "Total income"),
        new TileFigureSpec(ProfitAndLoss, "pl.expense", "Total expenses"),
        new TileFigureSpec(ProfitAndLoss, "pl.result", "Result for the period"),

        // Balance sheet: the three headings.
        new TileFigureSpec(BalanceSheet, "bs.asset", "Total assets"),
        new TileFigureSpec(BalanceSheet, "bs.liability", "Total liabilities"),
        new TileFigureSpec(BalanceSheet, "bs.equity", "Total equity"),

        // Owner statement: the totals band.
        new TileFigureSpec(OwnerStatement, "os.opening", "Opening balance"),
        new TileFigureSpec(OwnerStatement, "os.debit", "Debits in the period"),
        new TileFigureSpec(OwnerStatement, "os.credit", "Credits in the period"),
        new TileFigureSpec(OwnerStatement, "os.closing", "Closing balance"),
    ];

    /// Whether a tile of this report needs a period: the Owner statement
    /// only.
    public static bool NeedsPeriod(string report) =>
        string.Equals(report, OwnerStatement, StringComparison.Ordinal);

    /// The catalogue's figures of one report, in display order.
    public static IReadOnlyList<TileFigureSpec> FiguresFor(string report) =>
        [.. Catalogue.Where(f => string.Equals(f.Report, report, StringComparison.Ordinal))];

    /// <summary>
    /// The catalogue lookup by figure id, compared ordinally; ids are unique across reports because
    /// each carries its report's prefix, so the first match is the only one. Null for an id not in
    /// the catalogue, which Value also treats as unknown.
    /// </summary>
    public static TileFigureSpec? Find(string figure) =>
        Catalogue.FirstOrDefault(f => string.Equals(f.Figure, figure, StringComparison.Ordinal));

    /// A tile's figure read fresh from the books, in fils. A Trial balance
    /// total is the net of the rows of its type, negated when the type is
    /// credit normal; Profit and loss and Balance sheet headings sum their
    /// rows' presentation amounts; the Profit and loss result and the
    /// Owner statement figures come from their reports directly. Null
    /// where the figure is unknown or an Owner statement tile lacks its
    /// period.
    public static Fils? Value(BooksFile books, DashboardTile tile, IReadOnlyList<string> ownerAccounts) =>
        tile.Report switch
        {
            TrialBalance when tile.Figure is "tb.asset" or "tb.liability" or "tb.equity"
                    or "tb.income" or "tb.expense"
                && global::GardeLia.Kernel.Reports.TrialBalanceFor(books, tile.EntityId).Rows is { } rows
                && (tile.Figure switch
                {
                    "tb.asset" => AccountType.Asset,
                    "tb.liability" => AccountType.Liability,
                    "tb.equity" => AccountType.Equity,
                    "tb.income" => AccountType.Income,
                    _ => AccountType.Expense,
                }) is { } type =>
                rows.Where(r => r.Type == type).Aggregate(Fils.Zero, (a, r) => a + r.Net) is var sum
                    ? type.IsDebitNormal() ? sum : -sum
                    : null,
            ProfitAndLoss when global::GardeLia.Kernel.Reports.ProfitAndLoss(books, tile.EntityId) is { } rows =>
                tile.Figure switch
                {
                    "pl.income" => Present(rows, AccountType.Income),
                    "pl.expense" => Present(rows, AccountType.Expense),
                    "pl.result" => -global::GardeLia.Kernel.Reports.StatementNet(rows),
                    _ => null,
                },
            BalanceSheet when global::GardeLia.Kernel.Reports.BalanceSheet(books, tile.EntityId) is { } rows =>
                tile.Figure switch
                {
                    "bs.asset" => Present(rows, AccountType.Asset),
                    "bs.liability" => Present(rows, AccountType.Liability),
                    "bs.equity" => Present(rows, AccountType.Equity),
                    _ => null,
                },
            OwnerStatement when tile.From is { } from && tile.To is { } to =>
                global::GardeLia.Kernel.Reports.OwnerStatementFor(books, tile.EntityId, ownerAccounts, from, to) is { } stmt
                    ? tile.Figure switch
                    {
                        "os.opening" => stmt.Opening,
                        "os.debit" => stmt.TotalDebit,
                        "os.credit" => stmt.TotalCredit,
                        "os.closing" => stmt.Closing,
                        _ => null,
                    }
                    : null,
            _ => null,
        };

    /// A statement heading's value on the report's presentation sign
    /// convention: the rows of one type summed, so a type with no rows is
    /// simply zero rather than missing.
    private static Fils Present(IEnumerable<StatementLineItem> rows, AccountType type) =>
        rows.Where(r => r.Type == type).Aggregate(Fils.Zero, (a, r) => a + r.PresentationAmount);
}
