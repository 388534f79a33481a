/*
 * Builds a quarter of posted books, or empty books, runs reports through ReportRunner.Run into a
 * folder, and reads back the CSV, plain workbook, formatted workbook and PDF each one writes. The
 * checks cover totals, aging columns, CSV quoting, cell types under a foreign culture and page
 * counts. CsvRows and AssertPdfWithFonts do the reading back, and CsvRows also requires a UTF-8
 * byte-order mark. Later tests render an owner statement to PNG and an invoice to a workbook and
 * PDF, read a Markdown manual folder into chapters, search it, and save the shipped manual as a
 * PDF.
 */
using System.Globalization;
using System.Text;
using ClosedXML.Excel;
using GardeLia.RealEstate;
using GardeLia.Rendering;
using GardeLia.Shell;
using static GardeLia.Tests.TestBooks;

namespace GardeLia.Tests;

public class RenderingTests
{
    /// <summary>
    /// The report period is the first quarter of 2025, and To doubles as the as-at date that Run
    /// passes.
    /// </summary>
    private static readonly DateOnly From = D(2025, 1, 1), To = D(2025, 3, 31);
    /// <summary>
    /// The tenant name holds both a comma and double quotes, so CSV quoting and workbook cells can
    /// be checked on one value.
    /// </summary>
    private const string Tenant = "Northwind \"Design\", LLC";

    /// <summary>A quarter of posted books: a rent invoice part paid, two supplier bills of different
    /// ages, owner money in and out, and a prepayment and an asset posted with no register behind them.
    /// A lease with two cheques feeds the rent roll and the cheque register.</summary>
    private static TestBooks Quarter()
    {
        var t = Create();
        var lease = CommercialLease("L-1", new RentSegment(12, new Fils(1_000_000))) with { TenantName = Tenant };
        // The second cheque is dated 2025-04-01, after the quarter ends.
        t.AddLease(lease, QuarterCheque(lease, "CHQ-1", From, 3_000_000), QuarterCheque(lease, "CHQ-2", D(2025, 4, 1), 3_000_000));
        // This local helper lets each posting read as document, date, counterparty and lines; the
        // AR and AP aging rows carry these counterparty names.
        void Post(string doc, DateOnly on, string? who, params LineDraft[] lines) =>
            t.Engine.Post(Journal(doc, on, lines) with { CounterpartyName = who });
        // Amounts are in fils, a hundredth of the unit the reports print, so 3,150,000 becomes
        // 31500.00. After all seven postings the debit balances are 1200 21,500, 1100 11,800, 1900
        // 8,000, 1230 1,200, 5195 2,000 and 2310 100, which sum to 44,600.
        Post("INV-CHQ-1", D(2025, 2, 1), Tenant, Dr("1200", 3_150_000), Cr("4100", 3_000_000, tax: "SR"), Cr("2300", 150_000, tax: "SR"));
        Post("RCT-1", D(2025, 2, 15), Tenant, Dr("1100", 1_000_000), Cr("1200", 1_000_000));
        Post("BILL-1", D(2025, 3, 20), "Gulf Facilities LLC", Dr("5195", 200_000, tax: "SR"), Dr("2310", 10_000, tax: "SR"), Cr("2100", 210_000));
        // Dated 2025-01-20, this bill is 70 days old at 31 March, against 11 days for BILL-1, so
        // the AP aging puts the two in different columns.
        Post("FA-1", D(2025, 1, 20), "Office Outfitters LLC", Dr("1900", 800_000), Cr("2100", 800_000));
        Post("OWN-1", D(2025, 1, 10), null, Dr("1100", 500_000), Cr("2500", 500_000));
        Post("OWN-2", D(2025, 3, 5), null, Dr("2500", 200_000), Cr("1100", 200_000));
        Post("PRE-1", D(2025, 1, 5), null, Dr("1230", 120_000), Cr("1100", 120_000));
        return t;
    }

    /// <summary>Runs one report through the shell's entry point; returns the files it wrote.</summary>
    private static IReadOnlyList<string> Run(string report, BooksFile b, string dir) =>
        ReportRunner.Run(report, b, EntityId, To, From, To, dir);

    /// <summary>
    /// Pairs each report name that ReportRunner accepts with the file stem its outputs are written
    /// under.
    /// </summary>
    public static TheoryData<string, string> AllReports => new()
    {
        { "Trial balance", "trial-balance" }, { "Profit and loss", "profit-and-loss" }, { "Balance sheet", "balance-sheet" },
        { "Cash flow", "cash-flow" }, { "Owner statement", "owner-statement" }, { "Rent roll", "rent-roll" },
        { "PDC register", "pdc-register" }, { "AR aging", "ar-aging" }, { "AP aging", "ap-aging" },
        { "Fixed asset movement schedule", "asset-movement" }, { "Prepayment register", "prepayment-register" },
        { "VAT summary", "vat-summary" }, { "VAT 201 workings", "vat201-workings" },
    };

