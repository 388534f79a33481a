using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using GardeLia.Banking;
using GardeLia.ContractScan;
using GardeLia.Kernel;
using GardeLia.RealEstate;
using GardeLia.Rendering;
using GardeLia.Statutory;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace GardeLia.Shell;

internal static partial class Gate
{
    // Banking started working with a statement, and a statement is
    // for one BANK: so the books carry the ones it works with, a statement
    // can only be matched against its OWN bank account's ledger, more than
    // one statement can be held, and a bank ledger has the entries that
    // reach it.
    private static void StatementsPerBankAccount(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("D230Banking: a statement is for one bank account, matched only against its ledger, and kept in a list:");
        var book = Path.Combine(dir, "d230-banking");

        // One file with TWO bank accounts: a pool and a deposit account, which
        // is exactly what makes "choose which one" a question worth asking.
        var fileA = BooksFile.Open(SampleBooks.Create(book), "sample");
        try
        {
            var accounts = fileA.GetBankAccounts("PCP");
            var pool = accounts.FirstOrDefault(b => b.GlAccountCode == "1100");
            var dep = accounts.FirstOrDefault(b => b.GlAccountCode == "1150");
            Check("the sample book holds two bank accounts, on two different ledger accounts",
                pool is not null && dep is not null,
                string.Join(", ", accounts.Select(b => $"{b.Id}:{b.GlAccountCode}")));
            // The checks below need both accounts; without them they would fail on null rather
            // than report the missing account.
            if (pool is null || dep is null) return;

            // One receipt against each bank ledger, in one file, and a third
            // that is posted and then reversed.
            var eng = new GardeLia.Kernel.PostingEngine(fileA);
            // A receipt into the given bank ledger against rent receivable, on the property the
            // deposit account is locked to; the id of the posted journal.
            long PostReceipt(string docNo, DateOnly on, string bankGl, decimal amount) =>
                eng.Post(new JournalDraft(docNo, on, on, "bank_receipt", docNo, "Receipt " + docNo,
                [
                    new LineDraft("PCP", bankGl, "PCP-01", Fils.FromMajor(amount), Fils.Zero, "Receipt " + docNo),
                    new LineDraft("PCP", "1200", "PCP-01", Fils.Zero, Fils.FromMajor(amount), "Receipt " + docNo),
                ]));
            bool IsOnOperatingLedger(BankLedgerEntry l) => l.AccountCode == pool.GlAccountCode;
            PostReceipt("RCT-D230-A", new(2025, 7, 2), pool.GlAccountCode, 4321m);
            PostReceipt("RCT-D230-B", new(2025, 7, 3), dep.GlAccountCode, 1234m);
            var rev = PostReceipt("RCT-D230-X", new(2025, 7, 4), pool.GlAccountCode, 777m);
            // Reversing on the same date as the posting makes the pair net to zero on ledger 1100,
            // so BankLedger leaves both out and the 777 bank line has nothing to match.
            eng.Reverse(rev, new(2025, 7, 4), "posted twice");

            // Each bank sees only its own. RCT-D230-A is on the operating
            // account's ledger and nowhere else; the reversed pair nets to
            // nothing, so it is on neither.
            var ledger = Reconciliation.BankLedger(fileA, "PCP", pool.GlAccountCode);
            Check("the operating account's ledger holds its own receipt and nothing from the deposit account's",
                ledger.Any(l => l.DocNo == "RCT-D230-A")
                && ledger.All(IsOnOperatingLedger)
                && ledger.All(l => l.DocNo != "RCT-D230-B"),
                string.Join(", ", ledger.Select(l => $"{l.DocNo}@{l.AccountCode}")));
            Check("...and leaves out a reversed entry and its reversal, which net to nothing on the account",
                ledger.All(l => !l.DocNo.Contains("RCT-D230-X", StringComparison.Ordinal)), "");

            // Two statements, each for its own account, both sharing RCT-D230-A's
            // reference and two of them an amount apiece the books match (1234).
            var fileSta = Path.Combine(book, "operating-2025-07.sta");
            File.WriteAllText(fileSta, Mt940Of("D230A",
            [
                (new(2025, 7, 1), 4321m, "TFR-IN-A", "TFR IN OPERATING"),
                (new(2025, 7, 2), 1234m, "TFR-IN-B", "TFR IN ON THE OTHER BANK"),   // on ANOTHER bank's ledger
                (new(2025, 7, 4), 777m, "TFR-IN-X", "TFR IN REVERSED IN THE BOOKS"), // only as a reversed pair
                (new(2025, 7, 5), -50m, "CHG", "BANK CHARGES"),
            ]));
            var depFile = Path.Combine(book, "deposit-2025-07.sta");
            File.WriteAllText(depFile, Mt940Of("D230B",
            [
                (new(2025, 7, 1), 1234m, "TFR-IN-B", "TFR IN DEPOSIT"),
                (new(2025, 7, 3), 4321m, "TFR-IN-A", "TFR IN ON THE OTHER BANK"), // on ANOTHER bank's ledger
            ]));

            var s = new BankingSession();
            // Two bank accounts and none chosen: nothing is guessed, the import
            // is refused and the reason names the choice.
            Check("with two bank accounts and none chosen, the import is refused and asks which one",
                !s.Load(fileA, "PCP", fileSta, null) && (s.Problem ?? "").Contains("Choose which bank account", StringComparison.Ordinal), s.Problem ?? "it imported");
            // A refused import must leave the books untouched; a count above zero here would mean
            // the statement was saved before the bank account was checked.
            Check("...and nothing was stored by the refused import", fileA.GetBankStatements("PCP").Count == 0, "");

            // The statement is FOR the operating account, and the books say so.
            Check("statement A imports FOR the operating account", s.Load(fileA, "PCP", fileSta, pool.Id), s.Problem ?? "");
            var stA = fileA.GetBankStatements("PCP").FirstOrDefault();
            Check("...and the books record which bank account it is for (v15)", stA?.BankAccountId == pool.Id, stA?.BankAccountId ?? "none");
            // The same session renders whichever statement is shown; "1200" is passed as the
            // ledger for open invoices, which is separate from the bank ledger used for matching.
            var vmA = s.Build(fileA, "PCP", "1200");
            var inLedgerA = vmA.Rows.Where(r => r.Status == "In the books").ToList();
            Check("A: its receipt matches the entry on ITS OWN ledger (RCT-D230-A, ledger 1100)",
                inLedgerA.Count == 1 && inLedgerA[0].MatchedTo.Contains("RCT-D230-A", StringComparison.Ordinal)
                && inLedgerA[0].MatchedTo.Contains("ledger " + pool.GlAccountCode, StringComparison.Ordinal),
                string.Join(" | ", inLedgerA.Select(r => r.MatchedTo)));
            Check("A: the receipt posted to the OTHER bank's ledger stays unmatched (the per-bank filter)",
                vmA.Rows.Any(r => r.BankNarrative == "TFR IN ON THE OTHER BANK" && r.Status == "Unmatched"),
                string.Join(" | ", vmA.Rows.Select(r => $"{r.BankNarrative}:{r.Status}:{r.MatchedTo}")));
            Check("A: no line is matched to anything on another ledger account",
                vmA.Rows.Where(r => r.Status == "In the books")
                    .All(r => !r.MatchedTo.Contains("RCT-D230-B", StringComparison.Ordinal)), "");
            Check("A: the reversed receipt is not in the books, so it is unmatched",
                vmA.Rows.Any(r => r.BankNarrative == "TFR IN REVERSED IN THE BOOKS" && r.Status == "Unmatched"), "");
            // A bank-only receipt and a reversed pair are on no bank ledger at
            // all; the reason given says so in plain words.
            Check("[L19] an unmatched line says why in plain words, and never 'no open invoice at it'",
                vmA.Rows.Where(r => r.Status == "Unmatched")
                    .All(r => r.MatchReason == "not on this bank's ledger, and no open invoice at this amount"),
                string.Join(" | ", vmA.Rows.Where(r => r.Status == "Unmatched").Select(r => r.MatchReason)));

            // The statement numbers its OWN accounts (MT940 tag 25), so the
            // screen names it the way the bank does, never as "account 1",
            // which would read as a LEDGER account.
            Check("[L19] the statement is named by the bank's own account number, never as 'account 1', which reads as a ledger account",
                vmA.StatementLabel.StartsWith("the bank's account number ", StringComparison.Ordinal)
                && BankingSession.StatementWords("account 1, from the file old.sta")
                    == "the bank's account number 1, from the file old.sta",
                vmA.StatementLabel);
            Check("A: the screen says which bank account and which ledger account the statement is matched against",
                vmA.BankAccountText.Contains(pool.Id, StringComparison.Ordinal)
                && vmA.BankAccountText.Contains("ledger account " + pool.GlAccountCode, StringComparison.Ordinal),
                vmA.BankAccountText);

            // A SECOND statement is held alongside the first. No Clear between
            // the two imports, and B is for the OTHER account: the list now
            // holds both, neither replaces the other, and the bank's answer for
            // a line comes from THAT statement's own account's ledger.
            Check("statement B imports FOR the deposit account", s.Load(fileA, "PCP", depFile, dep.Id), s.Problem ?? "");
            var vmB = s.Build(fileA, "PCP", "1200");
            Check("importing a second statement keeps the first: both are in the list",
                vmB.Statements.Count == 2, $"{vmB.Statements.Count} listed");
            Check("...the new one is on screen, and the list says so",
                vmB.Statements.Count(x => x.IsShown) == 1
                && vmB.Statements.Single(x => x.IsShown).BankAccount == dep.Id, "");
            var stB = fileA.GetBankStatements("PCP").Single(x => x.BankAccountId == dep.Id);
            Check("...each row names its bank account, its period and its line count",
                vmB.Statements.Any(x => x.Label == $"{stA!.SourceLabel} - account {stA.BankAccountId}, 1 Jul 2025 - 5 Jul 2025, 4 lines")
                && vmB.Statements.Any(x => x.Label == $"{stB.SourceLabel} - account {stB.BankAccountId}, 1 Jul 2025 - 3 Jul 2025, 2 lines"),
                string.Join(" | ", vmB.Statements.Select(x => x.Label)));

            var inLedgerB = vmB.Rows.Where(r => r.Status == "In the books").ToList();
            Check("B: its receipt matches the entry on ITS OWN ledger (RCT-D230-B, ledger 1150)",
                inLedgerB.Count == 1 && inLedgerB[0].MatchedTo.Contains("RCT-D230-B", StringComparison.Ordinal)
                && inLedgerB[0].MatchedTo.EndsWith("ledger " + dep.GlAccountCode, StringComparison.Ordinal),
                string.Join(" | ", inLedgerB.Select(r => r.MatchedTo)));
            Check("B: the operating account's receipt stays unmatched on the deposit statement",
                vmB.Rows.Any(r => r.BankNarrative == "TFR IN ON THE OTHER BANK" && r.Status == "Unmatched"),
                string.Join(" | ", vmB.Rows.Select(r => $"{r.BankNarrative}:{r.Status}:{r.MatchedTo}")));

            // The statements are a LIST: an earlier one can be put back on
            // screen, and importing it again is REFUSED with the reason instead
            // of imported twice or silently replacing the one on screen.
            var firstId = stA!.Id;
            Check("the earlier statement can be put back on screen from the list", s.Show(fileA, "PCP", firstId), "");
            var vmBack = s.Build(fileA, "PCP", "1200");
            Check("...and it is statement A, with its own matching, not B's",
                vmBack.ShownStatementId == firstId && vmBack.InLedgerCount == 1
                && vmBack.Rows.Any(r => r.MatchedTo.Contains("RCT-D230-A", StringComparison.Ordinal)),
                $"{vmBack.ShownStatementId} / {vmBack.InLedgerCount}");
            // The duplicate test does not depend on the chosen bank account: the same file refused
            // for dep.Id shows the check runs on the statement itself.
            Check("importing statement A again, even for the other bank, is refused with the reason",
                !s.Load(fileA, "PCP", fileSta, dep.Id) && (s.Problem ?? "").Contains("was already imported on", StringComparison.Ordinal),
                s.Problem ?? "it imported twice");
            Check("[L18] ...starting with a capital, and saying what to do: another file, or remove the earlier import first",
                (s.Problem ?? "").StartsWith("This statement (account ", StringComparison.Ordinal)
                && !(s.Problem ?? "").Contains("'", StringComparison.Ordinal)
                && !(s.Problem ?? "").Contains("from the file", StringComparison.Ordinal)
                && (s.Problem ?? "").EndsWith("Choose another file, or remove the earlier import from the list below first.", StringComparison.Ordinal),
                s.Problem ?? "");
            Check("...and the list still holds exactly the two", fileA.GetBankStatements("PCP").Count == 2, "");
            Check("...and the refusal is put ON THE SCREEN, not only returned",
                s.Build(fileA, "PCP", "1200").Problem.Contains("was already imported on", StringComparison.Ordinal), "");

            // Home's UNRECONCILED count is every statement's unmatched
            // receipts summed, and does not change with the screen.
            var unrec = s.Unreconciled(fileA, "PCP", "1200");
            // The expected totals are rebuilt from a fresh session per statement, so Unreconciled
            // is compared against per-statement screens rather than against its own arithmetic.
            int sumUnmatched = 0, sumOut = 0;
            foreach (var one in fileA.GetBankStatements("PCP"))
            {
                var each = new BankingSession();
                each.Show(fileA, "PCP", one.Id);
                var vm = each.Build(fileA, "PCP", "1200");
                sumUnmatched += vm.UnmatchedCount;
                sumOut += vm.NotConsideredCount;
            }
            // Three unmatched receipts are A's two (the other bank's 1234 and the reversed 777)
            // plus B's 4321; the one outgoing line is A's -50 bank charge.
            Check($"Home's unreconciled count is the sum over every statement ({unrec.Unmatched} receipts, {unrec.Out} out, {unrec.Statements} statements)",
                unrec.Statements == 2 && unrec.Unmatched == sumUnmatched && unrec.Out == sumOut && unrec.Unmatched == 3 && unrec.Out == 1,
                $"expected {sumUnmatched}/{sumOut}");

            // Switching the shown statement before asking again proves the total does not depend
            // on which statement is on screen.
            s.Show(fileA, "PCP", firstId);          // back on A before asking
            var unrec2 = s.Unreconciled(fileA, "PCP", "1200");
            Check("...and it does not change with the statement on screen",
                unrec2.Unmatched == unrec.Unmatched && unrec2.Out == unrec.Out && unrec2.Statements == unrec.Statements, "");

            // Asked before done, and names the bank account it is for.
            s.RequestRemove(firstId);
            var asked2 = s.Build(fileA, "PCP", "1200");
            Check("asking to remove a statement shows what removal does before doing it",
                asked2.RemoveConfirmText.Contains("Nothing posted is touched", StringComparison.Ordinal)
                && asked2.RemoveConfirmText.Contains(pool.Id, StringComparison.Ordinal)
                && fileA.GetBankStatements("PCP").Count == 2, asked2.RemoveConfirmText);
            // Cancelling must clear the pending request as well, which is why the confirm text is
            // checked to be empty afterwards.
            s.CancelRemove();
            Check("keeping it removes nothing",
                fileA.GetBankStatements("PCP").Count == 2 && s.Build(fileA, "PCP", "1200").RemoveConfirmText.Length == 0, "");

            // Removal of the one ON SCREEN puts the other in its place.
            s.RequestRemove(firstId);
            // The statement removed is the one on screen, so the session has to choose another to
            // show; ShownId is checked against the only one left.
            Check("removing the EARLIER statement is done on the yes", s.ConfirmRemove(fileA, "PCP"), "");
            var remaining2 = fileA.GetBankStatements("PCP");
            Check("...and leaves the later one, untouched and still matching",
                remaining2.Count == 1 && remaining2[0].BankAccountId == dep.Id
                && s.Build(fileA, "PCP", "1200").Rows.Any(r => r.MatchedTo.Contains("RCT-D230-B", StringComparison.Ordinal)),
                string.Join(", ", remaining2.Select(x => x.SourceLabel)));
            Check("...which takes the removed one's place on screen", s.ShownId == remaining2[0].Id, "");
            // Removal deletes only the stored statement; the receipt RCT-D230-A is still on the
            // pool ledger.
            Check("...and nothing posted moved: the receipts are still in the ledger",
                Reconciliation.BankLedger(fileA, "PCP", pool.GlAccountCode).Any(l => l.DocNo == "RCT-D230-A"), "");
        }
        finally { fileA.Dispose(); }

        // A file with no bank account at all: Banking says there is none,
        // rather than offering an import it cannot save.
        using (var fileC = LeaseBooks(book, "no-bank.books"))
        {
            var noBank = new BankingSession();
            var vmC = noBank.Build(fileC, "E1", "1200");
            Check("with no bank account, Banking says there is none rather than offering an import",
                vmC.NoBankAccounts && vmC.BankAccounts.Count == 0, "");
            Check("...and an import attempt is refused, naming Master data and Bank account",
                !noBank.ReadyToImport(fileC, "E1") && (noBank.Problem ?? "").Contains("Master data", StringComparison.Ordinal)
                && (noBank.Problem ?? "").Contains("Bank account", StringComparison.Ordinal), noBank.Problem ?? "");

            // And ONE bank account: no question is asked, and the import
            // reads from it.
            fileC.AddBankAccount(new BankAccount("BK-ONLY", "E1", "1100", BankArchetype.Pooled, null));
            // With a single account, EffectiveImportBank fills in the choice, so a null selection
            // is no longer a refusal as it was with two.
            Check("control: with exactly one bank account the import needs no choice and goes to it",
                noBank.EffectiveImportBank(fileC, "E1") == "BK-ONLY" && noBank.ReadyToImport(fileC, "E1"), "");
        }

        // --- an old file: a v14 book holding a statement, opened by the build -
        // Opening it migrates it, and a pre-migration backup is taken of the
        // file about to be rewritten.
        var oldTwo = OldFileWithAStatement(book, "old-two-banks", oneBank: false);
        if (oldTwo is not null)
            using (var f = BooksFile.Open(oldTwo, OldPass))
            {
                var sta = f.GetBankStatements("PCP");
                // Opening migrates all the way to the current schema, 18, not only to 15, which is
                // why the check compares against 18.
                Check("v14 -> v15 on open: the old statement is still there, now in the list",
                    f.ReadSchemaVersion() == 18 && sta.Count == 1, $"v{f.ReadSchemaVersion()}, {sta.Count} statements");
                // Exactly one backup is expected: the pattern names the version being left, v14,
                // and a second open would add no second file for this fixture folder.
                Check("...with a pre-migration backup taken first (B2.2)",
                    Directory.GetFiles(Path.GetDirectoryName(oldTwo)!, "*.premigrate-v14-*").Length == 1, "");
                // Two bank accounts: the books cannot decide which one an
                // existing statement was for, so its column is NOT SET rather
                // than guessed, and the screen asks once.
                Check("...and with two bank accounts it is left NOT SET rather than guessed",
                    sta.Count == 1 && sta[0].BankAccountId is null, sta.FirstOrDefault()?.BankAccountId ?? "null");
                var oldSession = new BankingSession();
                oldSession.Restore(f, "PCP");
                var vmOld = oldSession.Build(f, "PCP", "1200");
                Check("...so the screen asks, once, which bank account it is for",
                    vmOld.NeedsBankAccount && vmOld.Statements.Single().BankAccount == "not set"
                    && vmOld.BankAccountText.Contains("names no bank account", StringComparison.Ordinal), vmOld.BankAccountText);
                // Answering writes BK-POOL-1 into the statement's bank_account_id column; the
                // reread from the books, not the session, proves it was stored.
                Check("answering links it in the books", sta.Count == 1 && oldSession.SetBankAccount(f, "PCP", sta[0].Id, "BK-POOL-1")
                          && f.GetBankStatements("PCP")[0].BankAccountId == "BK-POOL-1", oldSession.Problem ?? "");
                Check("...and the question is not asked again", !oldSession.Build(f, "PCP", "1200").NeedsBankAccount, "");
            }

        // ...and with ONE bank account at the time, the same books say which
        // account it was for, so there is nothing to ask.
        var oldOne = OldFileWithAStatement(book, "old-one-bank", oneBank: true);
        if (oldOne is not null)
            using (var f = BooksFile.Open(oldOne, OldPass))
            {
                var sta = f.GetBankStatements("PCP");
                Check("v14 -> v15 with ONE bank account: the old statement is linked to it",
                    sta.Count == 1 && sta[0].BankAccountId == "BK-POOL-1", sta.FirstOrDefault()?.BankAccountId ?? "null");
            }
    }

