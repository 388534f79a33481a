using System.IO;
using GardeLia.Kernel;
using GardeLia.RealEstate;

namespace GardeLia.Shell;

/// <summary>
/// Runnable acceptance checks for Books entry and the lease character-of-receipt panel.
///
/// Books entry acceptance: a journal is typed, balanced and posted with the keyboard alone, a typo or an
/// unknown account is caught at the cell, and a journal the engine refuses is kept for correction.
/// </summary>
internal static partial class Gate
{
    /// <summary>
    /// Runs the Books entry checks against a fresh books file in dir; every step reuses the view model
    /// state left by the step before, so reordering checks changes what they see.
    /// </summary>
    private static void KeyboardEntry(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("Keyboard-first journal entry (A6.1 dense grids):");

        string books = Path.Combine(dir, "entry.books");
        // Each run creates its own file, so journal counts below start from an empty ledger.
        var file = BooksFile.Create(books, "gate-pass-phrase");

        // The view model copies accounts and property ids when built, so New() is only meaningful
        // after the entity, properties and chart are seeded below.
        JournalEntryVm New() => new("E1", file.GetAccounts("E1"),
            file.GetProperties("E1").Select(p => p.Id).ToList());

        try
        {
            file.AddEntity(new Entity("E1", "Entry Co", "شركة", "AED", null));
            file.AddProperty(new Property("E1-P1", "E1", "Tower", "Dubai", 'C'));
            file.AddProperty(new Property("E1-P2", "E1", "Court", "Dubai", 'R'));
            // The account codes used later (1100, 2500) come from this seeded chart; 9999 is
            // relied on not to be in it.
            CoaTemplate.SeedInto(file, "E1");

            // Amounts: kernel money is fils, and an empty field is zero rather than an error.
            Check("plain and grouped amounts parse",
                JournalEntryVm.ParseAmount("1000") == new Fils(100000)
                && JournalEntryVm.ParseAmount("1,234.56") == new Fils(123456)
                && JournalEntryVm.ParseAmount("0.05") == new Fils(5));
            Check("an empty field is zero, not an error",
                JournalEntryVm.ParseAmount("") == Fils.Zero);
            Check("a typo is REJECTED rather than read as zero (the dangerous failure)",
                JournalEntryVm.ParseAmount("1,00O.00") is null && JournalEntryVm.ParseAmount("abc") is null,
                "a silent zero balances against some other mistake");
            Check("a negative is refused (the other column is how you express a credit)",
                JournalEntryVm.ParseAmount("-5.00") is null);
            Check("more precision than a fils is a typo, not an amount",
                JournalEntryVm.ParseAmount("1.005") is null);

            // Cursor navigation: tab walks the row, and off its end adds a line and continues.
            var vm = New();
            Check("the cursor starts on the first account cell",
                vm.CursorRow == 0 && vm.CursorColumn == EntryColumn.Account);
            // Four tabs from Account reach Credit, the last column, so the next tab leaves the
            // row.
            vm.MoveNext(); vm.MoveNext(); vm.MoveNext(); vm.MoveNext();  // account > prop > debit > credit
            Check("tab walks across the columns", vm.CursorColumn == EntryColumn.Credit && vm.CursorRow == 0);
            vm.MoveNext();
            Check("tab off the end of the LAST line adds a line and lands on it (no mouse needed for a new row)",
                vm.Lines.Count == 2 && vm.CursorRow == 1 && vm.CursorColumn == EntryColumn.Account);
            vm.MovePrevious();
            Check("shift-tab steps back into the previous line's last column",
                vm.CursorRow == 0 && vm.CursorColumn == EntryColumn.Credit);
            vm.CursorRow = 0; vm.CursorColumn = EntryColumn.Account;
            vm.MovePrevious();
            Check("shift-tab at the very first cell stays put rather than wrapping backwards out of the journal",
                vm.CursorRow == 0 && vm.CursorColumn == EntryColumn.Account);

            // Enter: a fully-keyed line moves straight to the next one; the property carries down.
            vm = New();
            vm.Lines[0].AccountCode = "1100"; vm.Lines[0].PropertyId = "E1-P1";
            vm.CommitLine();
            Check("enter starts the next line at its first cell",
                vm.Lines.Count == 2 && vm.CursorRow == 1 && vm.CursorColumn == EntryColumn.Account);
            Check("the property carries down to the new line", vm.Lines[1].PropertyId == "E1-P1");

            // F9: the fast path - one account has most of it, a second takes the balancing figure.
            vm.Lines[0].DebitText = "1000.00";      // the full figure on the debit...
            // The difference is 100000 fils of debit, so F9 on line 1 puts 1,000.00 in its credit
            // column.
            vm.CursorRow = 1;                        // ...and the cursor moves to the balancing account
            Check("F9 fills the balancing amount on the other side (1,000.00 Cr)",
                vm.BalanceCurrentLine() && vm.Lines[1].CreditText == "1,000.00"
                && vm.CursorColumn == EntryColumn.Credit);
            Check("...and the journal is then balanced", vm.Difference.IsZero);
            // F9 computes the balance without the current line's own amount, so a second press
            // gives the same 1,000.00 and not 2,000.00.
            Check("F9 again on the same line re-fills the same figure rather than doubling it",
                vm.BalanceCurrentLine() && vm.Lines[1].CreditText == "1,000.00" && vm.Difference.IsZero);

            vm.CommitLine();
            // CommitLine added Lines[2]; with a zero difference F9 returns false and leaves it
            // blank.
            Check("F9 on a surplus line adds nothing, because the journal already balances",
                !vm.BalanceCurrentLine() && vm.Lines[2].IsBlank);

            // a line is fed by hand instead: typing in one amount column clears the other
            vm.CursorRow = 2;
            // Removing the blank third line leaves two lines for the clear-or-remove checks that
            // follow.
            vm.ClearOrRemoveCurrentLine();              // blank, so this removes it
            // Line 1 held 1,000.00 credit, so this also proves the credit is cleared, not summed.
            vm.Lines[1].Set(EntryColumn.Debit, "50.00");
            Check("typing in one amount column clears the other", vm.Lines[1].CreditText.Length == 0);
            vm.CursorRow = 1;
            vm.ClearOrRemoveCurrentLine();              // has content: the first press clears it
            Check("escape clears a line that has content",
                vm.Lines.Count == 2 && vm.Lines[1].IsBlank);
            vm.ClearOrRemoveCurrentLine();              // blank now: the second press removes it
            Check("escape again removes the now-empty line", vm.Lines.Count == 1);
            // With one line left the call only clears it, so the grid always keeps at least one
            // row.
            vm.ClearOrRemoveCurrentLine();              // the last line standing stays
            Check("...but never leaves the grid with no row at all", vm.Lines.Count == 1);

            // Validation at the cell: an unknown account is caught before the journal gets anywhere near it.
            vm = New();
            // Problems() lists the document number first, so an empty entry reports that before
            // any line error.
            Check("an empty entry cannot post, and says the first thing wrong",
                !vm.CanPost && vm.Problems()[0].Message.Contains("document number", StringComparison.OrdinalIgnoreCase));
            vm.DocNo = "JV-001"; vm.Description = "Opening cash";
            vm.Lines[0].AccountCode = "9999"; vm.Lines[0].PropertyId = "E1-P1";
            vm.Lines[0].DebitText = "100.00";
            var unknown = vm.Problems().FirstOrDefault(p => p.Column == EntryColumn.Account);
            Check("an account code that does not exist is caught AT THE CELL, not at post time",
                unknown is not null && unknown.Row == 0 && unknown.Message.Contains("9999", StringComparison.Ordinal),
                unknown?.Message ?? "not reported");
            // ResolveAccount is called explicitly here; setting AccountCode alone is not shown to
            // fill AccountName.
            vm.Lines[0].AccountCode = "1100"; vm.ResolveAccount(0);
            Check("a valid code resolves its account name as you type",
                vm.Lines[0].AccountName == "Bank - operating", vm.Lines[0].AccountName ?? "null");
            Check("an unbalanced journal cannot post, and the message says by how much",
                !vm.CanPost && vm.Problems().Any(p => p.Message.Contains("out of balance", StringComparison.OrdinalIgnoreCase)));

            // The second line: a balancing account, its amount filled with F9.
            vm.CursorRow = 0; vm.MoveNext(); vm.MoveNext(); vm.MoveNext(); vm.MoveNext(); vm.MoveNext(); // to line 2's account cell
            // The five tabs above walked past line 0's Credit cell, which added line 1 and put the
            // cursor on it, so F9 acts on line 1.
            vm.Lines[1].AccountCode = "2500"; vm.Lines[1].PropertyId = "E1-P1";
            // Line 0 holds 100.00 Dr, so F9 writes 100.00 Cr on line 1 and the difference becomes
            // zero.
            vm.BalanceCurrentLine();
            Check("a balanced, complete entry can post", vm.CanPost,
                vm.Problems().FirstOrDefault()?.Message ?? "");

            // A trailing blank line must not block posting.
            vm.CommitLine();
            // Three lines now: two keyed and one blank from CommitLine, and the blank one must not
            // count as a problem.
            Check("a trailing blank line is not an error", vm.CanPost && vm.Lines.Count == 3);

            // Comparing header counts before and after proves exactly one journal was added, not
            // just a returned id.
            var before = file.GetJournalHeaders().Count;
            long? id = vm.Post(file);
            Check("posting writes exactly one journal through the kernel",
                id is not null && file.GetJournalHeaders().Count == before + 1, vm.PostError ?? "");
            var ctx = id is null ? null : file.GetJournal(id.Value);
            Check("the blank line is not posted: two lines in, two lines out",
                ctx is not null && ctx.Lines.Count == 2, $"{ctx?.Lines.Count}");

            // A period the engine refuses: the journal survives, unposted, for the operator to fix.
            new PostingEngine(file).ClosePeriod("E1", "2024-06");
            var late = New();
            late.DocNo = "JV-002"; late.Description = "Into a closed period";
            late.PostingDateText = "2024-06-15";
            late.Lines[0].AccountCode = "1100"; late.Lines[0].PropertyId = "E1-P1";
            // CommitLine adds line 1 and carries E1-P1 down to it.
            late.Lines[0].DebitText = "10.00"; late.CommitLine();
            late.Lines[1].AccountCode = "2500"; late.Lines[1].PropertyId = "E1-P1";
            // F9 needs the cursor on the balancing line; it fills 10.00 Cr there.
            late.CursorRow = 1; late.BalanceCurrentLine();
            // Taken after the first journal posted, so an unchanged count shows the refused post
            // wrote nothing.
            var refusedFrom = file.GetJournalHeaders().Count;
            long? refused = late.Post(file);
            Check("a journal a guardrail refuses posts nothing",
                refused is null && file.GetJournalHeaders().Count == refusedFrom);
            Check("...the engine's own reason is shown",
                late.PostError?.Contains("closed", StringComparison.OrdinalIgnoreCase) ?? false,
                late.PostError ?? "");
            Check("...and the typed journal is still there to correct, not lost",
                late.Lines.Count(l => !l.IsBlank) == 2 && late.Lines[0].DebitText == "10.00");

            // The date is kept so consecutive documents for the same day need no retyping.
            late.StartNext();
            Check("starting the next document clears the lines but keeps the date",
                late.Lines.Count == 1 && late.Lines[0].IsBlank && late.DocNo.Length == 0
                && late.PostingDate == new DateOnly(2024, 6, 15));
        }
        finally { file.Dispose(); }
    }

