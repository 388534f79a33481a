using System.IO;
using Rx = GardeLia.Rendering.XlsxNumberAsText;
using ClosedXML.Excel;
using GardeLia.Kernel;

namespace GardeLia.Shell;

/// <summary>
/// Writes the opening-balances and journal spreadsheet templates and reads them back as lines
/// for the import, with a refusal for each row that cannot be taken.
/// </summary>
public static class SpreadsheetTemplate
{
    // The sheets the import reads.
    public const string OpeningSheet = "Opening balances";
    public const string JournalSheet = "Journal";

    // A reference sheet beside the journal sheet; the import does not read it.
    public const string ListsSheet = "Accounts and properties";

    public static readonly IReadOnlyList<string> OpeningColumns = ["Account code", "Account name", "Debit", "Credit"];

    public static readonly IReadOnlyList<string> JournalColumns = ["Account code", "Account name", "Property", "Description", "Debit", "Credit"];

    public static string SheetOf(TemplateKind kind) => kind == TemplateKind.Opening ? OpeningSheet : JournalSheet;
    public static IReadOnlyList<string> ColumnsOf(TemplateKind kind) => kind == TemplateKind.Opening ? OpeningColumns : JournalColumns;

    // Account codes such as 0980 must stay text, or Excel stores them as numbers and drops the zero.
    static readonly string CodeColumn = Rx.WholeColumn(1);

    /// <summary>
    /// Writes an opening-balances template that already lists the accounts. The amount columns are
    /// left blank for the accountant to key the debit or the credit.
    /// </summary>
    public static void WriteOpening(string path, IEnumerable<(string Code, string Name)> accounts)
    {
        using var wb = new XLWorkbook();
        var ws = Sheet(wb, TemplateKind.Opening);
        var row = 2;
        foreach (var (code, name) in accounts)
        {
            ws.Cell(row, 1).Value = code;
            ws.Cell(row, 2).Value = name;
            row++;
        }
        Finish(ws, TemplateKind.Opening);
        wb.SaveAs(path);
        // Runs after SaveAs because it works on the saved file by path; the workbook must already
        // be written when it is called.
        CodesAreText(path,
            new Rx.Block(OpeningSheet, CodeColumn));
    }

    /// <summary>
    /// Writes a journal template and a second sheet listing the accounts and the properties, with
    /// their codes kept as text.
    /// </summary>
    public static void WriteJournal(string path, IEnumerable<(string Code, string Name)> accounts, IEnumerable<string> propertyIds)
    {
        using var wb = new XLWorkbook();
        Finish(Sheet(wb, TemplateKind.Journal), TemplateKind.Journal);

        var ws = wb.Worksheets.Add(ListsSheet);
        ws.Cell(1, 1).Value = "Account code";
        ws.Cell(1, 2).Value = "Account name";
        ws.Cell(1, 4).Value = "Property";
        ws.Row(1).Style.Font.Bold = true;
        ws.Column(1).Style.NumberFormat.Format = "@";

        var row = 2;
        foreach (var (code, name) in accounts) { ws.Cell(row, 1).Value = code; ws.Cell(row, 2).Value = name; row++; }
        // The property list restarts at row 2 so it sits beside the accounts in column 4, with
        // column 3 left empty as a gap.
        row = 2;
        foreach (var pid in propertyIds) { ws.Cell(row, 4).Value = pid; row++; }
        ws.Columns().AdjustToContents();
        wb.SaveAs(path);
        CodesAreText(path,
            new Rx.Block(JournalSheet, CodeColumn),
            new Rx.Block(ListsSheet, CodeColumn),
            new Rx.Block(ListsSheet, Rx.WholeColumn(4)));
    }

    static void CodesAreText(string path, params Rx.Block[] blocks) => Rx.Ignore(path, blocks);

    static IXLWorksheet Sheet(XLWorkbook wb, TemplateKind kind)
    {
        var ws = wb.Worksheets.Add(SheetOf(kind));
        var columns = ColumnsOf(kind);
        for (var c = 0; c < columns.Count; c++) ws.Cell(1, c + 1).Value = columns[c];
        ws.Row(1).Style.Font.Bold = true;
        ws.SheetView.FreezeRows(1);
        // Set before any code is written so the cells are created as text and a leading zero
        // survives.
        ws.Column(1).Style.NumberFormat.Format = "@";
        return ws;
    }

