using System.Globalization;
using System.Text;
using GardeLia.Banking;
using GardeLia.Kernel;
using GardeLia.RealEstate;
using GardeLia.Statutory;
using ClosedXML.Excel;

namespace GardeLia.Rendering;

/// <summary>Spreadsheet outputs: CSV, xlsx, and the worksheet's PDF counterpart.</summary>
public static class Exports
{
    private static XLColor Xl(string hex) { var (r, g, b) = Brand.Rgb(hex); return XLColor.FromArgb(r, g, b); }
    /// <summary>The label of the VAT summary's input-tax total row, kept as one name so that row can be
    /// found by it rather than by repeating the string.</summary>
    public const string VatSummaryInputTotal =
        "Input tax recovered (tax that cannot be recovered is in costs, not here)";

    private const string InvoiceSheet = "Tax Invoice";

    private static readonly XLColor HeaderFill = Xl("#0E6E6B");    // accent fill + on-accent text
    private static readonly XLColor TitleFill = Xl("#0E6E6B");     // the title bar's accent fill
    private static readonly XLColor SectionFill = Xl("#E6EEF4");   // zebra + section wash, pale accent
    private static readonly XLColor AccentRule = Xl("#0E6E6B");    // total/grand-total borders
    private static readonly XLColor OnAccent = Xl("#FFFFFF");      // text on the accent fill

    public static void Csv(string path, IEnumerable<string> headers, IEnumerable<IEnumerable<string>> rows)
    {
        var sb = new StringBuilder();
        // Every row is joined by position with no check on its length, so a row shorter than the
        // header shifts nothing but ends early.
        sb.AppendLine(string.Join(",", headers.Select(Escape)));
        foreach (var row in rows) sb.AppendLine(string.Join(",", row.Select(Escape)));
        // UTF-8 with BOM so Excel reads Arabic script correctly
        File.WriteAllText(path, sb.ToString(), Utf8Bom);
    }

    /// <summary>UTF-8 with a byte-order mark.</summary>
    private static readonly UTF8Encoding Utf8Bom = new(encoderShouldEmitUTF8Identifier: true);

    /// <summary>
    /// Quotes a field that holds a comma, a quote or a line feed, and doubles any quote inside it.
    /// A bare carriage return is not treated as a reason to quote.
    /// </summary>
    private static string Escape(string s) =>
        s.Contains(',') || s.Contains('"') || s.Contains('\n') ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;

    /// <summary>How money is written out. Two decimal digits always, a comma between every three
    /// digits, no currency symbol inside the number, because that symbol belongs to the column
    /// header ("Net (AED)") and repeating it on every cell is noise. One format string, shared by
    /// every workbook, so an amount never reads "1,234.5" in one place and "1234.50" in another.</summary>
    public const string MoneyFormat = "#,##0.00";

    /// <summary>Row height for a note's detail line. Wrapped text needs more than one line's height.</summary>
    private const int NoteRowHeight = 58;

    /// <summary>Writes the report's notice blocks below the table, two rows each (title, then the detail
    /// merged across). <paramref name="firstRow"/> is the first row after the table.</summary>
    private static void WriteNotes(IXLWorksheet ws, int firstRow, int nCols, IReadOnlyList<ReportNote> notes)
    {
        int r = firstRow;
        foreach (var n in notes)
        {
            var title = ws.Cell(r, 1);
            title.Value = n.Title;
            // The merge spans every column of the report, so the title and detail span the table's
            // width whatever its column count.
            ws.Range(r, 1, r, nCols).Merge();
            title.Style.Font.Bold = true;
            title.Style.Fill.BackgroundColor = SectionFill;

            var detail = ws.Cell(r + 1, 1);
            detail.Value = n.Detail;
            ws.Range(r + 1, 1, r + 1, nCols).Merge();
            detail.Style.Alignment.WrapText = true;
            detail.Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
            ws.Row(r + 1).Height = NoteRowHeight;

            var block = ws.Range(r, 1, r + 1, nCols);
            block.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            block.Style.Border.OutsideBorderColor = AccentRule;

            // Each notice takes two rows, plus a blank one. Notices written from row 10 land at
            // 10, 13, 16 and so on.
            r += 3; // a blank row between the blocks
        }
    }

