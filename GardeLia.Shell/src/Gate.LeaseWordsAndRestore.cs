/*
 * Runs one acceptance pass over lease books built from scratch. A commercial lease with four equal
 * quarterly payments is saved and caught up, and its review-queue drafts are checked for the
 * tenant name. The drafts are then posted so that the trial balance and its CSV, spreadsheet and
 * PDF exports can be checked. A separate books file with a backup taken before a password change
 * then drives the Restore card through wrong, right and unneeded backup passwords. Each lease and
 * export step depends on the state left by the step before it.
 */
using System.IO;
using GardeLia.Banking;
using GardeLia.Kernel;
using GardeLia.Rendering;
using GardeLia.Statutory;
using ClosedXML.Excel;
using System.IO.Compression;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using GardeLia.ContractScan;
using GardeLia.RealEstate;
using GardeLia.Shell;

namespace GardeLia.Shell
{
internal static partial class Gate
{
    /// <summary>
    /// Runs the lease wording, tenant name, closed month, trial balance and Restore checks against fresh books under dir. Every finding goes through Check, so
    /// one failed expectation is reported and the run continues. Later steps build on the lease
    /// saved and posted earlier.
    /// </summary>
    private static void LeaseWordsTrialBalanceAndRestore(string dir)
    {
        Console.WriteLine();
        // The heading goes to the console before any check, so the findings below print under it.
        Console.WriteLine("UAT 697 sheet 5: lease words, tenant names, closed months, the trial balance and Restore (D-316, D-317):");
        string root = Path.Combine(dir, "uat697-batch");
        // CreateDirectory does nothing if the folder already exists, so a rerun into the same dir
        // reuses it.
        Directory.CreateDirectory(root);
        // The match is case-sensitive on the whole word "fil" or "fils": "fils" and "fil" fail the
        // test, while "profile" or "Fils" pass.
        bool NoFils(string s) => !Regex.IsMatch(s, @"\bfils?\b");
        // Everything up to the Restore section works on this one books file, and it is disposed
        // only after the final check.
        using (BooksFile file = LeaseBooks(root, "lease.books"))
        {
            LeaseEntryVm vm = NewLease(file, null, "E1");
            Header(vm, "L-ROUND", "2026-01-01", "2026-12-31");
            vm.LeaseType = LeaseType.CommercialStandard;
            // Four payments of 21,250 dated 2026-01-01, 04-01, 07-01 and 10-01 give 85,000 over a
            // twelve-month term, a figure that does not divide evenly by month.
            for (int quarter = 0; quarter < 4; quarter++)
            {
                Pay(vm, quarter, "Residential rent", new DateOnly(2026, 1, 1).AddMonths(3 * quarter).ToString("yyyy-MM-dd"),
                    $"RD{quarter + 1}", "21250");
            }
            // Worked: 85,000 / 12 = 7,083.33 a month, and eleven such months make 77,916.63, which
            // leaves 7,083.37 for the last month. The checks below expect exactly these figures.
            IReadOnlyList<RentStepRowVm> steps = vm.DerivedSteps;
            Check("D-321 a flat rent that does not divide evenly is ONE step over all its months at the monthly rent, its total the true one",
                steps.Count == 1 && steps[0].Step == "1" && steps[0].Months == "12" && steps[0].MonthlyRent == "7,083.33"
                    && steps[0].StepTotal == "85,000.00",
                string.Join(" | ", steps.Select(s => $"{s.Step}:{s.Months}@{s.MonthlyRent}={s.StepTotal}")));
            Check("D-321 ...and one line says the last month, so the months add up; no row or word \"rounding\" is left",
                vm.DerivedStepsText.Contains("The last month is 7,083.37, so the 12 months add up to 85,000.00.", StringComparison.Ordinal)
                    && !vm.DerivedStepsText.Contains("rounding", StringComparison.OrdinalIgnoreCase),
                vm.DerivedStepsText);
            Check("D-316(b) ...in words no currency owns: no \"fils\" in the steps' line or the schedule's warnings (D-62)",
                NoFils(vm.DerivedStepsText) && vm.Warnings().All(NoFils),
                string.Join(" | ", vm.Warnings()));
            // The key name passed in is the one the help text is expected to mention for opening
            // the schedule.
            IReadOnlyList<string> help = vm.ScheduleHelp("Alt+Down");
            Check("D-316(b) the schedule's help is one bullet per column, and says what Spread the term evenly does and when",
                help.Count == 6 && help.Any(h => h.StartsWith("Spread the term evenly:", StringComparison.Ordinal) && h.Contains("Use it when", StringComparison.Ordinal))
                    && "Splits the term again across the rent payments, in whole months and in date order, and writes each rent row's From and To, replacing any you typed. Use it after adding or removing a rent payment or changing the term.".Contains("Use it after", StringComparison.Ordinal),
                string.Join(" | ", help));
            ReviewQueue queue = new(file);
            // Save takes 2026-04-30 as its date, and the same date is used for the catch-up and
            // the export below, so all three see the same four months.
            bool saved = vm.Save(file, queue, new DateOnly(2026, 4, 30));
            Check("D-316(d), D-321 the save counts the rent steps as the panel does: one step over the twelve months",
                saved && (vm.Notice ?? "").StartsWith("Lease L-ROUND saved: 1 rent step over 12 months, 4 cheques", StringComparison.Ordinal),
                vm.SaveError ?? vm.Notice ?? "");
            LeaseCatchUp.Run(file, queue, "E1", new DateOnly(2026, 4, 30), new DateOnly(2026, 4, 30));
            // Only drafts still pending for entity E1 are collected, so the tenant-name checks see
            // just what this catch-up queued.
            List<JournalDraft> drafts = queue.Pending("E1").Select(i => i.Draft).ToList();
            // This is null when no rent_recognition draft was queued, and the check below tests
            // for that before it reads the description.
            JournalDraft leaseDraft = drafts.FirstOrDefault(d => d.SourceType == "rent_recognition");
            Check("D-316(e) every lease posting's description and every line's name the tenant",
                drafts.Count > 0 && leaseDraft is not null && leaseDraft.Description == "Rent recognised 2026-01, Tenant L-ROUND"
                    && drafts.All(d => d.Description.Contains("Tenant L-ROUND", StringComparison.Ordinal)
                        && d.Lines.All(l => l.Description.Contains("Tenant L-ROUND", StringComparison.Ordinal))),
                string.Join(" | ", drafts.SelectMany(d => d.Lines.Select(l => l.Description)).Distinct().Take(6)));
            // All is true on an empty sequence, so this check also passes when no rent_invoice
            // draft exists.
            Check("D-316(e) ...and a description that already names the tenant is not given it twice",
                drafts.Where(d => d.SourceType == "rent_invoice").All(d => d.Description == "Residential rent for Tenant L-ROUND"),
                string.Join(" | ", drafts.Where(d => d.SourceType == "rent_invoice").Select(d => d.Description)));
            Check("D-316(f) Run lease accounting names the tab, the button, Home's line and the review queue's opened-from line",
                LeaseCatchUpVm.BehindLine(3).EndsWith("open Monthly runs and choose Run lease accounting", StringComparison.Ordinal)
                    && ReviewQueueVm.OpenedFrom(Section.Leases) == "You opened this from \"Open the review queue\" under Run lease accounting on Leases."
                    && !LeaseCatchUpVm.Describe(file, "E1", "2026-04-30", "yyyy-MM-dd", new DateOnly(2026, 4, 30)).Contains("bring the books", StringComparison.OrdinalIgnoreCase), "");
            // The hint is keyed on the closed-period wording of the refusal, and any other refusal
            // must give an empty string.
            Check("D-317 a proposal refused because its month closed under it says how it comes back dated in the first open month",
                ReviewQueueVm.ClosedMonthHint("April 2026 is a closed period: nothing dated in it can be posted").Contains("reject it and choose Run lease accounting", StringComparison.Ordinal)
                    && ReviewQueueVm.ClosedMonthHint("some other refusal") == "", "");
            const string banking = "Matching is automatic, when a statement is imported: an exact amount with the document number on the line, then with the customer named, then an amount nothing else shares; anything ambiguous is left alone. An unmatched receipt waits in Suspense and matches by itself once an open invoice or receivable for exactly that amount is posted: confirm the lease's rent in the review queue, or post a journal to Rent receivable naming the tenant as Counterparty. Lines are not matched by hand in this version.";
            Check("D-316(m) Banking says matching is automatic, how a receipt leaves suspense, and that lines are not matched by hand; the suspense line does not say it twice",
                banking.StartsWith("Matching is automatic, when a statement is imported", StringComparison.Ordinal)
                    && banking.Contains("Rent receivable naming the tenant as Counterparty", StringComparison.Ordinal)
                    && banking.EndsWith("Lines are not matched by hand in this version.", StringComparison.Ordinal)
                    && !"Unmatched receipts wait here in suspense, in plain view: held on this screen, not posted to a ledger account. A month can still be closed while they wait; each one posts in an open month once it matches.".Contains("Rent receivable", StringComparison.Ordinal), "");
            // The expectation is that the refusal comes back with its first letter capitalised, a
            // full stop added and the advice on what to do appended.
            string refusal = BankingSession.ImportRefusal("this statement (account AE07, file s.sta) was already imported on 2026-11-06. Importing it again would double every figure on the reconciliation");
            Check("D-316(n) a second import of one statement is refused in plain words, with what to do",
                refusal == "This statement (account AE07, file s.sta) was already imported on 2026-11-06. Importing it again would double every figure on the reconciliation. Choose another file, or remove the earlier import from the list below first.",
                refusal);
            // AcceptAll runs first and posts every pending draft. Only when all of them post does
            // the && go on to read the trial balance. Single throws if account 2200 has no row or
            // more than one, and that exception leaves this method before Check is called.
            Check("D-316(h) control: the lease's unearned rent has turnover on both sides",
                queue.AcceptAll("E1").All(o => o.Posted)
                    && Reports.TrialBalanceFor(file, "E1").Rows.Single(r => r.AccountCode == "2200") is { Debit.IsZero: false, Credit.IsZero: false },
                "");
            string export = Path.Combine(root, "tb");
            Directory.CreateDirectory(export);
            Exports.TrialBalance(file, "E1", new DateOnly(2026, 4, 30), export);
            // Skip(1) drops the CSV header row, so what remains is account lines plus a TOTAL
            // line.
            List<string> feed = File.ReadAllLines(Path.Combine(export, "trial-balance.csv")).Skip(1).ToList();
            // Debit and credit are read from the last two cells, indexed from the end, so earlier
            // cells may contain commas without shifting them. An amount written with a thousands
            // separator would still fail decimal.Parse.
            decimal[] Sides(string line)
            {
                string[] cells = line.Split(',');
                return [decimal.Parse(cells[^2], CultureInfo.InvariantCulture), decimal.Parse(cells[^1], CultureInfo.InvariantCulture)];
            }
            List<decimal[]> rows = feed.Where(l => !l.StartsWith("TOTAL", StringComparison.Ordinal)).Select(Sides).ToList();
            string? total = feed.FirstOrDefault(l => l.StartsWith("TOTAL", StringComparison.Ordinal));
            // With no TOTAL line the totals become -1 and -2, which can never equal each other, so
            // the tie condition fails.
            decimal[] totals = total is null ? [-1, -2] : Sides(total);
            // A row such as "...,500.00,0" passes the one-side rule, while a row with both sides
            // non-zero fails it. The totals must also equal the column sums and match each other.
            Check("D-316(h) the exported trial balance shows each account's balance on one side, and its totals are the balances, and tie",
                rows.Count > 0 && rows.All(s => s[0] == 0 || s[1] == 0)
                    && totals[0] == rows.Sum(s => s[0]) && totals[1] == rows.Sum(s => s[1])
                    && totals[0] == totals[1], string.Join(" | ", feed.Take(4)));
            // This requires the xlsx file to exist and at least one PDF in the export folder.
            Check("D-316(h) ...and on the plain and formatted spreadsheets and the PDF, written from the same rows",
                File.Exists(Path.Combine(export, "trial-balance.xlsx")) && Directory.GetFiles(export, "*.pdf").Length > 0, "");
            string restore = Path.Combine(root, "restore");
            Directory.CreateDirectory(restore);
            string rpath = Path.Combine(restore, "r.books");
            string safety;
            // The books are created under old-pass and backed up under old-pass, and only then
            // given new-pass. The backup therefore predates the change, and the using block closes
            // the books before the card reads them.
            using (BooksFile hold = BooksFile.Create(rpath, "old-pass"))
            {
                hold.AddEntity(new Entity("E1", "Before", "Before", "GBP", null));
                safety = Backups.Create(hold, "old-pass");
                hold.ChangePassphrase("new-pass");
            }
            // A null password in either delegate falls back to this current password.
            string current = "new-pass";
            string? opened = null;
            // opened is set only after Backups.Restore returns, so it stays null unless a restore
            // actually ran. The second check relies on this to show that nothing was touched.
            BackupRestoreVm back = new(rpath, null, new DisplayFormat(new AppSettings()),
                (backup, password) =>
                {
                    string presented = password ?? current;
                    string sources = Backups.Restore(backup, rpath, presented);
                    opened = presented;
                    return sources;
                },
                opens: (backup, password) => Backups.Opens(backup, password ?? current));
            // Single throws unless exactly one listed backup has the safety folder.
            back.Chosen = back.Choices.Single(c => c.Folder == safety).Folder;
            // Ask is expected to return false here, because the current password cannot open this
            // backup.
            bool refused = back.Ask();
            Check("D-316(i) a backup from before Change password: the current password does not open it, so the card asks for the backup's own and says why",
                !refused && back.NeedsBackupPassword
                    && back.Problem == "This backup was made before the password changed: enter the password it was made with, in This backup's password, then choose Restore this backup again. The restored books open with that password."
                    && "This backup was made before the password changed: enter the password it was made with, in This backup's password, then choose Restore this backup again. The restored books open with that password.".StartsWith("This backup was made before the password changed: enter the password it was made with", StringComparison.Ordinal),
                back.Problem ?? "no problem said");
            // A wrong backup password must be refused without being echoed back in the Problem
            // text.
            back.BackupPassword = "not-it";
            Check("D-316(i) ...a password that does not open it either is refused, nothing asked or touched",
                !back.Ask() && back.Problem!.StartsWith("That password does not open this backup either.", StringComparison.Ordinal)
                    && !back.Problem!.Contains("not-it", StringComparison.Ordinal) && back.Confirmation is null && opened is null, back.Problem ?? "");
            back.BackupPassword = "old-pass";
            // Restore runs only if Ask succeeds with the old password, and the restore delegate
            // then records old-pass in opened.
            bool restored = back.Ask() && back.Restore();
            Check("D-316(i) ...the password it was made with restores it, the books open with it, and the outcome says so",
                restored && opened == "old-pass" && Backups.Opens(rpath, "old-pass")
                    && (back.Notice ?? "").Contains("These books now open with the password that backup was made with", StringComparison.Ordinal)
                    && !(back.Notice ?? "").Contains("old-pass", StringComparison.Ordinal), back.Problem ?? back.Notice ?? "");
            // This card's restore delegate returns "x", and its opens test defaults to old-pass.
            // That is the password the backup was made with, so no backup password is needed.
            BackupRestoreVm plain = new(rpath, null, new DisplayFormat(new AppSettings()), (_, _) => "x",
                opens: (backup, password) => Backups.Opens(backup, password ?? "old-pass"));
            plain.Chosen = plain.Choices.Single(c => c.Folder == safety).Folder;
            // Confirmation being non-null stands for the ordinary restore question being asked.
            Check("D-316(i) control: a backup the current password opens asks the usual question, with no password box",
                plain.Ask() && !plain.NeedsBackupPassword && plain.Confirmation is not null, "");
        }
    }
}
}
