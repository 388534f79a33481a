using System.Globalization;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace GardeLia.Rendering;

// Report and tax invoice exports (PDF and PNG).
// The tax invoice carries:
//   "TAX INVOICE" title (English and Arabic)
//   invoice number and date, supplier name and TRN, customer name and TRN ("-" when unregistered),
//   emirate of supply, description, net amount AED, VAT, total
//
// Fonts:
//   Every embedded .ttf resource is registered on first use. The SemiBold figure font is also
//   registered under its own family name and must be present.
public static class PdfExports
{
    public const string ArabicFont = "Noto Naskh Arabic";
    public const string FigureFont = "IBM Plex Mono";
    public const string FigureFontEmphasis = "IBM Plex Mono SemiBold";
    private const string EmphasisFontResource = "IBMPlexMono-SemiBold.ttf";

    // Outside the print layer so PNG and PDF exports take the same fallback.
    public static readonly string[] TotalFigureFamilies = { FigureFontEmphasis, FigureFont };

    // Stroke widths, in points, of the rules above and below a total row.
    public const float TotalRuleAbove = 1.5f;
    public const float TotalRuleBelow = 2.0f;

    // Smaller cell padding for report exports (tighter financial statements).
    public const float ReportCellPadding = 4.0f;

    // Compact cell padding for the invoice summary table.
    public const float InvoiceCellPadding = 3.0f;

    // Teal #0E6E6B for header fill and accent rules.
    private static readonly string HeaderFill = "#0E6E6B";
    private static readonly string SectionFill = "#E6EEF4";
    private static readonly string AccentRule = "#0E6E6B";
    private static readonly string OnAccent = "#FFFFFF";

    private static readonly object InitLock = new();
    private static bool _initialised;

    internal static void EnsureFonts()
    {
        EnsureInitialised();
    }

