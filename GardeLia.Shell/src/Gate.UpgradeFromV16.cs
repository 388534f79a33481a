using System.IO;
using GardeLia.Kernel;
using GardeLia.RealEstate;
using GardeLia.Statutory;

namespace GardeLia.Shell;

internal static partial class Gate
{
    // The upgrade from v16. v17 added the bank account's bank_name and
    // iban and the lease's stub_cash_rent_fils and stub_days. Open fixtures of
    // the v16 books of 1.0, one in a year closed and with two months closed,
    // and the VAT return 1.0 computed on it, and require
    //   - every table that v16 has keeps its rows, none changed and none added;
    //     the new bank columns are blank and the new lease columns 0 on every
    //     row they had;
    //   - a file with no year end setting reads as a December year end, and
    //     every lease it had reads with no part month;
    //   - the demo's closed months are still 2025-04 and 2025-05, with the June
    //     year end close;
    //   - the VAT return built now is the one 1.0 computed.
    //
    // The second half: a 1.0 file that closed its year on 30 June has
    // no year end setting either, so Close the year and Settings must not close
    // it at a December year end the user never chose.
    private static void UpgradeFromV16(string folder)
    {
        Console.WriteLine();
        Console.WriteLine($"A v16 books file from 1.0 opens and upgrades to v{18} (D-295, D-320):");
        var inbox = Path.Combine(folder, "v16-upgrade");
        Directory.CreateDirectory(inbox);

        var demo = Fixture(inbox, "v16-demo.fixture", "v16-demo.books");
        var setup = Fixture(inbox, "v16-setup.fixture", "v16-setup.books");
        var vat = Fixture(inbox, "v16-demo.vat201.txt", "v16-demo.vat201.txt");
        Check("this build carries the two v16 fixtures and the VAT return 1.0 computed on the first",
            demo != null && setup != null && vat != null, "");
        if (demo == null || setup == null || vat == null) { return; }

        // ---- Both v16 files open, and each upgrades in place losing nothing.
        var files = new[]
        {
            (Path: demo, Book: "PCP", Says: "the demo books, a year closed and two months closed"),
            (Path: setup, Book: "UAT", Says: "books as setup makes them, registered for VAT"),
        };
        foreach (var v16 in files)
        {
            var before = RawTables(v16.Path);
            // A missing schema_info leaves si at its default, so the detail text falls back to "no
            // schema_info" rather than reading a row.
            var wasV16 = before.TryGetValue("schema_info", out var si)
                         && si.Row.SequenceEqual(new[] { "16" });
            Check($"{v16.Says}: the fixture is a v16 file before it is opened",
                wasV16, si.Row?.FirstOrDefault() ?? "no schema_info");

            int schema;
            try
            {
                // Opening is what upgrades the file in place. The using scope closes it before the
                // backup and the raw tables are read from disk.
                using var upgraded = BooksFile.Open(v16.Path, FixturePass);
                schema = upgraded.ReadSchemaVersion();
            }
            catch (Exception ex) { Check($"{v16.Says}: opens in this build", false, ex.GetType().Name + ": " + ex.Message); continue; }
            Check($"{v16.Says}: opens in this build and is upgraded in place to v{18}", schema == 18, $"v{schema}");

            // Exactly one backup must exist at this point. A second match would mean the upgrade
            // ran more than once or left an earlier backup behind.
            var premigrate = Directory.GetFiles(inbox, Path.GetFileNameWithoutExtension(v16.Path) + ".premigrate-v16-*");
            var backupPath = premigrate.FirstOrDefault();
            Check($"{v16.Says}: ...behind a backup of the v16 file taken first",
                premigrate.Length == 1 && RawTables(backupPath!)["schema_info"].Row.SequenceEqual(new[] { "16" }),
                string.Join(", ", premigrate.Select(Path.GetFileName)));

            // The rows compared here must equal the ones read before the upgrade, so this read
            // leaves out the added columns. The plain reads below are the ones that show them.
            var after = RawTables(v16.Path, before);
            // schema_info is left out because its row is meant to change from 16 to 18.
            var changed = before.Keys.Where(t => t != "schema_info" && !after[t].Row.SequenceEqual(before[t].Row)).ToList();
            var added = after.Keys.Except(before.Keys).ToList();
            Check($"{v16.Says}: ...and keeps every row of every table, {before.Where(kv => kv.Key != "schema_info").Sum(kv => kv.Value.Row.Count)} rows in {before.Count - 1} tables, none changed, no table added",
                changed.Count == 0 && added.Count == 0, "changed: " + string.Join(", ", changed) + "; added: " + string.Join(", ", added));

            var bankCols = after["bank_account"].Cols;
            Check($"{v16.Says}: ...the bank account gains bank_name and iban, blank on every account it had",
                bankCols.Except(before["bank_account"].Cols).OrderBy(c => c, StringComparer.Ordinal).SequenceEqual(new[] { "bank_name", "iban" })
                && RawTables(v16.Path)["bank_account"].Row.All(r => r.EndsWith("\x1f<null>\x1f<null>", StringComparison.Ordinal)),
                string.Join(",", bankCols));
            var leaseCols = after["lease"].Cols;
            Check($"{v16.Says}: ...the lease gains stub_days and stub_cash_rent_fils, 0 on every lease it had",
                leaseCols.Except(before["lease"].Cols).OrderBy(c => c, StringComparer.Ordinal).SequenceEqual(new[] { "stub_cash_rent_fils", "stub_days" })
                && RawTables(v16.Path)["lease"].Row.All(r => r.EndsWith("\x1f0\x1f0", StringComparison.Ordinal)),
                string.Join(",", leaseCols));

            // The leases the upgrade left at 0 read as whole months.
            using (var reopened = BooksFile.Open(v16.Path, FixturePass))
            {
                Check($"{v16.Says}: ...and reads as a December year end, which is what 1.0 closed at",
                    FinancialYear.EndMonthOf(reopened, v16.Book) == 12 && reopened.GetSetting(v16.Book, "fy_end_month") == null, "");
                Check($"{v16.Says}: ...and every lease it had reads with no part month, ending the day before its monthly anniversary",
                    reopened.GetLeases(v16.Book).All(l => l.StubDays == 0
                        && ReMasters.ToLease(l) is { Stub: null } lease
                        && lease.EndDate == lease.StartDate.AddMonths(lease.TotalMonths).AddDays(-1)),
                    $"{reopened.GetLeases(v16.Book).Count} leases");
            }
        }

        // ---- The year the demo closed on is the year it still opens on.
        using (var demoFile = BooksFile.Open(demo, FixturePass))
        {
            var june = new DateOnly(2025, 6, 30);
            var df = new DisplayFormat(new AppSettings());
            // This count is the baseline for both postings below. A refused post must leave it
            // unchanged, and an accepted one must add exactly two lines.
            var postedAfterUpgrade = demoFile.GetAllPostedLines().Count;
            Check("the upgraded demo keeps 1.0's closed months, April and May, and its June year-end close",
                demoFile.GetLockedPeriods("PCP").SequenceEqual(new[] { "2025-04", "2025-05" })
                && demoFile.GetJournalHeaders().Count(h => h.Item5 == "year_end_close" && h.Item4 == june) == 1, "");

            // The draft balances at 1 on each side, so the only reason to refuse it is its date
            // falling in closed May.
            var intoClosed = new JournalDraft("D295-LOCK", new DateOnly(2025, 5, 15), new DateOnly(2025, 5, 15),
                "manual", null, "into a closed month",
                new[]
                {
                    new LineDraft("PCP", "1150", "PCP-01", Fils.FromMajor(1), Fils.Zero, "in"),
                    new LineDraft("PCP", "1100", "__UNALLOCATED__", Fils.Zero, Fils.FromMajor(1), "out"),
                }, null);
            string? refusedClosed = null;
            try { new PostingEngine(demoFile).Post(intoClosed); } catch (PostingException ex) { refusedClosed = ex.Message; }
            Check("...a closed month still refuses a posting after the upgrade, posting nothing",
                refusedClosed != null && demoFile.GetAllPostedLines().Count == postedAfterUpgrade, refusedClosed ?? "it posted");
            string? openAccepted = null;
            // Only the document number and dates change, so a refusal here would not be caused by
            // the month.
            try { new PostingEngine(demoFile).Post(intoClosed with { DocNo = "D295-OPEN", DocDate = new DateOnly(2025, 7, 15), PostingDate = new DateOnly(2025, 7, 15) }); }
            catch (PostingException ex) { openAccepted = ex.Message; }
            Check("...and the same entry in an open month posts, so the refusal was the closed month's",
                openAccepted == null && demoFile.GetAllPostedLines().Count == postedAfterUpgrade + 2, openAccepted ?? "");

            var offer = new YearCloseVm(demoFile, "PCP", june, df);
            // With the June close already posted and no December year end reached, there is
            // nothing to offer. The message must name 31 December 2025 in the display format.
            Check("...Close the year offers no December year end yet and says when the first ends, under Financial year",
                offer.Choices.Count == 0 && (offer.NothingToChoose ?? "").Contains(df.Date(new DateOnly(2025, 12, 31)), StringComparison.Ordinal), offer.NothingToChoose ?? "");

            // Settings' Year ends control, on the books the upgrade left open:
            // the warning names 1.0's June close.
            var settings = new SettingsVm();
            // The settings file lives in the test folder, so the user's own settings are neither
            // read nor written.
            settings.Load(Path.Combine(inbox, "settings.json"));
            settings.ReadBooksState(demoFile, "PCP");
            Check("...and Settings warns that 1.0's June close stays where it is, naming it and how to close at the new year end",
                (settings.YearEndWarning ?? "").Contains("CLOSE-2025", StringComparison.Ordinal)
                && (settings.YearEndWarning ?? "").Contains("reverse that close first", StringComparison.Ordinal), settings.YearEndWarning ?? "no warning");

            // The explicit answer: 30 June back. The year closes on 30 June,
            // and the warning clears.
            settings.SetYearEndMonth(6);
            // The year close is rebuilt after the change, because the earlier one was built on the
            // December default.
            var chosen = new YearCloseVm(demoFile, "PCP", june, df);
            Check("...choosing June brings 30 June back as the year end and clears the warning",
                chosen.Choices.SequenceEqual(new[] { june }) && settings.YearEndWarning == null, string.Join(", ", chosen.Choices));
        }

        // ---- The VAT return a 1.0 file computed is the one built now,
        //      over two quarters and the year, and a June year end changes no
        //      box of it.
        var vatCopy = Fixture(inbox, "v16-demo.fixture", "v16-vat.books");
        using (var v16Vat = BooksFile.Open(vatCopy, FixturePass))
        {
            string Vat201Lines()
            {
                var lines = new List<string>();
                // Two quarters and the whole calendar year are built in a fixed order. Each box
                // becomes one line in the layout of the stored 1.0 return.
                foreach (var (from, to) in new[] { ("2025-01-01", "2025-03-31"), ("2025-04-01", "2025-06-30"), ("2025-01-01", "2025-12-31") })
                    foreach (var box in Vat201Builder.Build(v16Vat, "PCP", DateOnly.Parse(from), DateOnly.Parse(to), "2300", "2310").Boxes)
                        lines.Add($"{from}|{to}|{box.Id}|{box.Amount.Value}|{box.Vat.Value}");
                // A trailing newline is added so the text matches the stored file line for line.
                return string.Join("\n", lines) + "\n";
            }

            // CRLF is normalised so a checkout that rewrites line endings still compares equal.
            var expected = File.ReadAllText(vat).Replace("\r\n", "\n");
            var actual = Vat201Lines();
            Check("the VAT return on the upgraded calendar-year file is the one 1.0 computed, box for box, over three periods (D-62)",
                actual == expected && expected.Split('\n').Length > 40, $"{actual.Split('\n').Length - 1} boxes against {expected.Split('\n').Length - 1}");

            // The VAT boxes are rebuilt after this setting change, and they must still match the
            // 1.0 text exactly.
            FinancialYear.SetEndMonth(v16Vat, "PCP", 6);
            Check("...and a June year end changes no box of it", Vat201Lines() == expected, "");
        }
    }
}