    private static void AssertPdfWithFonts(string path, bool figures = true)
    {
        // Latin-1 maps every byte to exactly one character, so the binary PDF can be searched as
        // text without decoding failures.
        var text = Encoding.Latin1.GetString(File.ReadAllBytes(path));
        Assert.StartsWith("%PDF-", text);
        // The end-of-file marker must fall within the last 64 characters. The Arabic font must
        // always be embedded, and the mono font must be too unless figures is false.
        Assert.Contains("%%EOF", text[^64..]);
        Assert.Contains("NotoNaskhArabic", text);
        if (figures) Assert.Contains("IBMPlexMono", text);
    }

    private static List<string[]> CsvRows(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // The UTF-8 byte-order mark must open the file before any rows are read.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        // Splitting on every comma ignores CSV quoting, so a row with a quoted comma is read raw
        // instead.
        return File.ReadAllLines(path).Select(l => l.Split(',')).ToList();
    }

    [Theory]
    [MemberData(nameof(AllReports))]
    public void EachReportWritesItsWorkbooksCsvAndPdf(string report, string stem)
    {
        using var t = Quarter();
        var dir = Directory.CreateDirectory(Path.Combine(t.Folder, "out")).FullName;

        var written = Run(report, t.Books, dir);

        // Superset lets a report write extra files, such as a notices CSV, beyond the four that
        // every report must write.
        Assert.Superset(new HashSet<string>([stem + ".csv", stem + ".pdf", stem + ".xlsx", stem + "-formatted.xlsx"]), written.ToHashSet());
        var csv = CsvRows(Path.Combine(dir, stem + ".csv"));
        Assert.True(csv.Count > 1, "the csv holds no rows");
        using (var wb = new XLWorkbook(Path.Combine(dir, stem + ".xlsx")))
            Assert.Equal(csv[0], wb.Worksheets.First().Tables.Single().HeadersRow().Cells().Select(c => c.GetString()));
        using (var wb = new XLWorkbook(Path.Combine(dir, stem + "-formatted.xlsx")))
            Assert.False(wb.Worksheets.First().Cell(1, 1).IsEmpty());
        AssertPdfWithFonts(Path.Combine(dir, stem + ".pdf"));
    }

    [Fact]
    public void NewBooksWithNothingPostedStillWriteEveryReport()
    {
        using var t = Create();
        var dir = Directory.CreateDirectory(Path.Combine(t.Folder, "out")).FullName;
        // Reports flagged OneFile are skipped. Each of the others writes into its own subfolder so
        // that file names cannot collide.
        foreach (var report in ReportRunner.All.Where(r => !r.OneFile))
        {
            var written = Run(report.Name, t.Books, Path.Combine(dir, report.Name));
            Assert.Contains(written, f => f.EndsWith(".pdf"));
            // Opening and disposing each workbook is the whole check, since ClosedXML throws on a
            // file it cannot read.
            foreach (var xlsx in written.Where(f => f.EndsWith(".xlsx"))) new XLWorkbook(Path.Combine(dir, report.Name, xlsx)).Dispose();
        }
    }

    [Fact]
    public void TheStatementsTotalsAddUp()
    {
        using var t = Quarter();
        var dir = t.Folder;

        Run("Trial balance", t.Books, dir);
        // The last row is the total: 44,600.00 on both sides, the debit balances traced in
        // Quarter.
        var total = CsvRows(Path.Combine(dir, "trial-balance.csv"))[^1];
        Assert.Equal(["TOTAL", "", "", "44600.00", "44600.00"], total);

        Run("Profit and loss", t.Books, dir);
        // Net profit is the 30,000.00 rent less the 2,000.00 of cost in 5195.
        Assert.Equal(["", "NET PROFIT", "", "28000.00"], CsvRows(Path.Combine(dir, "profit-and-loss.csv"))[^1]);

        Run("Balance sheet", t.Books, dir);
        var bs = CsvRows(Path.Combine(dir, "balance-sheet.csv"));
        // Total assets are 21,500 + 11,800 + 8,000 + 1,200 + 100 = 42,600. On the other side, 2300
        // 1,500, 2100 10,100 and 2500 3,000, plus the 28,000 profit, also make 42,600.
        Assert.Equal("42600.00", bs.Single(r => r[1] == "Total assets")[3]);
        Assert.Equal(["", "Total liabilities and equity", "", "42600.00"], bs[^1]);
    }