    public static void XlsxTable(string path, string sheetName, string tableName,
        string[] headers, IReadOnlyList<string[]> rows, int[]? numericCols = null, bool protect = false,
        IReadOnlyList<ReportNote>? notes = null)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add(sheetName);
        for (int c = 0; c < headers.Length; c++) ws.Cell(1, c + 1).Value = headers[c];
        for (int r = 0; r < rows.Count; r++)
            for (int c = 0; c < headers.Length; c++)
            {
                var cell = ws.Cell(r + 2, c + 1);
                // A cell in a money column becomes a number only if it parses. Anything else, such
                // as a blank in a label row, stays text, so a total row with empty money cells
                // still writes.
                if (numericCols != null && numericCols.Contains(c) && decimal.TryParse(rows[r][c], NumberStyles.Number, CultureInfo.InvariantCulture, out var n))
                { cell.Value = n; cell.Style.NumberFormat.Format = MoneyFormat; }
                else cell.Value = rows[r][c];
            }
        // An empty report still spans two rows (header plus one blank body row), because a table
        // needs at least one data row; the number-as-text area below uses the same bounds so both
        // cover the same cells.
        var range = ws.Range(1, 1, Math.Max(rows.Count + 1, 2), headers.Length);
        range.CreateTable(tableName).Theme = XLTableTheme.TableStyleLight9;
        ws.Columns().AdjustToContents();
        // Notes start after one blank row below the table.
        if (notes != null && notes.Count > 0) WriteNotes(ws, rows.Count + 3, headers.Length, notes);
        if (protect) ws.Protect(XLProtectionAlgorithm.Algorithm.SimpleHash);
        wb.SaveAs(path);
        // Runs after SaveAs because it edits the saved file. The area is the table as written,
        // header included, so cells that hold numbers as text (codes, dates) raise no warning in
        // Excel.
        XlsxNumberAsText.Ignore(path, [new(sheetName, XlsxNumberAsText.Area(1, 1, Math.Max(rows.Count + 1, 2), headers.Length))]);
    }

    /// <summary>
    /// A statement presented the way a controller reads one: the report's name on a solid row, the
    /// entity's name under it, the column names beneath, the body banded, and the total set off by a
    /// rule above and a double rule below.
    /// </summary>
    public static void XlsxFormatted(string path, string sheetName, string title,
        string[] headers, IReadOnlyList<string[]> rows, int[]? numericCols = null,
        bool lastRowIsTotal = false, bool protect = false, IReadOnlyList<ReportNote>? notes = null,
        string? entityName = null)
    {
        var nCols = headers.Length;
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add(sheetName);

        // Title bar: merged across the sheet on the accent fill.
        var titleCell = ws.Cell(1, 1);
        titleCell.Value = title;
        ws.Range(1, 1, 1, nCols).Merge();
        titleCell.Style.Font.Bold = true;
        titleCell.Style.Font.FontSize = 14;
        titleCell.Style.Font.FontColor = OnAccent;
        titleCell.Style.Fill.BackgroundColor = TitleFill;
        titleCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        ws.Row(1).Height = 22;

        // An entity name, when there is one, goes in its own row under the report title.
        if (!string.IsNullOrWhiteSpace(entityName))
        {
            var entityCell = ws.Cell(2, 1);
            entityCell.Value = entityName;
            ws.Range(2, 1, 2, nCols).Merge();
            entityCell.Style.Font.Bold = true;
            entityCell.Style.Font.FontSize = 11;
            entityCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        }

        // The column names on the third row; money columns read down their decimals, right-aligned.
        for (int c = 0; c < nCols; c++)
        {
            var head = ws.Cell(3, c + 1);
            head.Value = headers[c];
            head.Style.Font.Bold = true;
            head.Style.Font.FontColor = OnAccent;
            head.Style.Fill.BackgroundColor = HeaderFill;
            head.Style.Alignment.Horizontal = numericCols != null && numericCols.Contains(c)
                ? XLAlignmentHorizontalValues.Right
                : XLAlignmentHorizontalValues.Left;
        }

        const int firstData = 4;
        for (int r = 0; r < rows.Count; r++)
        {
            int row = firstData + r;
            // Only the last row is styled as the total, and only when the caller says it is one.
            // Reports with no total row pass false.
            bool isTotal = lastRowIsTotal && r == rows.Count - 1;
            for (int c = 0; c < nCols; c++)
            {
                var cell = ws.Cell(row, c + 1);
                // The same parse rule as the plain table: a money cell that does not parse keeps
                // its text and gets no money format or right alignment.
                if (numericCols != null && numericCols.Contains(c) && decimal.TryParse(rows[r][c], NumberStyles.Number, CultureInfo.InvariantCulture, out var n))
                {
                    cell.Value = n;
                    cell.Style.NumberFormat.Format = MoneyFormat;
                    cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                }
                else cell.Value = rows[r][c];

                // Bands every second body row. The total row is never banded, so its rules stand
                // on a plain background.
                if (r % 2 == 1 && !isTotal) cell.Style.Fill.BackgroundColor = SectionFill;
                if (isTotal)
                {
                    cell.Style.Font.Bold = true;
                    cell.Style.Border.TopBorder = XLBorderStyleValues.Thin;
                    cell.Style.Border.TopBorderColor = AccentRule;
                    cell.Style.Border.BottomBorder = XLBorderStyleValues.Double;
                    cell.Style.Border.BottomBorderColor = AccentRule;
                }
            }
        }

        // With no rows, the border still closes one empty body row under the header, so the box is
        // never drawn around the header alone. For example, three rows give a last row of 6; none
        // gives 4.
        int lastRow = firstData + Math.Max(rows.Count, 1) - 1;
        ws.Range(3, 1, lastRow, nCols).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        // Freezes the title, the entity row and the header, so the column names stay in view while
        // scrolling. The entity row is kept even when it is empty.
        ws.SheetView.FreezeRows(3);
        ws.Columns().AdjustToContents();
        // Notes start after one blank row below the last body row, or below the blank row kept for
        // an empty report.
        if (notes != null && notes.Count > 0) WriteNotes(ws, lastRow + 2, nCols, notes);
        if (protect) ws.Protect(XLProtectionAlgorithm.Algorithm.SimpleHash);
        wb.SaveAs(path);
        // The area starts at the header row (3) rather than the title, matching the bordered block
        // drawn above.
        XlsxNumberAsText.Ignore(path, [new(sheetName, XlsxNumberAsText.Area(3, 1, lastRow, nCols))]);
    }

    private static void WriteReport(string dir, string baseName, string sheetName, string tableName,
        string title, string[] headers, IReadOnlyList<string[]> rows, int[]? numericCols = null,
        bool lastRowIsTotal = false, bool protect = false, IReadOnlyList<ReportNote>? notes = null,
        string? entityName = null)
    {
        // Each report is written four ways from the same headers and rows, so the workbook, the
        // formatted workbook, the PDF and the CSV never differ in content.
        XlsxTable(Path.Combine(dir, baseName + ".xlsx"), sheetName, tableName, headers, rows, numericCols, protect, notes);
        XlsxFormatted(Path.Combine(dir, baseName + "-formatted.xlsx"), sheetName, title, headers, rows,
            numericCols, lastRowIsTotal, protect, notes, entityName);
        PdfExports.Report(Path.Combine(dir, baseName + ".pdf"), title, headers, rows, numericCols, lastRowIsTotal, notes, entityName);
        Csv(Path.Combine(dir, baseName + ".csv"), headers, rows);
    }

    /// <summary>The report's notices as their own CSV, one row per notice: its title and its detail.</summary>
    public static void NotesCsv(string dir, string baseName, IReadOnlyList<ReportNote> notes) =>
        Csv(Path.Combine(dir, baseName + "-notices.csv"), ["Notice", "Detail"],
            notes.Select(n => new[] { n.Title, n.Detail }));

    // ---- Typed control-report exports (DATA-BOUNDARY: always write ALL rows) ----

    private static string? NameOf(BooksFile books, string entityId) =>
        books.GetEntities().FirstOrDefault(e => e.Id == entityId)?.NameEn;

    /// <summary>The whole ledger's trial balance, written whole.</summary>
    public static void TrialBalance(BooksFile books, string entityId, string dir) =>
        WriteTrialBalance(books, entityId, Reports.TrialBalanceFor(books, entityId), "Trial Balance", dir);

    /// <summary>Trial balance as at a date. The title says when closing journals fall on that date.</summary>
    public static void TrialBalance(BooksFile books, string entityId, DateOnly asAt, string dir) =>
        WriteTrialBalance(books, entityId, Reports.TrialBalanceFor(books, entityId, asAt), TrialBalanceTitle(books, asAt), dir);

    /// <summary>The title a period-end balance is written under, naming any closing journal on that date.</summary>
    public static string TrialBalanceTitle(BooksFile books, DateOnly asAt) =>
        $"Trial Balance · as at {asAt:yyyy-MM-dd}"
        + (Reports.ClosingJournalsOn(books, asAt).Count > 0 ? " (before the year-end close)" : "");

    private static void WriteTrialBalance(BooksFile books, string entityId, TrialBalance turnover, string title, string dir)
    {
        // The input is netted before export, so each account shows on one side only and the TOTAL
        // row adds the netted sides.
        var tb = turnover.Netted();
        var headers = new[] { "Account", "Name", "Type", "Debit", "Credit" };
        var rows = tb.Rows
            .Select(r => new[] { r.AccountCode, r.AccountName, r.Type.ToString(), r.Debit.ToString(), r.Credit.ToString() })
            .Append(new[] { "TOTAL", "", "", tb.TotalDebit.ToString(), tb.TotalCredit.ToString() }).ToList();
        WriteReport(dir, "trial-balance", "Trial Balance", "TrialBalance", title,
            headers, rows, numericCols: [3, 4], lastRowIsTotal: true, entityName: NameOf(books, entityId));
    }

    public static void ProfitAndLoss(BooksFile books, string entityId, string dir) =>
        WriteProfitAndLoss(books, entityId, Reports.ProfitAndLoss(books, entityId), "Profit and Loss", dir);

    public static void ProfitAndLoss(BooksFile books, string entityId, DateOnly from, DateOnly to, string dir) =>
        WriteProfitAndLoss(books, entityId, Reports.ProfitAndLoss(books, entityId, from, to),
            $"Profit and Loss · {from:yyyy-MM-dd} to {to:yyyy-MM-dd}", dir);

    private static void WriteProfitAndLoss(BooksFile books, string entityId, IReadOnlyList<StatementLineItem> pnl, string title, string dir)
    {
        var headers = new[] { "Account", "Name", "Type", "Amount" };
        var rows = pnl.Select(r => new[] { r.AccountCode, r.NameEn, r.Type.ToString(), r.PresentationAmount.ToString() }).ToList();
        // The bottom line: revenue less expenses.
        var revenue = pnl.Where(r => r.Type == AccountType.Income).Aggregate(Fils.Zero, (a, r) => a + r.PresentationAmount);
        var expense = pnl.Where(r => r.Type == AccountType.Expense).Aggregate(Fils.Zero, (a, r) => a + r.PresentationAmount);
        // Net profit is revenue less expenses, using the presentation amounts. Revenue of 1,000.00
        // and expenses of 400.00 give 600.00. Any other account type in the list is shown but left
        // out of this figure.
        rows.Add(new[] { "", "NET PROFIT", "", (revenue - expense).ToString() });
        WriteReport(dir, "profit-and-loss", "P&L", "ProfitAndLoss", title, headers, rows,
            numericCols: [3], lastRowIsTotal: true, entityName: NameOf(books, entityId));
    }

    /// <summary>The indirect-method cash flow, exported like any other statement: the workbook, the
    /// formatted twin and the print. Its notice (the tie-out, naming any account left without a section)
    /// travels with it, because a cash flow exported without it would state a position that may not agree.</summary>
    public static void CashFlowStatement(CashFlow cf, string dir, string? entityName = null)
    {
        // The notice text uses the money format with the invariant culture, so the figures read
        // the same whatever the machine's locale is.
        string Amt(Fils i) => i.ToMajor().ToString(MoneyFormat, System.Globalization.CultureInfo.InvariantCulture);
        var headers = new[] { "Activity", "Account", "Name", "Amount" };
        // A missing line list is treated as empty, so the section totals and cash rows are still
        // written.
        var lines = cf.Lines ?? [];
        // Profit for the period opens the operating section because the indirect method starts
        // from profit.
        var rows = new List<string[]> { new[] { "Operating", "", "Profit for the period", cf.ProfitForPeriod.ToString() } };

        void Section(CashFlowSection s, string label, string total, Fils amount)
        {
            rows.AddRange(lines.Where(l => l.Section == s)
                .Select(l => new[] { label, l.AccountCode, l.Name, l.Amount.ToString() }));
            // Each section ends with its total, which comes from the statement rather than from a
            // sum of the lines shown.
            rows.Add(new[] { label, "", total, amount.ToString() });
        }
        Section(CashFlowSection.Operating, "Operating", "Net cash from operating activities", cf.NetOperating);
        Section(CashFlowSection.Investing, "Investing", "Net cash from investing activities", cf.Investing);
        Section(CashFlowSection.Financing, "Financing", "Net cash from financing activities", cf.Financing);
        rows.Add(new[] { "", "", "Net change in cash", cf.NetMovement.ToString() });
        rows.Add(new[] { "", "", "Cash at the start of the period", cf.OpeningCash.ToString() });
        rows.Add(new[] { "", "", "Cash at the end of the period", cf.ClosingCash.ToString() });

        // Exactly one notice is always written, whether or not the statement ties.
        var notes = new List<ReportNote>
        {
            cf.Ties
                ? new("The statement ties to the cash accounts",
                    $"The net change in cash, {Amt(cf.NetMovement)}, agrees with the movement on the bank and cash "
                    + $"accounts themselves, {Amt(cf.ActualCashMovement)}, read separately from their posted lines. "
                    + "The year-end close is not a movement and is left out.")
                : new("The statement DOES NOT tie to the cash accounts",
                    $"The statement's net change is {Amt(cf.NetMovement)}; the bank and cash accounts moved by "
                    + $"{Amt(cf.ActualCashMovement)}. "
                    + (cf.UnclassifiedAccounts.Count > 0
                        ? $"These accounts have no cash flow section: {string.Join(", ", cf.UnclassifiedAccounts)}. "
                        : "")
                    + "Do not quote this statement until it agrees."),
        };
        WriteReport(dir, "cash-flow", "Cash Flow", "CashFlow",
            $"Cash Flow Statement (indirect) · {cf.From:yyyy-MM-dd} to {cf.To:yyyy-MM-dd}", headers, rows,
            numericCols: [3], lastRowIsTotal: true, notes: notes, entityName: entityName);
    }

    public static void BalanceSheet(BooksFile books, string entityId, string dir) =>
        WriteBalanceSheet(books, entityId, Reports.BalanceSheet(books, entityId), "Balance Sheet", dir);

    public static void BalanceSheet(BooksFile books, string entityId, DateOnly asAt, string dir) =>
        WriteBalanceSheet(books, entityId, Reports.BalanceSheet(books, entityId, asAt), $"Balance Sheet · as at {asAt:yyyy-MM-dd}", dir);

    private static void WriteBalanceSheet(BooksFile books, string entityId, IReadOnlyList<StatementLineItem> bs, string title, string dir)
    {
        var headers = new[] { "Account", "Name", "Type", "Amount" };
        var rows = BalanceSheetRows(bs);
        WriteReport(dir, "balance-sheet", "Balance Sheet", "BalanceSheet", title, headers, rows,
            numericCols: [3], lastRowIsTotal: true, entityName: NameOf(books, entityId));
    }

    /// <summary>The balance sheet's rows: each section followed by its total, and liabilities and equity
    /// totalled together at the foot.</summary>
    public static List<string[]> BalanceSheetRows(IReadOnlyList<StatementLineItem> bs)
    {
        var rows = new List<string[]>();
        Fils Section(AccountType type, string total)
        {
            var ordered = bs.Where(r => r.Type == type).ToList();
            // The result line has no account code of its own, so its code cell is left blank.
            rows.AddRange(ordered.Select(r => new[] { r.AccountCode == "*RESULT" ? "" : r.AccountCode, r.NameEn, r.Type.ToString(), r.PresentationAmount.ToString() }));
            var sum = ordered.Aggregate(Fils.Zero, (a, r) => a + r.PresentationAmount);
            rows.Add(new[] { "", total, "", sum.ToString() });
            return sum;
        }
        // The assets total is not kept, because only liabilities and equity are added together at
        // the foot.
        Section(AccountType.Asset, "Total assets");
        var liab = Section(AccountType.Liability, "Total liabilities");
        var equity = Section(AccountType.Equity, "Total equity");
        // This grand total is the last row, so it is the one styled as the total. The asset total
        // stays a plain section row.
        rows.Add(new[] { "", "Total liabilities and equity", "", (liab + equity).ToString() });
        return rows;
    }

    /// <summary>The VAT 201 workings: each box's amount and VAT, protected, with every warning carried
    /// as a notice and written to its own CSV.</summary>
    public static void Vat201(BooksFile books, string entityId, DateOnly from, DateOnly to, string dir)
    {
        // Both VAT builders are passed the same two account codes.
        var vat201 = Vat201Builder.Build(books, entityId, from, to, "2300", "2310");
        var headers = new[] { "Box", "Label", "Amount (AED)", "VAT (AED)" };
        var rows = vat201.Boxes.Select(b => new[] { b.Id, b.Label, b.Amount.ToString(), b.Vat.ToString() }).ToList();
        var notes = vat201.Warnings.Select(w => new ReportNote(w.Title, w.Detail)).ToList();
        WriteReport(dir, "vat201-workings", "VAT201", "VAT201", $"VAT 201 Workings · {from:yyyy-MM-dd} to {to:yyyy-MM-dd}",
            headers, rows, numericCols: [2, 3], lastRowIsTotal: false, protect: true, notes: notes, entityName: NameOf(books, entityId));
        // The notices are written as their own CSV as well, so they can be read without opening
        // the workbook.
        NotesCsv(dir, "vat201-workings", notes);
    }

    /// <summary>VAT position by rating class: one row per tax code, so zero-rated supplies, non-taxable
    /// transactions and the input tax recovered from them are seen rather than netted together.</summary>
    public static void VatSummary(BooksFile books, string entityId, DateOnly from, DateOnly to, string dir)
    {
        var s = VatSummaryBuilder.Build(books, entityId, from, to, "2300", "2310");
        var headers = new[] { "Side", "Tax code", "What it covers", "Rate", "Net", "Tax" };
        var rows = s.Rows.Select(r => new[] { r.Side == VatSummarySide.Output ? "Charged on sales" : "Recovered on costs", r.TaxCode, r.Label, r.Rate, r.Net.ToString(), r.Vat.ToString() }).ToList();
        rows.Add(new[] { "Total", "", "Tax charged on sales", "", "", s.OutputVat.ToString() });
        // Uses the shared label constant so this row can be found by name.
        rows.Add(new[] { "Total", "", VatSummaryInputTotal, "", "", s.InputVat.ToString() });
        rows.Add(new[] { "Total", "", "Payable (charged less recovered)", "", "", s.Payable.ToString() });
        WriteReport(dir, "vat-summary", "VAT summary", "VatSummary", $"VAT Summary by Rate · {from:yyyy-MM-dd} to {to:yyyy-MM-dd}",
            headers, rows, numericCols: [4, 5], lastRowIsTotal: true, entityName: NameOf(books, entityId));
    }

    /// <summary>The fixed-asset movement schedule: one row per class and a total row. A notice says whether
    /// the closing cost and depreciation tie to the general ledger; a divergence is printed rather than
    /// reconciled.</summary>
    public static void AssetMovementSchedule(BooksFile books, string entityId, DateOnly from, DateOnly to, string dir)
    {
        string[] Row(AssetMovementRow r) => [r.Label, r.OpeningCost.ToString(), r.Additions.ToString(), r.DisposalsCost.ToString(),
            r.ClosingCost.ToString(), r.OpeningAccumulated.ToString(), r.Charge.ToString(), r.DisposalsAccumulated.ToString(), r.ClosingAccumulated.ToString(), r.OpeningNetBookValue.ToString(), r.ClosingNetBookValue.ToString()];
        var movement = AssetRegister.Movement(books, entityId, from, to);
        var headers = new[] { "Class", "Opening cost", "Additions", "Disposals (cost)", "Closing cost",
            "Opening depreciation", "Charge", "Disposals (depreciation)", "Closing depreciation", "Opening NBV", "Closing NBV" };
        // The class total comes from the movement itself and is appended last as the total row.
        var rows = movement.Rows.Select(Row).Append(Row(movement.Total)).ToList();
        var notes = new List<ReportNote>
        {
            movement.TiesToLedger
                ? new("The schedule ties to the balance sheet",
                    $"Closing cost {movement.Total.ClosingCost} and closing depreciation {movement.Total.ClosingAccumulated} agree with the "
                    + "general ledger to the fils. The schedule is computed from the asset register and the ledger figures are read from posted lines, so this is a comparison of two independent statements rather than a restatement of one.")
                : new("The schedule DOES NOT tie to the balance sheet",
                    $"The register closes at cost {movement.Total.ClosingCost} and depreciation {movement.Total.ClosingAccumulated}; the general "
                    + $"ledger carries {movement.LedgerCost} and {movement.LedgerAccumulated}, a difference of {movement.CostDifference} on cost and {movement.AccumulatedDifference} on depreciation. An asset may have been registered without being posted, or a "
                    + "monthly run may not have been posted. Do not quote this schedule in a set of accounts until it agrees."),
        };
        WriteReport(dir, "asset-movement", "Asset Movement", "AssetMovement",
            $"Fixed Asset Movement Schedule · {from:yyyy-MM} to {to:yyyy-MM}",
            headers, rows, numericCols: [1, 2, 3, 4, 5, 6, 7, 8, 9, 10], lastRowIsTotal: true, notes: notes, entityName: NameOf(books, entityId));
        NotesCsv(dir, "asset-movement", notes);
    }

    /// <summary>The prepayment register, one row per prepayment with the reducing balance (unreleased) and its
    /// tie to the Prepaid Expenses account. When the register's unreleased total does not agree with that
    /// account, the divergence is printed in the notices rather than reconciled.</summary>
    public static void PrepaymentRegisterReport(BooksFile books, string entityId, string prepaidAccountCode, DateOnly asOfMonth, string dir)
    {
        var register = PrepaymentRegister.TieOut(books, entityId, prepaidAccountCode, asOfMonth);
        var headers = new[] { "Ref", "Description", "Property", "Covers from", "Covers to", "Months", "Amount", "Released", "Unreleased" };
        var rows = register.Positions.Select(p => new[] { p.Prepayment.Id, p.Prepayment.Description, p.Prepayment.PropertyId,
            p.Prepayment.CoversFrom.ToString("yyyy-MM-dd"), p.Prepayment.CoversTo.ToString("yyyy-MM-dd"), p.Prepayment.MonthsCovered.ToString(),
            p.Prepayment.Amount.ToString(), p.Released.ToString(), p.Unreleased.ToString() }).ToList();
        // Amount and released are summed here. Unreleased uses the register's own total, the same
        // figure the tie-out compares against the ledger.
        rows.Add(new[] { "TOTAL", "", "", "", "", "",
            register.Positions.Aggregate(Fils.Zero, (a, p) => a + p.Prepayment.Amount).ToString(),
            register.Positions.Aggregate(Fils.Zero, (a, p) => a + p.Released).ToString(),
            register.RegisterUnreleased.ToString() });
        var notes = new List<ReportNote>
        {
            register.Ties
                ? new("The register ties to prepaid expenses", $"Unreleased {register.RegisterUnreleased} as at {register.AsOfMonth:yyyy-MM}, and the prepaid expenses account agrees to the fils.")
                : new("The register DOES NOT tie to prepaid expenses",
                    $"The register says {register.RegisterUnreleased} is still unreleased as at {register.AsOfMonth:yyyy-MM}; the prepaid "
                    + $"expenses account carries {register.LedgerBalance}, a difference of {register.Difference}. A release scheduled for a "
                    + "month up to this one may not have been posted, or a release may have been posted twice. Neither unbalances the books, which is why this comparison is the only place either shows up."),
        };
        WriteReport(dir, "prepayment-register", "Prepayments", "PrepaymentRegister",
            $"Prepayment Register · as at {register.AsOfMonth:yyyy-MM}", headers, rows,
            numericCols: [5, 6, 7, 8], lastRowIsTotal: true, notes: notes, entityName: NameOf(books, entityId));
        NotesCsv(dir, "prepayment-register", notes);
    }

    public static void Aging(BooksFile books, string entityId, DateOnly asOf, string dir) =>
        AgingOf(books, entityId, asOf, dir, SubledgerKind.Receivable, "1200",
            "ar-aging", "AR Aging", "ARAging", "Accounts Receivable Aging");

    public static void ApAging(BooksFile books, string entityId, DateOnly asOf, string dir) =>
        AgingOf(books, entityId, asOf, dir, SubledgerKind.Payable, "2100",
            "ap-aging", "AP Aging", "APAging", "Accounts Payable Aging");

    private static void AgingOf(BooksFile books, string entityId, DateOnly asOf, string dir,
        SubledgerKind kind, string account, string slug, string sheet, string table, string title)
    {
        var aging = Subledger.AgeAll(Subledger.OpenItems(books, entityId, kind, account), asOf);
        var headers = new[] { "Counterparty", "Current", "1-30", "31-60", "61-90", "90+", "Total" };
        // The bucket amounts are taken in the order the aging returns them. They must line up with
        // the five bucket headers.
        var rows = aging.Select(a => new[] { a.Counterparty }.Concat(a.Buckets.Select(b => b.Amount.ToString())).Append(a.Total.ToString()).ToArray()).ToList();
        WriteReport(dir, slug, sheet, table, $"{title} · as at {asOf:yyyy-MM-dd}", headers, rows,
            numericCols: [1, 2, 3, 4, 5, 6], entityName: NameOf(books, entityId));
    }

    public static void RentRoll(IReadOnlyList<RentRollRow> roll, DateOnly asOf, string dir, string? entityName = null)
    {
        var headers = new[] { "Lease", "Property", "Tenant", "Type", "Start", "Months", "Monthly rent", "Annualised rent" };
        var rows = roll.Select(r => new[] { r.LeaseId, r.PropertyId, r.TenantName, LeaseTypeName(r.Type),
            r.StartMonth.ToString("yyyy-MM"), r.StubDays > 0 ? Lease.TermInWords(r.Months, r.StubDays) : r.Months.ToString(),
            r.MonthlyRent.ToString(), r.AnnualisedRent.ToString() }).ToList();
        WriteReport(dir, "rent-roll", "Rent Roll", "RentRoll", $"Rent Roll · as at {asOf:yyyy-MM-dd}",
            headers, rows, numericCols: [6, 7], entityName: entityName);
    }

    /// <summary>The display label for a lease's stored type.</summary>
    private static string LeaseTypeName(string stored) => stored.DisplayName();

    public static void PdcRegister(IReadOnlyList<PdcRegisterRow> pdcs, string dir, string? entityName = null)
    {
        var headers = new[] { "Cheque", "Lease", "Property", "Direction", "Gross", "Net", "Due", "Covered from", "Covered to", "State" };
        var rows = pdcs.Select(p => new[] { p.ChequeNo, p.LeaseId, p.PropertyId, p.Direction, p.Gross.ToString(), p.Net.ToString(),
            p.DueDate.ToString("yyyy-MM-dd"), p.CoveredFrom.ToString("yyyy-MM-dd"), p.CoveredTo.ToString("yyyy-MM-dd"), p.State }).ToList();
        WriteReport(dir, "pdc-register", "PDC Register", "PDCRegister", "Post-Dated Cheque Register",
            headers, rows, numericCols: [4, 5], entityName: entityName);
    }

    /// <summary>An owner statement in the shape an owner reads: the opening balance, each posted line with
    /// the running balance due to the owner, and the closing balance with the period's totals. The preview
    /// PNG is rendered from the same statement and the same shape, so the two never disagree about what is owed.</summary>
    public static void OwnerStatement(OwnerStatement stmt, string dir, string? entityName = null)
    {
        var (title, slug, headers, rows) = OwnerStatementShape(stmt);
        WriteReport(dir, slug, "Owner Statement", "OwnerStatement", title, headers, rows,
            numericCols: [6, 7, 8], lastRowIsTotal: true, entityName: entityName);
    }

    /// <summary>The owner statement's preview PNG: the one image of "what does this landlord owe", rendered
    /// from the same statement and the same shape as the PDF, so the image in the digest and the document
    /// the landlord is sent can never say two different things about the money.</summary>
    public static void OwnerStatementPng(OwnerStatement stmt, string pngPath)
    {
        var (title, _, headers, rows) = OwnerStatementShape(stmt);
        // Uses the same shape and the same money columns as the statement export, so the image and
        // the document match.
        PdfExports.ReportPng(pngPath, title, headers, rows, numericCols: [6, 7, 8], lastRowIsTotal: true);
    }

    private static (string Title, string Slug, string[] Headers, List<string[]> Rows) OwnerStatementShape(OwnerStatement stmt)
    {
        var headers = new[] { "Date", "Document", "Description", "Property", "Account", "Account name", "Debit", "Credit", "Balance due to owner" };
        var rows = new List<string[]>();
        // A whole-portfolio statement leaves the property cell blank on the opening and closing
        // rows.
        var scope = stmt.PropertyId == null ? "" : ReservedProperty.DisplayName(stmt.PropertyId);
        rows.Add(new[] { stmt.From.ToString("yyyy-MM-dd"), "", "Opening balance", scope, "", "", "", "", stmt.Opening.ToString() });
        rows.AddRange(stmt.Lines.Select(l => new[] { l.PostingDate.ToString("yyyy-MM-dd"), l.DocNo, l.Description, ReservedProperty.DisplayName(l.PropertyId), l.AccountCode, l.AccountName,
            l.Debit.ToString(), l.Credit.ToString(), l.Balance.ToString() }));
        // The closing row carries the period's debit and credit totals beside the closing balance.
        // It is the last row, so it takes the total styling.
        rows.Add(new[] { stmt.To.ToString("yyyy-MM-dd"), "", "Closing balance due to owner", scope, "", "", stmt.TotalDebit.ToString(), stmt.TotalCredit.ToString(), stmt.Closing.ToString() });
        // The property id becomes part of a file name. Any character not allowed in a file name is
        // replaced with an underscore.
        var slug = stmt.PropertyId == null ? "owner-statement" : "owner-statement-" + Sanitize(stmt.PropertyId);
        var holding = stmt.PropertyId == null ? "all properties" : stmt.PropertyId;
        return ($"Owner Statement · {holding} · {stmt.From:yyyy-MM-dd} to {stmt.To:yyyy-MM-dd}", slug, headers, rows);
    }

    private static string Sanitize(string s) =>
        string.Concat(s.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

    /// <summary>A bilingual tax invoice as its own workbook, followed by the same invoice as a PDF.</summary>
    public static void InvoiceDocument(InvoiceDoc inv, string dir)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add(InvoiceSheet);
        // Each row is laid out as English label, value, Arabic label, in columns 1 to 3.
        void Text(int r, string en, string val, string ar) { ws.Cell(r, 1).Value = en; ws.Cell(r, 2).Value = val; ws.Cell(r, 3).Value = ar; }
        void Money(int r, string en, Fils val, string ar)
        {
            ws.Cell(r, 1).Value = en;
            // The amount is written as a number in major units, with the shared money format.
            var c = ws.Cell(r, 2); c.Value = val.ToMajor(); c.Style.NumberFormat.Format = Exports.MoneyFormat; c.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            ws.Cell(r, 3).Value = ar;
        }
        ws.Cell(1, 1).Value = "TAX INVOICE"; ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(1, 3).Value = "فاتورة ضريبية"; ws.Cell(1, 3).Style.Font.Bold = true;
        Text(3, "Invoice number", inv.InvoiceNo, "رقم الفاتورة");
        Text(4, "Invoice date", inv.Date.ToString("yyyy-MM-dd"), "تاريخ الفاتورة");
        Text(5, "Supplier", inv.SupplierNameEn, "المورد");
        Text(6, "Supplier TRN", inv.SupplierTrn, "الرقم الضريبي للمورد");
        Text(7, "Customer", inv.CustomerNameEn, "العميل");
        // A customer without a TRN shows a dash instead of an empty cell.
        Text(8, "Customer TRN", inv.CustomerTrn ?? "-", "الرقم الضريبي للعميل");
        Text(9, "Emirate of supply", inv.Emirate, "إمارة التوريد");
        Text(11, "Description", inv.LineDescription, "الوصف");
        Money(12, "Net amount (AED)", inv.Net, "المبلغ الصافي");
        Money(13, "VAT 5% (AED)", inv.Vat, "ضريبة القيمة المضافة");
        // The total is computed here as net plus VAT rather than read from the invoice.
        Money(14, "Total (AED)", inv.Net + inv.Vat, "الإجمالي");
        // the Arabic label column reads right-to-left so it is not jammed against the Latin block.
        var ar = ws.Column(3);
        ar.Style.Alignment.ReadingOrder = XLAlignmentReadingOrderValues.RightToLeft;
        ar.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        ws.Columns().AdjustToContents();
        // The invoice number goes into the file name as it is, without the sanitising used for
        // owner statements.
        var path = Path.Combine(dir, "invoice-" + inv.InvoiceNo + ".xlsx");
        wb.SaveAs(path);
        // Only column B of rows 3 to 14 is covered. That is where the invoice number, the TRNs and
        // the date sit as text beside the money cells.
        XlsxNumberAsText.Ignore(path, [new(InvoiceSheet, XlsxNumberAsText.Area(3, 2, 14, 2))]);
        PdfExports.Invoice(inv, dir); // the invoice also ships as a printable PDF.
    }
}