    private static void EnsureInitialised()
    {
        // Double-checked lock. The flag is set only after every font registered, so if the
        // SemiBold font is missing the throw leaves it false and every later export throws again,
        // rather than rendering with the wrong weight.
        if (_initialised)
        {
            return;
        }
        lock (InitLock)
        {
            if (_initialised)
            {
                return;
            }
            // Setting the licence here, inside the lock, means it is in place before any document
            // built by this class is generated.
            QuestPDF.Settings.License = LicenseType.Professional;
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            bool emphasisRegistered = false;
            foreach (var resName in assembly.GetManifestResourceNames()
                .Where(n => n.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)))
            {
                using var stream = assembly.GetManifestResourceStream(resName)
                    ?? throw new InvalidOperationException($"embedded font missing: {resName}");
                // EndsWith matches the file name at the end of the resource's full dotted name,
                // whatever namespace prefix the resource carries.
                if (resName.EndsWith(EmphasisFontResource, StringComparison.OrdinalIgnoreCase))
                {
                    // Register under a distinct family name so total-row figures render in SemiBold
                    // while the body resolves IBM Plex Mono Regular unchanged.
                    FontManager.RegisterFontWithCustomName(FigureFontEmphasis, stream);
                    // This font is registered twice, once under the custom family and once under
                    // its own family. A fresh stream is opened for the second registration instead
                    // of reusing the first.
                    using var stream2 = assembly.GetManifestResourceStream(resName)
                        ?? throw new InvalidOperationException($"embedded font missing: {resName}");
                    FontManager.RegisterFont(stream2);
                    emphasisRegistered = true;
                    // Skips the general registration below so this resource is not registered a
                    // third time.
                    continue;
                }
                FontManager.RegisterFont(stream);
            }

            // Probe IBM Plex Mono SemiBold: if only Regular was embedded, total figures must not
            // silently collapse to Regular weight; fail the export and report it.
            if (!emphasisRegistered)
            {
                throw new InvalidOperationException(
                    $"embedded font missing: {EmphasisFontResource}");
            }

            _initialised = true;
        }
    }

    // Edge-positioned rule cell for the total row: thicker stroke without inflating padding beyond body rows.
    private static IContainer RuledOnEdge(IContainer cell, float above, float below, Color colour)
    {
        // A width of zero or less adds no edge. With both edges off, no colour is applied and the
        // container comes back as it was.
        IContainer c = cell;
        if (above > 0)
        {
            c = c.BorderTop(above);
        }
        if (below > 0)
        {
            c = c.BorderBottom(below);
        }
        if (above <= 0 && below <= 0)
        {
            return c;
        }
        return c.BorderColor(colour);
    }

    // Thousands-separated, two-decimal money as a string; non-numeric passes through unchanged.
    private static string Money(string raw) => decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var v)
        ? v.ToString("#,##0.00", CultureInfo.InvariantCulture)
        : raw;

    // Assemble the Report document (header, table, notes, footer). numericCols are right-aligned,
    // money-formatted columns; lastRowIsTotal bolds and rules the final row; notes render as a
    // left-bordered block under the table; non-fitting rows repeat the header on continuation pages.
    private static IDocument BuildReport(
        string title,
        string[] headers,
        IReadOnlyList<string[]> rows,
        int[]? numericCols,
        bool lastRowIsTotal,
        IReadOnlyList<ReportNote>? notes = null,
        string? entityName = null)
    {
        EnsureInitialised();
        var numeric = numericCols ?? Array.Empty<int>();
        // More than six columns switch the page to A4 landscape.
        var landscape = headers.Length > 6;

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(landscape ? PageSizes.A4.Landscape() : PageSizes.A4);
                page.Margin(1.4f, Unit.Centimetre);
                // Report body at 9 pt, one step below the invoice's 10 pt.
                page.DefaultTextStyle(t => t.FontSize(9).FontFamily(ArabicFont));

                // Teal fill with white text for the title; optional entity name beneath it,
                // then the generation timestamp.
                page.Header().Column(h =>
                {
                    h.Item()
                        .Background(HeaderFill)
                        .Padding(7)
                        .Text(title)
                        .FontSize(13)
                        .Bold()
                        .FontColor(OnAccent);
                    if (!string.IsNullOrWhiteSpace(entityName))
                    {
                        h.Item()
                            .PaddingTop(4)
                            .Text(entityName)
                            .FontSize(10)
                            .Bold();
                    }
                    h.Item()
                        .PaddingTop(3)
                        .Text($"GardeLia · generated {DateTime.Now:yyyy-MM-dd HH:mm}")
                        .FontSize(7)
                        .FontColor(Colors.Grey.Darken1);
                });

                // Content is padded 8 pt vertically.
                page.Content().PaddingVertical(8).Column(content =>
                {
                    content.Item().Table(t =>
                    {
                        // Numeric columns are narrower than text columns.
                        t.ColumnsDefinition(c =>
                        {
                            foreach (var i in Enumerable.Range(0, headers.Length))
                            {
                                // Widths are relative, so numeric columns take 1.1 parts and text
                                // columns take 1.6. For example, two text columns and one numeric
                                // column split the width 1.6 : 1.6 : 1.1.
                                c.RelativeColumn(numeric.Contains(i) ? 1.1f : 1.6f);
                            }
                        });
                        // The table header repeats at the top of every continuation page.
                        t.Header(h =>
                        {
                            for (int i = 0; i < headers.Length; i++)
                            {
                                var cell = h.Cell().Background(HeaderFill).Padding(ReportCellPadding)
                                    .Text(headers[i]).Bold().FontColor(OnAccent).FontSize(8.5f);
                                if (numeric.Contains(i))
                                {
                                    cell.AlignRight();
                                }
                            }
                        });
                        for (int r = 0; r < rows.Count; r++)
                        {
                            // With a single row, that row is the total. With no rows, there is no
                            // total and only the header renders.
                            bool isTotal = lastRowIsTotal && r == rows.Count - 1;
                            // Each row must have at least headers.Length entries, or rows[r][i]
                            // throws. Extra entries are ignored.
                            for (int i = 0; i < headers.Length; i++)
                            {
                                // Total row gets ruled top and bottom edges so the eye reads it
                                // as one line, while body rows stay tight at ReportCellPadding
                                // (4 pt) and carry alternating light fill instead of rules.
                                IContainer cell = isTotal
                                    ? RuledOnEdge(
                                            t.Cell(),
                                            TotalRuleAbove,
                                            TotalRuleBelow,
                                            AccentRule)
                                        .Padding(ReportCellPadding)
                                    : t.Cell().Padding(ReportCellPadding);
                                // Every second body row carries the tint; the total row is never tinted.
                                if (!isTotal && r % 2 == 1)
                                {
                                    cell = cell.Background(SectionFill);
                                }
                                bool rightAlign = numeric.Contains(i);
                                // Only numeric columns are reformatted. Text columns show the raw
                                // string.
                                var text = rightAlign ? Money(rows[r][i]) : rows[r][i];
                                var tb = cell.Text(text);
                                if (rightAlign)
                                {
                                    // Body figures in Regular; the total row's figures carry
                                    // SemiBold weight so the line reads as a detached total.
                                    if (isTotal)
                                    {
                                        // The family list falls back to Regular if SemiBold does
                                        // not resolve. SemiBold() still requests the heavier
                                        // weight.
                                        tb
                                            .FontFamily(TotalFigureFamilies)
                                            .SemiBold();
                                    }
                                    else
                                    {
                                        tb.FontFamily(FigureFont);
                                    }
                                    tb.AlignRight();
                                }
                                else if (isTotal)
                                {
                                    // Total-row label column is bold.
                                    tb.Bold();
                                }
                            }
                        }
                    });

                    // A null or empty list adds no note blocks.
                    if (notes is { Count: > 0 })
                    {
                        foreach (var note in notes)
                        {
                            content.Item()
                                .PaddingTop(10)
                                .BorderLeft(3)
                                .BorderColor(AccentRule)
                                .Background(SectionFill)
                                .Padding(7)
                                .Column(nc =>
                                {
                                    nc.Item().Text(note.Title).Bold().FontSize(9);
                                    nc.Item().PaddingTop(2).Text(note.Detail).FontSize(8.5f);
                                });
                        }
                    }
                });

                // Page numbering is "n of total", counted after layout.
                page.Footer().AlignCenter().Text(x =>
                {
                    x.DefaultTextStyle(s => s.FontSize(7).FontColor(Colors.Grey.Darken1));
                    x.CurrentPageNumber();
                    x.Span(" of ");
                    x.TotalPages();
                });
            });
        });
    }

    // Write the Report document to an A4 PDF (landscape when there are more than 6 columns).
    public static void Report(string path, string title, string[] headers, IReadOnlyList<string[]> rows, int[]? numericCols = null, bool lastRowIsTotal = false, IReadOnlyList<ReportNote>? notes = null, string? entityName = null)
    {
        BuildReport(title, headers, rows, numericCols, lastRowIsTotal, notes, entityName).GeneratePdf(path);
    }

    // Rasterise a Report to PNG at 150 DPI. Every page is written to pngPath, so multi-page
    // output keeps only the last page; use ReportPngPages to place each page separately.
    public static void ReportPng(
        string pngPath,
        string title,
        string[] headers,
        IReadOnlyList<string[]> rows,
        int[]? numericCols = null,
        bool lastRowIsTotal = false,
        IReadOnlyList<ReportNote>? notes = null)
    {
        // The same path is returned for every index, so each page overwrites the one before it.
        // This variant also passes no entity name.
        ReportPngPages(
            _ => pngPath,
            title,
            headers,
            rows,
            numericCols,
            lastRowIsTotal,
            notes);
    }

    // Page-aware variant: pathForPage receives each zero-based index and owns where that
    // page's PNG lands, so no page is ever overwritten; returns the total page count.
    public static int ReportPngPages(
        Func<int, string> pathForPage,
        string title,
        string[] headers,
        IReadOnlyList<string[]> rows,
        int[]? numericCols = null,
        bool lastRowIsTotal = false,
        IReadOnlyList<ReportNote>? notes = null)
    {
        // The count is taken from the highest index seen. If no image were produced, it stays 0.
        var pages = 0;
        // The entity name is always omitted from PNG pages.
        BuildReport(title, headers, rows, numericCols, lastRowIsTotal, notes, null).GenerateImages(i =>
        {
            pages = i + 1;
            return pathForPage(i);
        }, new ImageGenerationSettings { RasterDpi = 150 });
        return pages;
    }

    // Write the invoice as an A4 PDF into dir, named by invoice number; print settings
    // come from BuildInvoice, shared with the PNG export below.
    public static void Invoice(InvoiceDoc inv, string dir) =>
        BuildInvoice(inv).GeneratePdf(Path.Combine(dir, $"invoice-{inv.InvoiceNo}.pdf"));

    // Rasterise the invoice to PNG at 150 DPI at pngPath, using the same print settings.
    public static void InvoicePng(InvoiceDoc inv, string pngPath) =>
        BuildInvoice(inv).GenerateImages(_ => pngPath, new ImageGenerationSettings { RasterDpi = 150 });

    // Assemble the invoice document: bilingual title header, the FTA-required fields laid out as a
    // three-column table (English label, value, Arabic label), and a product footer.
    private static IDocument BuildInvoice(InvoiceDoc inv)
    {
        EnsureInitialised();

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(1.8f, Unit.Centimetre);
                page.DefaultTextStyle(t => t.FontSize(10).FontFamily(ArabicFont));

                page.Header().Row(r =>
                {
                    r.RelativeItem().Text("TAX INVOICE").FontSize(16).Bold().FontColor(HeaderFill);
                    r.RelativeItem().AlignRight().Text("فاتورة ضريبية").FontSize(16).Bold().FontColor(HeaderFill);
                });

                page.Content().PaddingTop(14).Column(col =>
                {
                    col.Item().Table(t =>
                    {
                        t.ColumnsDefinition(c =>
                        {
                            // Three columns hold the English label, the value, and the Arabic
                            // label. The equal outer widths keep the two label columns balanced.
                            c.RelativeColumn(2.2f);
                            c.RelativeColumn(2.4f);
                            c.RelativeColumn(2.2f);
                        });
                        // The order of AddRow calls is the printed row order. Each call fills
                        // exactly three cells, left to right.
                        AddRow("Invoice number", inv.InvoiceNo, "رقم الفاتورة");
                        AddRow("Invoice date", inv.Date.ToString("yyyy-MM-dd"), "تاريخ الفاتورة");
                        AddRow("Supplier", inv.SupplierNameEn, "المورد");
                        // money: true here only selects the monospaced figure font. The TRN is
                        // passed raw, not through Money.
                        AddRow("Supplier TRN", inv.SupplierTrn, "الرقم الضريبي للمورد", money: true);
                        AddRow("Customer", inv.CustomerNameEn, "العميل");
                        // An unregistered customer shows "-" in the body font, not the figure
                        // font.
                        AddRow("Customer TRN", inv.CustomerTrn ?? "-", "الرقم الضريبي للعميل", money: inv.CustomerTrn != null);
                        AddRow("Emirate of supply", inv.Emirate, "إمارة التوريد");
                        AddRow("Description", inv.LineDescription, "الوصف", rule: true);
                        // The invariant culture keeps the decimal point a '.', which Money then
                        // parses back with the same culture.
                        AddRow("Net amount (AED)", Money(inv.Net.ToString(CultureInfo.InvariantCulture)), "المبلغ الصافي", money: true, rule: true);
                        AddRow("VAT 5% (AED)", Money(inv.Vat.ToString(CultureInfo.InvariantCulture)), "ضريبة القيمة المضافة", money: true);
                        // The total is recomputed from Net + Vat, not read from the invoice. For
                        // example, Net 1000 and Vat 50 print as "1,050.00". Vat itself is not
                        // recalculated from the 5% in the label.
                        AddRow("Total (AED)", Money((inv.Net + inv.Vat).ToString(CultureInfo.InvariantCulture)), "الإجمالي", money: true, total: true);

                        // One bilingual invoice row: English label, value, Arabic equivalent.
                        // The Total row gets a thicker AccentRule line above (TotalRuleAbove = 1.5 pt)
                        // so it reads as a detached total rather than another body row.
                        void AddRow(string en, string val, string ar, bool money = false, bool total = false, bool rule = false)
                        {
                            // Each call creates a new table cell. Calling Cell() three times is
                            // what moves the row across the three columns.
                            IContainer Cell()
                            {
                                if (total)
                                {
                                    // The total row carries a rule above only. Unlike report
                                    // totals, there is no rule below.
                                    return RuledOnEdge(t.Cell(), TotalRuleAbove, 0, AccentRule).PaddingVertical(InvoiceCellPadding);
                                }
                                if (rule)
                                {
                                    // rule: true draws a 1 pt grey line above, separating the
                                    // description and amount groups.
                                    return RuledOnEdge(t.Cell(), 1, 0, Colors.Grey.Medium).PaddingVertical(InvoiceCellPadding);
                                }
                                return t.Cell().PaddingVertical(InvoiceCellPadding);
                            }

                            var enCell = Cell();
                            var mid = Cell();
                            var arCell = Cell();

                            var enText = enCell.Text(en);
                            if (total)
                            {
                                enText.Bold();
                            }

                            // Values are right-aligned whether or not they are money.
                            var valText = mid.AlignRight().Text(val);
                            if (money)
                            {
                                // Body figures Regular; total row figures SemiBold so the sum visibly carries weight.
                                if (total)
                                {
                                    valText.FontFamily(TotalFigureFamilies).SemiBold();
                                }
                                else
                                {
                                    valText.FontFamily(FigureFont);
                                }
                            }
                            else if (total)
                            {
                                // A non-money value on a total row is bolded rather than switched
                                // to the figure font.
                                valText.Bold();
                            }

                            // Arabic labels are right-aligned so they sit against the outer edge
                            // of the table.
                            var arText = arCell.AlignRight().Text(ar);
                            if (total)
                            {
                                arText.Bold();
                            }
                        }
                    });
                });

                page.Footer().AlignCenter().Text("GardeLia").FontSize(7).FontColor(Colors.Grey.Darken1);
            });
        });
    }
}