    [Fact]
    public void TheAgingPutsEachDebtInTheColumnOfItsAge()
    {
        using var t = Quarter();

        Run("AR aging", t.Books, t.Folder);
        Run("AP aging", t.Books, t.Folder);

        using var ar = new XLWorkbook(Path.Combine(t.Folder, "ar-aging.xlsx"));
        var sheet = ar.Worksheets.First();
        // Row 1 is the header, so the tenant is on row 2, and column 7 holds the row's total.
        Assert.Equal(Tenant, sheet.Cell(2, 1).GetString());
        Assert.Equal(21_500m, sheet.Cell(2, 4).GetValue<decimal>());   // 58 days: 31-60
        Assert.Equal(21_500m, sheet.Cell(2, 7).GetValue<decimal>());
        // Rows after the header are keyed by the counterparty name in their first column.
        var ap = CsvRows(Path.Combine(t.Folder, "ap-aging.csv")).Skip(1).ToDictionary(r => r[0]);
        // BILL-1, 11 days old, lands in the second amount column; FA-1, 70 days old, lands in the
        // fourth; the last column repeats each total.
        Assert.Equal(["Gulf Facilities LLC", "0.00", "2100.00", "0.00", "0.00", "0.00", "2100.00"], ap["Gulf Facilities LLC"]);
        Assert.Equal(["Office Outfitters LLC", "0.00", "0.00", "0.00", "8000.00", "0.00", "8000.00"], ap["Office Outfitters LLC"]);
    }

    [Fact]
    public void TheCsvQuotesANameWithACommaOrQuoteAndTheWorkbookKeepsItWhole()
    {
        using var t = Quarter();

        Run("Rent roll", t.Books, t.Folder);

        // The line is read raw because CsvRows would split inside the quoted name.
        var line = File.ReadAllLines(Path.Combine(t.Folder, "rent-roll.csv"))[1];
        // The name is wrapped in quotes with each inner quote doubled, as CSV requires for a field
        // that holds a comma or a quote.
        Assert.StartsWith("L-1,PCP-01,\"Northwind \"\"Design\"\", LLC\",", line);
        using var wb = new XLWorkbook(Path.Combine(t.Folder, "rent-roll.xlsx"));
        Assert.Equal(Tenant, wb.Worksheets.First().Cell(2, 3).GetString());
        // Column 8 holds the segment's 12 × 10,000.00 = 120,000.00.
        Assert.Equal(120_000m, wb.Worksheets.First().Cell(2, 8).GetValue<decimal>());
    }

    [Fact]
    public void MoneyIsANumberAndCodesStayTextWhateverTheMachinesCulture()
    {
        using var t = Quarter();
        // The culture changes only around the run and is put back in finally, so a failing run
        // cannot leave de-DE set for other tests.
        var was = CultureInfo.CurrentCulture;
        try
        {
            // A comma-decimal machine reads "31500.00" as 3,150,000 or not at all unless parsed invariantly.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            Run("Trial balance", t.Books, t.Folder);
        }
        finally { CultureInfo.CurrentCulture = was; }

        // Data starts on row 2 in the plain workbook and on row 4 in the formatted one, and each
        // has its Account header on the row above.
        foreach (var (file, first) in new[] { ("trial-balance.xlsx", 2), ("trial-balance-formatted.xlsx", 4) })
        {
            using var wb = new XLWorkbook(Path.Combine(t.Folder, file));
            var ws = wb.Worksheets.First();
            var row = ws.RowsUsed().First(r => r.Cell(1).GetString() == "1200");
            // Codes written under de-DE must still be text, and amounts must be real numbers
            // carrying the shared money format.
            Assert.Equal(XLDataType.Text, row.Cell(1).DataType);
            Assert.Equal(XLDataType.Number, row.Cell(4).DataType);
            Assert.Equal(21_500m, row.Cell(4).GetValue<decimal>());
            Assert.Equal(Exports.MoneyFormat, row.Cell(4).Style.NumberFormat.Format);
            Assert.Equal("Account", ws.Cell(first - 1, 1).GetString());
        }
    }