    static void Finish(IXLWorksheet ws, TemplateKind kind)
    {
        var columns = ColumnsOf(kind);
        // The amounts are always the last two columns, so Finish and Read locate debit and credit
        // from the column count: 3 and 4 for opening, 5 and 6 for journal.
        ws.Column(columns.Count - 1).Style.NumberFormat.Format = "#,##0.00";
        ws.Column(columns.Count).Style.NumberFormat.Format = "#,##0.00";
        ws.Columns().AdjustToContents();
        ws.Column(columns.Count - 1).Width = 16;
        ws.Column(columns.Count).Width = 16;
    }

    /// <summary>The most refusals named in the line shown when nothing was imported.</summary>
    public const int RefusalsShown = 5;

    /// <summary>
    /// Reads the codes, the property and description and the two amounts from a filled template.
    /// Only the template's sheet and columns are read.
    /// </summary>
    public static TemplateRead Read(string path, TemplateKind kind)
    {
        var lines = new List<TemplateLine>();
        var refusals = new List<string>();
        var sheetName = SheetOf(kind);
        var want = ColumnsOf(kind);
        var what = kind == TemplateKind.Opening ? "opening balances template" : "journal template";

        IXLWorkbook wb;
        try { wb = new XLWorkbook(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or InvalidOperationException or NotSupportedException or FormatException)
        {
            refusals.Add(Path.GetFileName(path) + " could not be read as a spreadsheet. If it is open in Excel, save and close it, then import again.");
            return new(lines, refusals);
        }
        // Disposes the workbook only after the open succeeded; the failure path above has nothing
        // to dispose.
        using (wb)
        {
            // Each refusal that returns here leaves lines empty, so the caller imports nothing
            // from this file.
            if (!wb.Worksheets.TryGetWorksheet(sheetName, out var ws))
            {
                refusals.Add($"{Path.GetFileName(path)} has no sheet named {sheetName}, so it is not GardeLia's {what}. Download the template and copy your lines into it.");
                return new(lines, refusals);
            }
            // Only the first columns are compared, trimmed and ignoring case, so extra columns to
            // the right of the template are allowed.
            var header = Enumerable.Range(1, want.Count).Select(c => ws.Cell(1, c).GetString().Trim()).ToList();
            if (!header.SequenceEqual(want, StringComparer.OrdinalIgnoreCase))
            {
                refusals.Add($"Row 1 of the {sheetName} sheet should read {string.Join(", ", want)}, so this is not GardeLia's {what}. Download the template and copy your lines into it.");
                return new(lines, refusals);
            }

            // LastRowUsed is null on a sheet with only blank cells; 1 then makes the loop read no
            // rows.
            var lastRow = ws.LastRowUsed()?.RowNumber() ?? 1;
            var debitCol = want.Count - 1;
            var creditCol = want.Count;
            for (var r = 2; r <= lastRow; r++)
            {
                var code = Text(ws.Cell(r, 1));
                var property = kind == TemplateKind.Journal ? Text(ws.Cell(r, 3)) : "";
                var description = kind == TemplateKind.Journal ? Text(ws.Cell(r, 4)) : "";
                var debitCell = ws.Cell(r, debitCol);
                var creditCell = ws.Cell(r, creditCol);

                // A row left entirely blank is skipped.
                var amountsAreEmpty = Text(debitCell).Length == 0 && Text(creditCell).Length == 0;
                // A journal row counts as empty only when code, property, description and both
                // amounts are all blank; any one of them keyed makes it a line to check.
                if (code.Length == 0 && description.Length == 0 && property.Length == 0 && amountsAreEmpty) continue;

                // In an opening list a row without amounts is an account left unkeyed.
                if (kind == TemplateKind.Opening && amountsAreEmpty) continue;

                var debit = Amount(debitCell, out var debitWhy);
                var credit = Amount(creditCell, out var creditWhy);
                if (debitWhy is not null) refusals.Add($"Row {r}: the debit {debitWhy}");
                if (creditWhy is not null) refusals.Add($"Row {r}: the credit {creditWhy}");
                // When either amount failed its refusal is already added above, so the row is
                // dropped without a second message.
                if (debit is not null && credit is not null)
                {
                    // A line carries one side or the other, not both and not neither.
                    if (debit.Value.IsZero == credit.Value.IsZero)
                        refusals.Add($"Row {r}: a line carries either a debit or a credit, not both and not neither.");
                    else
                        lines.Add(new(r, code, property, description, debit.Value, credit.Value));
                }
            }
        }
        return new(lines, refusals);
    }

    /// <summary>
    /// Runs a save into the spreadsheet a user names and turns an open or denied file into the
    /// sentence shown to the user; null when the save went through.
    /// </summary>
    public static string? Save(string path, Action write)
    {
        // Only open or denied files become a message; any other exception from write propagates to
        // the caller.
        try { write(); return null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "The template could not be saved as " + Path.GetFileName(path) + ". If a file of that name is open in Excel, close it, or choose another name.";
        }
    }

    /// <summary>
    /// The line shown when nothing was imported, naming the first refusals and counting the rest.
    /// </summary>
    public static string Refused(IReadOnlyList<string> refusals)
    {
        var shown = string.Join(" ", refusals.Take(RefusalsShown));
        // With 8 refusals, 5 are named and " And 3 more." is added; with 5 or fewer nothing is
        // added.
        var more = refusals.Count > RefusalsShown ? $" And {refusals.Count - RefusalsShown} more." : "";
        return "Nothing was imported. " + shown + more;
    }

    // A cell as trimmed text; whole numbers are written without decimals.
    static string Text(IXLCell cell)
    {
        var v = cell.Value;
        if (v.IsBlank) return "";
        // A whole number is written as a long so a code keyed as 980 reads back "980", not
        // "980.0"; at 1e15 and beyond, or with a fraction, the invariant double text is used.
        if (v.IsNumber) { var d = v.GetNumber(); return d == Math.Floor(d) && Math.Abs(d) < 1e15 ? ((long)d).ToString(System.Globalization.CultureInfo.InvariantCulture) : d.ToString(System.Globalization.CultureInfo.InvariantCulture); }
        if (!v.IsText) return cell.GetFormattedString().Trim();
        return v.GetText().Trim();
    }

    /// <summary>Blank is nought (the accountant leaves the side they are not keying). Returns null
    /// and the reason when the cell is not an amount.</summary>
    static Fils? Amount(IXLCell cell, out string? why)
    {
        why = null;
        var v = cell.Value;
        if (v.IsBlank) return Fils.Zero;
        if (v.IsError) { why = "holds a formula error."; return null; }
        decimal number;
        if (v.IsNumber)
        {
            // The cast throws OverflowException for a double beyond decimal's range, which becomes
            // a refusal here.
            try { number = (decimal)v.GetNumber(); }
            catch (OverflowException) { why = "is too large to be an amount."; return null; }
            if (number < 0) { why = Shown(number) + " is negative; put it in the other column."; return null; }
            // An amount with more than two decimals is refused rather than rounded.
            if (Decimal.Round(number, 2) != number) { why = number.ToString(System.Globalization.CultureInfo.InvariantCulture) + " has more than two decimals."; return null; }
            return Fils.FromMajor(number);
        }
        var text = Text(cell);
        // Text that trims to nothing counts as blank, so a cell holding only spaces is nought,
        // like an empty one.
        if (text.Length == 0) return Fils.Zero;
        // Text amounts go through the same parsing as keyed journal entries; null there means the
        // text is not an amount.
        var amount = JournalEntryVm.ParseAmount(text);
        if (amount is { } converted) return converted;
        why = "\"" + text + "\" is not an amount (a negative goes in the other column).";
        return null;
    }

    static string Shown(decimal d) => d.ToString("#,##0.00", System.Globalization.CultureInfo.InvariantCulture);
}