    /// <summary>
    /// Builds a lease test file with one entity, its chart and two commercial properties; the
    /// caller owns and disposes the returned file.
    /// </summary>
    private static BooksFile LeaseBooks(string dir, string name)
    {
        var file = BooksFile.Create(Path.Combine(dir, name), "gate-pass-phrase");
        file.AddEntity(new Entity("E1", "Lease Co", "شركة", "AED", null));
        file.AddProperty(new Property("P-TOWER", "E1", "Tower", "Dubai", 'C'));
        // This property has a null city, so lease checks have one property with a location and one
        // without.
        file.AddProperty(new Property("P-NOWHERE", "E1", "Unfiled plot", null, 'C'));
        CoaTemplate.SeedInto(file, "E1");
        return file;
    }

    /// <summary>
    /// The lease panel over the entity's master data. the rate is the SAME approved rate the posting
    /// step takes (one rate, not two), and the date format is the panel's per-company
    /// setting, passed in here rather than read from the OS.
    /// </summary>
    internal static LeaseEntryVm NewLease(BooksFile books, string? dateFormat = null, string entityId = "E1") =>
        new(entityId, books.GetProperties(entityId), books.GetChargeCodes(entityId),
            books.GetLeases(entityId).Select(l => l.Id).ToList(), dateFormat, LeaseEntryVm.RateFrom(books, entityId));
}