    [Fact]
    public void APrepaymentRegisterThatDoesNotTieSaysSoInItsNotices()
    {
        using var t = Quarter();

        Run("Prepayment register", t.Books, t.Folder);

        var pre = CsvRows(Path.Combine(t.Folder, "prepayment-register-notices.csv"));
        Assert.Equal("The register DOES NOT tie to prepaid expenses", pre[1][0]);
        using var wb = new XLWorkbook(Path.Combine(t.Folder, "prepayment-register-formatted.xlsx"));
        Assert.Contains(wb.Worksheets.First().CellsUsed(), c => c.GetString().Contains("DOES NOT tie"));
    }

    [Fact]
    public void TheTrialBalanceAtAClosedYearEndLeavesTheCloseOutAndSaysSo()
    {
        using var t = Quarter();
        var yearEnd = D(2025, 12, 31);
        // The close, dated 31 December, debits the 30,000 rent and credits the 2,000 cost and the
        // 28,000 difference to 3100.
        t.Engine.Post(new JournalDraft("YE-2025", yearEnd, yearEnd, "year_end_close", "2025", "Year-end close",
            [Dr("4100", 3_000_000), Cr("5195", 200_000), Cr("3100", 2_800_000)]));

        // The as-at date is the year end while the period stays the quarter.
        ReportRunner.Run("Trial balance", t.Books, EntityId, yearEnd, From, To, t.Folder);

        using var wb = new XLWorkbook(Path.Combine(t.Folder, "trial-balance-formatted.xlsx"));
        Assert.Equal("Trial Balance · as at 2025-12-31 (before the year-end close)", wb.Worksheets.First().Cell(1, 1).GetString());
        var income = CsvRows(Path.Combine(t.Folder, "trial-balance.csv")).Single(r => r[0] == "4100");
        // Column 4 is the credit column: 4100 still shows 30,000.00, not the zero the close
        // journal would leave.
        Assert.Equal("30000.00", income[4]);
    }

    [Fact]
    public void ALongReportRunsOverSeveralPages()
    {
        using var t = Create();
        var lease = CommercialLease("L-9", new RentSegment(120, new Fils(1_000_000)));
        // A cheque for each of 120 consecutive months from 2025-01-01 gives a register long enough
        // to need more than two pages.
        t.AddLease(lease, Enumerable.Range(0, 120).Select(m => QuarterCheque(lease, $"CHQ-{m:D3}", From.AddMonths(m), 1_000_000)).ToArray());

        Run("PDC register", t.Books, t.Folder);

        var pdf = Encoding.Latin1.GetString(File.ReadAllBytes(Path.Combine(t.Folder, "pdc-register.pdf")));
        // The \b after Page keeps /Type /Pages out of the count, so only page objects are counted.
        Assert.True(System.Text.RegularExpressions.Regex.Count(pdf, @"/Type\s*/Page\b") > 2);
        // One header line plus the 120 cheques gives 121 lines.
        Assert.Equal(121, File.ReadAllLines(Path.Combine(t.Folder, "pdc-register.csv")).Length);
    }

    [Fact]
    public void TheOwnerStatementPreviewIsAPng()
    {
        using var t = Quarter();
        var png = Path.Combine(t.Folder, "owner.png");

        Exports.OwnerStatementPng(Reports.OwnerStatementFor(t.Books, EntityId, ["1800", "2500"], From, To), png);

        // Only the PNG signature is checked: byte 0x89 followed by the letters P, N and G.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(png)[..4]);
    }

    [Fact]
    public void TheInvoiceIsWrittenAsAWorkbookAndAPdf()
    {
        var dir = Directory.CreateTempSubdirectory("gardelia-inv-").FullName;
        try
        {
            // A net of 3,000,000 fils and VAT of 150,000 fils are expected as 30,000, 1,500 and a
            // 31,500 total in rows 12 to 14.
            var inv = new InvoiceDoc("INV-CHQ-1", D(2025, 2, 1), "Pearl Crescent Properties LLC", "100000000000047",
                Tenant, null, "Dubai", "Office rent, February to April 2025", new Fils(3_000_000), new Fils(150_000));

            Exports.InvoiceDocument(inv, dir);

            using (var wb = new XLWorkbook(Path.Combine(dir, "invoice-INV-CHQ-1.xlsx")))
            {
                var ws = wb.Worksheet("Tax Invoice");
                // Row 8 shows a dash in place of a value, beside its Arabic label.
                Assert.Equal(("-", "الرقم الضريبي للعميل"), (ws.Cell(8, 2).GetString(), ws.Cell(8, 3).GetString()));
                Assert.Equal((30_000m, 1_500m, 31_500m),
                    (ws.Cell(12, 2).GetValue<decimal>(), ws.Cell(13, 2).GetValue<decimal>(), ws.Cell(14, 2).GetValue<decimal>()));
            }
            AssertPdfWithFonts(Path.Combine(dir, "invoice-INV-CHQ-1.pdf"));
        }
        finally { Directory.Delete(dir, true); }
    }

