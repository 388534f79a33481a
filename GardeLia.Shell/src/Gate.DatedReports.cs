using System.IO;

namespace GardeLia.Shell;

/// <summary>A gate has no xUnit project, so it prints a criterion and whether it held.</summary>
internal static partial class Gate
{
    private static GardeLia.RealEstate.ChargeTerms? Resolved(Func<GardeLia.RealEstate.ChargeTerms?> resolve)
    {
        // A PostingException from the resolver becomes null, so callers treat a refused charge
        // like an absent one. Any other exception still propagates.
        try { return resolve(); }

        // A charge the kernel refuses to resolve reads as none.
        catch (GardeLia.Kernel.PostingException) { return null; }
    }

    /// <summary>
    /// One line per entity: its tax rates, then " | ", then its charge codes. This lets a gate
    /// print both in its detail text.
    /// </summary>
    private static string RatesOf(GardeLia.Kernel.BooksFile books, string entityId)
        => string.Join(", ", books.GetTaxRates(entityId).Select(r => $"{r.TaxCode} {r.RateBasisPoints}bp from {r.EffectiveFrom:yyyy-MM-dd}"))
            + " | " + string.Join(", ", books.GetChargeCodes(entityId).Select(c => $"{c.Code}={c.Treatment}"));
    /// <summary>
    /// A v1.1 criterion: the dated reports ask their dates, the demo's
    /// financial year closes and its reports still read, the year
    /// end is held in the books and set from Settings and setup,
    /// and the pooled account carries a bank name and a checked IBAN.
    /// </summary>
    private static void DatedReportsAndFinancialYear(string dir)
    {
        // Income sums as a debit-signed value, so a year of sales comes out negative. The trial
        // balance check below compares its credit-minus-debit sum against -before for this reason.
        long Income(IEnumerable<GardeLia.Kernel.StatementLineItem> rows)
            => rows.Where(r => r.Type == GardeLia.Kernel.AccountType.Income).Sum(r => r.DebitSignedBalance.Value);
        Console.WriteLine();
        Console.WriteLine("Dated reports, the financial year, bank name and IBAN (D-228(b), v1.1):");
        // A folder of its own, so the other gates' books are unchanged.
        var folder = Path.Combine(dir, "d228b");
        // The gate creates the folder if it is missing. BooksFile.Create then makes new books
        // inside it, apart from the other gates' files.
        Directory.CreateDirectory(folder);
        // The dated checks below expect the demo seed's PCP entity, its June year end and
        // BK-POOL-1.
        using var books = GardeLia.Kernel.BooksFile.Create(Path.Combine(folder, "demo.books"), ScalePass);
        DemoBooks.SeedDemoBooks(books);
        var trialBalance = ReportRunner.Find("Trial balance");
        var balanceSheet = ReportRunner.Find("Balance sheet");
        var profitAndLoss = ReportRunner.Find("Profit and loss");
        // A report missing from ReportRunner gives null Inputs, so the check fails rather than
        // throwing.
        var dated = trialBalance?.Inputs == ReportInputs.AsOf && balanceSheet?.Inputs == ReportInputs.AsOf
            && profitAndLoss?.Inputs == ReportInputs.Period;
        Check("Trial balance and Balance sheet ask one date; Profit and loss asks a period (2.1)", dated);

        // The P&L's export dialog opens on the financial year so far; the VAT
        // summary opens on its tax quarter.
        var narrow = new ExportDialogVm("Profit and loss",
            new DateOnly(2025, 10, 24), "yyyy-MM-dd", 6);
        // The last argument is the year-end month. With month 6 and 2025-10-24, the year so far
        // runs from 2025-07-01. With month 12 it runs from 2025-01-01.
        var byDefault = new ExportDialogVm("Profit and loss",
            new DateOnly(2025, 10, 24), "yyyy-MM-dd", 12);
        Check("...the P&L's period opens on the financial year so far: 1 July for a June year end, 1 January by default",
            narrow.FromText == "2025-07-01" && narrow.ToText == "2025-10-24"
            && byDefault.FromText == "2025-01-01",
            $"{narrow.FromText} to {narrow.ToText}; default {byDefault.FromText}");
        // The VAT quarter ignores the year end. 2025-10-24 with month 6 opens on 2025-07-01, and
        // 2025-08-24 with month 3 opens on 2025-04-01.
        Check("...and the VAT summary still opens on its tax quarter, whatever the year end",
            new ExportDialogVm("VAT summary", new DateOnly(2025, 10, 24), "yyyy-MM-dd", 6).FromText == "2025-07-01"
            && new ExportDialogVm("VAT summary", new DateOnly(2025, 8, 24), "yyyy-MM-dd", 3).FromText == "2025-04-01");
        // Closing the June year leaves that year's P&L income as it was.
        var before = Income(GardeLia.Kernel.Reports.ProfitAndLoss(books, "PCP",
            new DateOnly(2024, 7, 1), new DateOnly(2025, 6, 30)));
        // Income is read before the close, so the check after it can prove the closing journal
        // left the June year's P&L unchanged.
        var vm = new YearCloseVm(books, "PCP", new DateOnly(2025, 6, 30),
            new DisplayFormat(new AppSettings()));
        // && short-circuits, so Post runs only when Ask agreed. On failure, vm.Problem explains
        // why.
        var closed = vm.Ask() && vm.Post();
        Check("the demo's June year closes (the gate's own setup)", closed, vm.Problem ?? "");
        var after = Income(GardeLia.Kernel.Reports.ProfitAndLoss(books, "PCP",
            new DateOnly(2024, 7, 1), new DateOnly(2025, 6, 30)));
        // before != 0 guards against a seed with no income, which would make "unchanged" pass
        // trivially.
        Check("a closed year's P&L still shows its income, not nil (2.3)",
            before != 0 && after == before, $"{before} then {after}");
        // Three dates test the balance sheet on the closing date, just before it and after it.
        // Each must net to zero.
        Check("the balance sheet balances as at the year end, a day before it and a month after (2.2)",
            new[] { new DateOnly(2025, 6, 30), new DateOnly(2025, 6, 29), new DateOnly(2025, 7, 31) }.All(d
                => GardeLia.Kernel.Reports.StatementNet(GardeLia.Kernel.Reports.BalanceSheet(books, "PCP", d)).IsZero));
        // As at the closing date the trial balance reads before the close:
        // income still carries the year.
        var closedTb = GardeLia.Kernel.Reports.TrialBalanceFor(books, "PCP", new DateOnly(2025, 6, 30));
        // Debits equal to credits alone would not show the close is excluded. The income rows must
        // also still carry the full year.
        Check("the trial balance as at the closed year end reads before the close: income still carries the year (6.1)",
            closedTb.TotalDebit == closedTb.TotalCredit
            && closedTb.Rows.Where(r => r.Type == GardeLia.Kernel.AccountType.Income)
                .Sum(r => r.Credit.Value - r.Debit.Value) == -before,
            $"{closedTb.Rows.Where(r => r.Type == GardeLia.Kernel.AccountType.Income).Sum(r => r.Credit.Value - r.Debit.Value)} against {-before}");
        var outDir = Path.Combine(folder, "exports");
        // The from, to and as-at dates are all the closing date, so the trial balance reads as at
        // 2025-06-30.
        var four = ReportRunner.Run("Trial balance", books, "PCP", new DateOnly(2025, 6, 30),
            new DateOnly(2025, 6, 30), new DateOnly(2025, 6, 30), outDir);
        // Four output files are expected per run. Their names are printed when the count differs.
        Check("the dated trial balance writes its four files (2.1)", four.Count == 4,
            string.Join(", ", four.Select(Path.GetFileName)));
        // The heading names the date and, on a closing date, says it reads
        // before the close.
        var heading = GardeLia.Rendering.Exports.TrialBalanceTitle(books, new DateOnly(2025, 6, 30));
        // The exact heading, including the separator character, is compared ordinally.
        Check("...its heading carries the date and says it is before the year-end close (6.1)",
            heading == "Trial Balance · as at 2025-06-30 (before the year-end close)", heading);
        // On 2025-07-01 the June close lies in an earlier year, so the heading carries the date
        // alone.
        Check("...and a day later, with the close an earlier year's, the heading has no such words",
            GardeLia.Rendering.Exports.TrialBalanceTitle(books, new DateOnly(2025, 7, 1)) == "Trial Balance · as at 2025-07-01");
        // An entity with no stored choice, such as NOT-HERE, reads as month 12.
        Check("the demo's books carry a June year end; a book that never chose one reads as December (2.4)",
            GardeLia.Kernel.FinancialYear.EndMonthOf(books, "PCP") == 6
            && GardeLia.Kernel.FinancialYear.EndMonthOf(books, "NOT-HERE") == 12);
        // The year end is a Settings card, editable once the books are open;
        // a new end warns of the close it leaves where it is.
        var settings = new SettingsVm();
        // The settings file lives in this gate's folder, so the user's real settings are never
        // read or written.
        settings.Load(Path.Combine(folder, "settings.json"));
        // The Financial year card reads its state from the open books, so this must run before
        // Groups().
        settings.ReadBooksState(books, "PCP");
        var card = settings.Groups().FirstOrDefault(g => g.Name == "Financial year");
        Check("Settings' Financial year card is editable with books open and says the year end in words",
            card is { Kind: SettingsGroupKind.FinancialYear, IsEditable: true }
            && card.Value.StartsWith("Ends on 30 June", StringComparison.Ordinal), card?.Value ?? "no group");
        // At this point the last close, 30 June, matches the June year end, so no warning is
        // expected.
        Check("...with no warning while the last close sits on the chosen year end", settings.YearEndWarning == null,
            settings.YearEndWarning ?? "");
        // 6.3: changing the year-end month writes it to the books and moves
        // no journal.
        settings.SetYearEndMonth(12);
        // The warning must name the existing close, CLOSE-2025, and say no journal moves.
        Check("...choosing December writes it to the books, and warns that the June close stays where it is (6.3)",
            GardeLia.Kernel.FinancialYear.EndMonthOf(books, "PCP") == 12
            && (settings.YearEndWarning ?? "").Contains("CLOSE-2025", StringComparison.Ordinal)
            && (settings.YearEndWarning ?? "").Contains("moves no journal", StringComparison.Ordinal),
            settings.YearEndWarning ?? "no warning");
        // June is restored so the books end as seeded, with the close matching the year end again.
        settings.SetYearEndMonth(6);
        // Setup writes the year end it was given, in words like the rest of
        // its answers.
        var next = new FirstRunVm { EntityId = "FYE", NameEn = "Year End Test LLC",
            Password = "Ledger-42-gate", PasswordConfirm = "Ledger-42-gate",
            YearEndText = GardeLia.Kernel.FinancialYear.EndWords(3) };
        var nextPath = Path.Combine(folder, "setup.books");
        // A throwing setup is reported as a failed check rather than ending the gate.
        try
        {
            // The created books are disposed at the end of the try block.
            using var created = next.Create(nextPath);
            Check("setup writes the year end it was given to the new books (6.2)",
                GardeLia.Kernel.FinancialYear.EndMonthOf(created, "FYE") == 3,
                $"{GardeLia.Kernel.FinancialYear.EndMonthOf(created, "FYE")}");
        }
        catch (Exception ex) { Check("setup writes the year end it was given to the new books (6.2)", false, ex.GetType().Name + ": " + ex.Message); }
        // Setup preselects December and keeps it for an answer outside the
        // twelve months.
        var preselected = new FirstRunVm { YearEndText = "the thirteenth month" };
        Check("...setup preselects December, and an answer outside the twelve leaves it there",
            preselected.YearEndMonth == 12
            && preselected.YearEndText == GardeLia.Kernel.FinancialYear.EndWords(12));

        // --- the pooled account and the IBAN field ----------------------------

        var pooled = books.GetBankAccounts("PCP").Single(b => b.Id == "BK-POOL-1");
        // Cells must produce one value per column, with the IBAN last and shown in groups of four.
        var cells = GardeLia.Kernel.MasterCsv.Cells(GardeLia.Kernel.MasterKind.BankAccount, pooled);
        Check("the demo's pooled account carries its bank name and an IBAN that passes its check digits (2.6)",
            pooled is { BankName: "Demo Bank" } && pooled.Iban is { } saved
            && GardeLia.Kernel.Iban.Problem(saved) is null
            && cells.Count == GardeLia.Kernel.MasterCsv.Columns(GardeLia.Kernel.MasterKind.BankAccount).Count
            && cells[^1] == "AE32 9990 0000 1234 5678 901", string.Join(" | ", cells));
        // This is the same row as the pooled account with only the last two IBAN digits swapped.
        // The check digits then fail, which is the one refusal the check looks for.
        var editForm = GardeLia.Kernel.MasterCsv.Parse(GardeLia.Kernel.MasterKind.BankAccount, "PCP",
            GardeLia.Kernel.MasterCsv.OneRow(GardeLia.Kernel.MasterKind.BankAccount,
                [.. cells.Take(cells.Count - 1), "AE32 9990 0000 1234 5678 910"]));
        Check("...and the edit form refuses a mistyped IBAN by its check digits, writing nothing",
            !editForm.Accepted && editForm.Refusals.Any(r => r.Contains("check digits", StringComparison.Ordinal)),
            string.Join(" | ", editForm.Refusals));
        // Lower-case input is accepted, so Problem compares without regard to case.
        Check("...and each IBAN refusal names its fix: a short one says to check it against the statement, a bad start shows the shape",
            (GardeLia.Kernel.Iban.Problem("AE32 9990 0000 1234 5678 90") ?? "").Contains("Check it against the bank statement", StringComparison.Ordinal)
            && (GardeLia.Kernel.Iban.Problem("32AE 9990") ?? "").Contains("for example", StringComparison.Ordinal)
            && GardeLia.Kernel.Iban.Problem("ae32 9990 0000 1234 5678 901") is null,
            GardeLia.Kernel.Iban.Problem("AE32 9990 0000 1234 5678 90") ?? "accepted");

        // --- the v1.6 -> v1.7 upgrade -----------------------------------------

        UpgradeFromV16(folder);
    }

