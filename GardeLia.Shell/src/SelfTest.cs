using System.IO;
using System.Reflection;
using GardeLia.Kernel;
using GardeLia.RealEstate;
using GardeLia.Rendering;

namespace GardeLia.Shell;

/// <summary>
/// Self-test that runs outside the XAML window. It exercises the same libraries the
/// application uses, but it runs from the command line, so it can verify the things the
/// automated suite cannot: that the assemblies the build copies resolve and load under the
/// self-contained publish, that the encrypted books file arrives (SQLCipher native),
/// that the exports arrive (ClosedXML's native runtime and QuestPDF), and that a real
/// posting, report and export all run. It cannot check that the window shows a picture,
/// because that needs a window.
/// </summary>
static class SelfTest
{
    /// <summary>
    /// Counts are static and never reset, so running Run twice in one process adds the second run's
    /// results to the first.
    /// </summary>
    static int _passed;
    static int _failed;

    /// <summary>
    /// A failure is recorded and printed, and the run carries on, so one broken tier does not hide
    /// the others; detail is printed only when it is non-empty.
    /// </summary>
    static void Check(string what, bool ok, string detail = "")
    {
        if (ok)
        {
            _passed++;
            Console.WriteLine("  PASS  " + what);
            return;
        }
        _failed++;
        Console.WriteLine("  FAIL  " + what + (detail.Length > 0 ? "  [" + detail + "]" : ""));
    }