    // ---- The manual ----

    private static string ManualFolder()
    {
        // Makes a temporary folder holding a manual subfolder with two Markdown chapters; the
        // caller deletes it.
        var dir = Directory.CreateTempSubdirectory("gardelia-manual-").FullName;
        var manual = Directory.CreateDirectory(Path.Combine(dir, "manual")).FullName;
        File.WriteAllText(Path.Combine(manual, "01-start.md"), """
            # Getting started

            Open the **books file** and press `Ctrl+O` to begin.

            | Key | Does |
            |-----|:----:|
            | F5 | Reconciles the bank |

            - a bullet the manual cannot draw
            """);
        // Chapter two's text sits under a second-level heading, and search reports that heading
        // for hits within it.
        File.WriteAllText(Path.Combine(manual, "02-bank.md"), """
            # Banking

            ## Matching lines

            Each statement line is matched before you reconcile the month, so the cash agrees with the bank.
            """);
        return dir;
    }

    [Fact]
    public void AManualFolderIsReadIntoChapters()
    {
        var dir = ManualFolder();
        try
        {
            // Beside finds the manual folder inside the given one; the ! asserts that it was
            // found.
            var doc = ManualDoc.Beside(dir)!;

            // Each chapter is titled by its first heading, and the chapters come out in file
            // order, 01 before 02.
            Assert.Equal(["Getting started", "Banking"], doc.Chapters.Select(c => c.Title));
            var blocks = doc.Chapters[0].Blocks;
            Assert.Equal(new ManualHeading(1, "Getting started"), blocks[0]);
            var para = Assert.IsType<ManualParagraph>(blocks[1]);
            // Inline Markdown splits the paragraph into plain, bold and code spans.
            Assert.Equal([new("Open the "), new("books file", Bold: true), new(" and press "), new("Ctrl+O", Code: true), new(" to begin.")],
                para.Spans);
            var table = Assert.IsType<ManualTable>(blocks[2]);
            Assert.Equal(["Key", "Does"], table.Headers);
            Assert.Equal(["F5", "Reconciles the bank"], Assert.Single(table.Rows));
            // Each unsupported line is reported as the file name, the line number and the line's
            // text.
            Assert.Equal(["01-start.md:9: - a bullet the manual cannot draw"], doc.Unsupported);
            // Root has no manual folder inside it, so Beside returns null.
            Assert.Null(ManualDoc.Beside(doc.Root));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void SearchFindsPartOfAWordAcrossChaptersUnderItsHeading()
    {
        var dir = ManualFolder();
        try
        {
            var doc = ManualDoc.Beside(dir)!;

            // The query matches part of a word regardless of case, and 40 bounds the text of each
            // snippet.
            var hits = doc.Search("RECONCIL", 40);

            // Chapter 0 hits on "Reconciles" in its table, under the chapter title; chapter 1 hits
            // under its second-level heading.
            Assert.Equal([(0, "Getting started"), (1, "Matching lines")], hits.Select(h => (h.ChapterIndex, h.Heading)));
            var long1 = hits[1].Snippet;
            Assert.Contains("reconcile", long1);
            // A snippet cut from longer text carries an ellipsis at each end, so it is at most 40
            // characters plus two.
            Assert.True(long1.StartsWith('…') && long1.EndsWith('…') && long1.Length <= 42, long1);
            Assert.Empty(doc.Search("zzzquux", 40));
            // A query of only spaces finds nothing rather than every line.
            Assert.Empty(doc.Search("  ", 40));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void TheShippedManualReadsCleanlyAndSavesAsAPdf()
    {
        // The manual shipped beside the test binaries must parse into at least 12 chapters with no
        // unsupported lines.
        var doc = ManualDoc.Beside(AppContext.BaseDirectory);
        Assert.NotNull(doc);
        Assert.True(doc.Chapters.Count >= 12);
        Assert.Empty(doc.Unsupported);
        var path = Path.Combine(Directory.CreateTempSubdirectory("gardelia-manual-").FullName, "manual.pdf");
        try
        {
            ManualPdf.Save(doc, path, "1.0.0");

            // The manual is checked for the Arabic font only, not for the mono figures font.
            AssertPdfWithFonts(path, figures: false);
        }
        finally { Directory.Delete(Path.GetDirectoryName(path)!, true); }
    }
}