    // A v14 file holding one statement: built by the current code, then
    // walked back by dropping what v15 and later added and setting the
    // schema version to 14.
    private static string? OldFileWithAStatement(string folder, string name, bool oneBank)
    {
        var dir = Path.Combine(folder, name);
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "old.books");
        using (var f = BooksFile.Create(path, OldPass))
        {
            DemoBooks.SeedDemoBooks(f);
            var sta = Mt940Of("OLD1",
            [
                (new(2025, 7, 1), 4321m, "OLD", "TFR IN BEFORE V15"),
            ]);
            // The statement is saved while the column still exists, with the label "account 1,
            // from the file old.sta", the old wording that StatementWords rewrites into the bank's
            // own account number.
            StatementStore.Save(f, "PCP", Mt940Import.Parse(sta).Statements[0],
                "account 1, from the file old.sta", sta, new(2025, 7, 6, 0, 0, 0, DateTimeKind.Utc), "BK-POOL-1");
        }
        try
        {
            // Pooling is off so the connection really closes when disposed, leaving the file free
            // for BooksFile.Open to migrate it afterwards.
            var csb = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWrite, Pooling = false };
            using var conn = new SqliteConnection(csb.ConnectionString);
            void Exec(string sql)
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
            conn.Open();
            // The file is encrypted, so the key must be set before any other statement on this
            // connection; every Exec after it reads the schema through that key.
            Exec("PRAGMA key = 'd230-old-file';");
            // Dropping bank_account_id is what makes the file look like v14 to the migration; the
            // other drops remove the columns and table that later versions add, so the upgrade
            // path can add them back without finding them already there.
            Exec("ALTER TABLE bank_statement DROP COLUMN bank_account_id;");
            Exec("ALTER TABLE lease DROP COLUMN terminated_date;");
            Exec("DROP TABLE lease_amendment;");
            Exec("ALTER TABLE bank_account DROP COLUMN bank_name;");
            Exec("ALTER TABLE bank_account DROP COLUMN iban;");
            Exec("ALTER TABLE lease DROP COLUMN stub_days;");
            Exec("ALTER TABLE lease DROP COLUMN stub_cash_rent_fils;");
            // With the deposit account gone only BK-POOL-1 remains, which is the case where the
            // upgrade can link the old statement to the single account instead of leaving it
            // unset.
            if (oneBank) Exec("DELETE FROM bank_account WHERE id = 'BK-DEP-1';");
            // The version is lowered last, after every drop has succeeded; if any drop throws, the
            // catch reports the fixture as failed and returns null, so the caller skips its
            // checks.
            Exec("UPDATE schema_info SET version = 14;");
            return path;
        }
        catch (Exception ex)
        { Check("the v14 fixture '" + name + "' could be built", false, ex.GetType().Name + ": " + ex.Message); return null; }
    }

    // An MT940 for one bank account, built as text so that an amount's sign
    // can be negative.
    private static string Mt940Of(string tag, (DateOnly Date, decimal Amount, string Ref, string Narrative)[] lines)
    {
        var sb = new StringBuilder();
        // The :60F: opening balance is dated from the first line and always zero, so the :62F:
        // closing balance is just the sum of the lines; an empty line array would throw here on
        // lines[0].
        sb.Append($":20:{tag}\r\n:25:AE070331234567890123456\r\n:28C:1/1\r\n:60F:C{lines[0].Date:yyMMdd}AED0,00\r\n");
        foreach (var (d, a, r, n) in lines)
            sb.Append($":61:{d:yyMMdd}{(a < 0 ? 'D' : 'C')}{Amt(a)}NTRF//{r}\r\n:86:{n}\r\n");
        // The closing balance mark follows the sign of the sum: 4321 + 1234 + 777 - 50 = 6282, so
        // statement A closes C...6282,00.
        var sum = lines.Sum(l => l.Amount);
        sb.Append($":62F:{(sum < 0 ? 'D' : 'C')}{lines[^1].Date:yyMMdd}AED{Amt(sum)}\r\n");
        return sb.ToString();

        // MT940 writes amounts unsigned with a comma as decimal separator; the sign travels in the
        // D/C mark instead. For example, -50m becomes "50,00" with a D, and 4321m becomes
        // "4321,00" with a C.
        string Amt(decimal m) => Math.Abs(m).ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');
    }
}