    public static int Run(string? outDir)
    {
        // With no directory given, each run writes to its own fresh temp folder, so runs never
        // share files.
        outDir ??= Path.Combine(Path.GetTempPath(), "gardelia-selftest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(outDir);
        // Location is empty for a single-file bundle, so this can print an empty path rather than
        // the fallback text.
        var asmDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "(unknown)";
        Console.WriteLine("GardeLia self-test");
        Console.WriteLine($"  running from: {asmDir}");
        Console.WriteLine($"  writing to:   {Path.GetFullPath(outDir)}");
        Console.WriteLine();
        // An exception stops every remaining check and returns 1 at once, and the pass count is
        // not printed.
        try
        {
            EncryptedFileAndReports(outDir);
            Fonts();
        }
        catch (Exception e)
        {
            Console.WriteLine($"  FAIL  self-test threw {e.GetType().Name}: {e.Message}");
            return 1;
        }

        Console.WriteLine();
        Console.WriteLine($"{_passed}/{_passed + _failed} self-test checks passed");
        // The exit code is 0 only when no check failed, so a script can test it directly.
        return _failed == 0 ? 0 : 1;
    }

    // The brand fonts ship as WPF resources and a surface draws with Archivo and
    // Noto Naskh through pack:// URIs. These check what that build promises: each
    // script draws, and every GCC currency mark this build offers can be drawn too.
    static void Fonts()
    {
        Console.WriteLine();
        Console.WriteLine("Brand fonts (WPF resources, resolved through pack://):");
        var cases = new (string Label, string Sample)[]
        {
            ("Latin body (Archivo)", "Trial balance"),
            ("Arabic (Noto Naskh)", "شركة"),
        };
        foreach (var (label, sample) in cases) Check(label + " draws its script", Surfaces.GlyphAvailable(sample));
        // The symbol must exist and also be drawable; a currency with no symbol counts as a
        // failure, not a skip.
        Check("every GCC currency mark this build offers can be drawn",
            new[] { "AED", "SAR", "KWD", "OMR" }.All(iso =>
            {
                var sym = DisplayFormat.SymbolFor(iso);
                return sym is not null && Surfaces.GlyphAvailable(sym);
            }));

        // And a real surface lays out and rasterises, with no window open.
        var vm = new HomeVm
        {
            EntityName = "Self Test LLC", EntityNameAr = "شركة الاختبار الذاتي",
            PeriodLabel = "as at 2025-01-01", CashText = "63,000.00", BooksBalance = true,
        };
        // This fixed name in the shared temp folder is used whatever outDir is, so two runs at
        // once would write over each other.
        var img = Path.Combine(Path.GetTempPath(), "gardelia-selftest-surface.png");
        Surfaces.RenderToPng(Surfaces.Home(vm, new ShellVm { BooksOpen = true }, null, null, null), img,
            width: 900, height: 400);
        // A size floor of 10000 bytes separates a drawn surface from a blank or near-empty image,
        // which would still exist on disk.
        Check("a surface lays out and rasterises with the packaged fonts",
            File.Exists(img) && new FileInfo(img).Length > 10000,
            File.Exists(img) ? $"{new FileInfo(img).Length} bytes" : "not written");
        // Cleanup is best effort; a failed delete must not turn a passed run into a thrown one.
        try { File.Delete(img); } catch { }
    }

    static void EncryptedFileAndReports(string outDir)
    {
        Console.WriteLine("Books file, reports and every export tier:");
        // Clear whatever a previous run left behind, otherwise a rerun fails on a file that
        // already exists.
        var freshPath = Path.Combine(outDir, "selftest.books");
        // Sidecar files are removed too, not just the main file, because leftovers from an earlier
        // run could break Create.
        foreach (var stale in BooksFile.SidecarPaths(freshPath)) if (File.Exists(stale)) File.Delete(stale);
        using (var books = BooksFile.Create(freshPath, "selftest-passphrase"))
        {
            // Reading the schema version only works once the passphrase has opened the file, so a
            // result of 18 shows encryption and schema set-up both worked.
            Check("an encrypted books file is created (SQLCipher native provider is present)",
                File.Exists(freshPath) && books.ReadSchemaVersion() == 18,
                $"v{books.ReadSchemaVersion()}");
            books.AddEntity(new Entity("ST", "Self Test LLC", "شركة الاختبار الذاتي", "AED", "100000000000003"));
            books.AddProperty(new Property("ST-P1", "ST", "Test Tower", "Dubai", 'C'));
            CoaTemplate.SeedInto(books, "ST");

            var eng = new PostingEngine(books, null, null);
            // The invoice balances: debit 6,300,000 equals credit 6,000,000 plus 300,000, and the
            // VAT is 5% of the income.
            eng.Post(new JournalDraft("INV-1", new DateOnly(2025, 1, 1), new DateOnly(2025, 1, 1),
                "rent_invoice", null, "Rent invoice",
                [
                    new LineDraft("ST", "1200", "ST-P1", new Fils(6_300_000), Fils.Zero, "Rent invoice", null, null),
                    new LineDraft("ST", "4100", "ST-P1", Fils.Zero, new Fils(6_000_000), "Rental income", "SR", "Dubai"),
                    new LineDraft("ST", "2300", "ST-P1", Fils.Zero, new Fils(300_000), "Output VAT 5%", "SR", "Dubai"),
                ], "Falcon Trading DMCC"));

            var tb = Reports.TrialBalanceFor(books, "ST");
            Check("the posting engine runs and the trial balance balances", tb.Balances, $"{tb.TotalDebit} vs {tb.TotalCredit}");
            // Assets less liabilities and equity should net to zero when the books balance.
            Check("the balance sheet balances", Reports.StatementNet(Reports.BalanceSheet(books, "ST")).IsZero);

            Exports.TrialBalance(books, "ST", outDir);
            Check("xlsx and CSV tiers write", File.Exists(Path.Combine(outDir, "trial-balance.xlsx")) && File.Exists(Path.Combine(outDir, "trial-balance.csv")));

            PdfExports.Invoice(new InvoiceDoc("INV-1", new DateOnly(2025, 1, 1), "Self Test LLC", "100000000000003",
                "Falcon Trading DMCC", "100000000000019", "Dubai", "Commercial rent Q1", new Fils(6_000_000), new Fils(300_000)), outDir);
            // This takes the first PDF in the folder, so a PDF already in a reused outDir could be
            // checked instead of the new one.
            var pdf = Directory.GetFiles(outDir, "*.pdf").FirstOrDefault();
            Check("the PDF tier renders (QuestPDF native binaries are staged for this architecture)",
                pdf is not null && new FileInfo(pdf).Length > 4096,
                pdf is null ? "no pdf produced" : $"{new FileInfo(pdf).Length} bytes");

            // A PDF that embeds no font would pass every check above, so this one
            // looks for the embedded font data itself.
            if (pdf is not null)
            {
                var bytes = File.ReadAllBytes(pdf);
                // Latin1 maps each byte to exactly one char, so ASCII keys in the binary PDF can
                // be searched as text.
                Check("the PDF embeds a font subset rather than referencing a host font",
                    System.Text.Encoding.Latin1.GetString(bytes).Contains("FontFile", StringComparison.Ordinal));
            }
        }
        // The file is closed by the end of the using block, so its sidecars can now be deleted.
        foreach (var stale in BooksFile.SidecarPaths(freshPath)) if (File.Exists(stale)) File.Delete(stale);
    }
}