    /// <summary>
    /// An embedded fixture, written into the folder under the given name;
    /// null where the assembly carries no such fixture.
    /// </summary>
    private static string? Fixture(string folder, string name, string writeAs)
    {
        // The resource name is "GateFixtures." plus name. writeAs only chooses the file name on
        // disk.
        using var stream = typeof(Gate).Assembly.GetManifestResourceStream("GateFixtures." + name);
        // A missing fixture returns null before any file is created.
        if (stream is null) return null;
        var path = Path.Combine(folder, writeAs);
        // File.Create overwrites a file of the same name, so each run starts from the embedded
        // bytes.
        using var output = File.Create(path);
        stream.CopyTo(output);
        return path;
    }

    // --- the v1.7 encryption gate -----------------------------------------------

    /// <summary>
    /// Every row of every user table in the file at <paramref name="path"/>,
    /// opened read-only, with each table's own columns. Rows are sorted so two
    /// reads compare; where <paramref name="columnsOf"/> names a table's
    /// columns, only those are read.
    /// </summary>
    private static Dictionary<string, (List<string> Cols, List<string> Row)> RawTables(string path,
        IReadOnlyDictionary<string, (List<string> Cols, List<string> Row)>? columnsOf = null)
    {
        // Identifiers are double-quoted with embedded quotes doubled, so table or column names
        // with spaces or quotes still parse.
        static string Quoted(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

        // Opening read-only keeps a read from changing the file. With pooling off, disposing the
        // connection releases the file.
        var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly,
            Pooling = false,
        };
        using var connection = new Microsoft.Data.Sqlite.SqliteConnection(builder.ConnectionString);
        connection.Open();
        using (var key = connection.CreateCommand())
        {
            key.CommandText = "PRAGMA key = 'd295-v16-fixture';";
            key.ExecuteNonQuery();
        }
        var tables = new List<string>();
        using (var list = connection.CreateCommand())
        {
            // Internal sqlite_ tables are excluded. Ordering by name keeps the table list stable
            // between reads.
            list.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%' ORDER BY name;";
            using var reader = list.ExecuteReader();
            while (reader.Read()) tables.Add(reader.GetString(0));
        }
        var result = new Dictionary<string, (List<string> Cols, List<string> Row)>(StringComparer.Ordinal);
        foreach (var table in tables)
        {
            var columns = new List<string>();
            using (var info = connection.CreateCommand())
            {
                info.CommandText = "SELECT name FROM pragma_table_info($table) ORDER BY cid;";
                info.Parameters.AddWithValue("$table", table);
                using var reader = info.ExecuteReader();
                while (reader.Read()) columns.Add(reader.GetString(0));
            }
            // When columnsOf lists this table, the select reads those columns. The columns stored
            // in the result are still the file's own.
            var read = columnsOf != null && columnsOf.TryGetValue(table, out var given) ? given.Cols : columns;
            var rows = new List<string>();
            using (var select = connection.CreateCommand())
            {
                select.CommandText = $"SELECT {string.Join(",", read.Select(Quoted))} FROM {Quoted(table)};";
                using var reader = select.ExecuteReader();
                // Fields are joined with the unit separator U+001F, so a comma or space inside a
                // value cannot merge two fields. NULL becomes "<null>", and values are formatted
                // with the invariant culture.
                while (reader.Read())
                    rows.Add(string.Join("\u001F", Enumerable.Range(0, reader.FieldCount).Select(i
                        => reader.IsDBNull(i) ? "<null>" : Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture))));
            }
            // SQL gives no row order without ORDER BY. An ordinal sort lets two reads of the same
            // data compare equal.
            rows.Sort(StringComparer.Ordinal);
            result[table] = (columns, rows);
        }
        return result;
    }
}
