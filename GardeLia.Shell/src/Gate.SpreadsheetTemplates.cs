/*
 * Runs end-to-end checks of the spreadsheet templates for the first-run wizard's opening balances
 * and for the New journal form, writing every workbook under a subfolder of dir. Each template is
 * saved, inspected through ClosedXML, edited on disk through Fill and Row, and then imported or
 * read, and every expectation goes to Check as a label, a condition and a detail string. The
 * opening half builds two books files, one imported and one typed, and compares their trial
 * balances. The journal half seeds demo books and shares one ReviewQueue and form number across
 * its checks. A pending count taken midway is reused by every later refusal, so these steps must
 * stay in order.
 */
using System.IO;
using GardeLia.Kernel;
using GardeLia.Rendering;

namespace GardeLia.Shell;

internal static partial class Gate
{
    /// <summary>
    /// Called with a writable directory. Every file it makes lands in a subfolder created below,
    /// and later steps reuse files and counts from earlier ones.
    /// </summary>
    private static void SpreadsheetTemplates(string dir)
    {
        // Opens the workbook at path, lets edit change the named sheet, and saves over the same
        // file. Each call reopens from disk, so an import that follows reads the edit.
        void Fill(string path, string sheet, Action<ClosedXML.Excel.IXLWorksheet> edit)
        {
            // Disposing the workbook releases the file before the next step reads or rewrites it.
            using var book = new ClosedXML.Excel.XLWorkbook(path);
            edit(book.Worksheet(sheet));
            book.Save();
        }
        // The template row whose code cell holds the code; a code the template does not list
        // gets a row of its own below the last one used.
        ClosedXML.Excel.IXLRow Row(ClosedXML.Excel.IXLWorksheet ws, string code)
        {
            // Finds the first used row whose first cell reads exactly the code, as an ordinal
            // string comparison with no trimming.
            var found = ws.RowsUsed().FirstOrDefault(r => r.Cell(1).GetString() == code);
            if (found != null) return found;
            // An unknown code is appended one row past the last used row. Two unknown codes in one
            // edit therefore stack one below the other.
            var added = ws.Row(ws.LastRowUsed().RowNumber() + 1);
            added.Cell(1).Value = code;
            return added;
        }

        // ---- Spreadsheet templates for opening balances and for journals.
        Console.WriteLine();
        Console.WriteLine("Opening balances and journals from a spreadsheet (D-296):");
        // CreateDirectory does nothing if the folder already exists, so reruns reuse it and
        // overwrite the same file names.
        var dirD = Path.Combine(dir, "d296-templates");
        Directory.CreateDirectory(dirD);

        // The opening balances template: headed rows a person fills in, one per account,
        // listed in the books' own order, no amounts.
        var template = new FirstRunVm { Step = WizardStep.Opening, EntityId = "OPN",
            NameEn = "Opening Test LLC", Password = "goodpass1", PasswordConfirm = "goodpass1", YearEndMonth = 6 };
        // SaveOpeningTemplate returns null on success and puts the full saved path at the start of
        // StepNotice, which is what the check below tests.
        var blank = Path.Combine(dirD, "gardelia-opening-balances-template.xlsx");
        Check("the opening balances template saves and says where",
              template.SaveOpeningTemplate(blank) == null && File.Exists(blank)
              && template.StepNotice?.StartsWith($"Template saved to {blank}.", StringComparison.Ordinal) == true, template.StepNotice ?? "");
        // The flags live outside the using block so the workbook is closed before Check runs and
        // before Fill reopens the same file.
        var hadHeadings = false; var codesAsText = false; var noAmounts = false;
        var sheetRows = 0;
        using (var book = new ClosedXML.Excel.XLWorkbook(blank))
        {
            var ws = book.Worksheet("Opening balances");
            // The first four heading cells must equal SpreadsheetTemplate.OpeningColumns in order,
            // so a moved or renamed column fails here.
            hadHeadings = Enumerable.Range(1, 4).Select(c => ws.Cell(1, c).GetString()).SequenceEqual(SpreadsheetTemplate.OpeningColumns);
            // Skip(1) drops the heading row, and RowsUsed ignores empty rows, so sheetRows counts
            // account rows only.
            var dataRows = ws.RowsUsed().Skip(1).ToList();
            sheetRows = dataRows.Count;
            // The test is that no row's code reads 3900. The template is expected to leave that
            // account out, and later edits rely on Row appending a fresh row for it.
            codesAsText = dataRows.All(r => r.Cell(1).GetString() != "3900");
            // Columns 3 and 4 are Debit and Credit, so a fresh template must carry no amount on
            // any row.
            noAmounts = dataRows.All(r => r.Cell(3).IsEmpty() && r.Cell(4).IsEmpty());
        }
        // The row count must match the wizard's account picker exactly, so a template listing more
        // or fewer accounts than the picker fails.
        Check("...headed Account code, Account name, Debit, Credit, listing every account the picker offers and no amount",
              hadHeadings && sheetRows == FirstRunVm.OpeningAccountOptions.Count && codesAsText && noAmounts,
              $"{sheetRows} rows against {FirstRunVm.OpeningAccountOptions.Count}");
        // The account codes stored as text, and marked so Excel flags none of them as a
        // number stored as text.
        var onz = XlsxTextAudit.Read(blank);
        // The audit must report one range, at least one code that would be flaggable as a number,
        // none outside a range, and no numeric cell in the first column.
        Check("...its account codes stored as text, and marked so Excel flags none of them as a number stored as text",
              onz.Ranges == 1 && onz.Flaggable > 0 && onz.Uncovered.Count == 0
              && !onz.Numbers.Any(n => XlsxTextAudit.TryCell(n, out var c, out _) && c == 1), $"{onz.Flaggable} codes read as numbers, {onz.Uncovered.Count} unmarked, {onz.Ranges} range(s)");
        // A line typed before the import, which the import replaces.
        template.DraftOpeningAccount = FirstRunVm.OpeningAccountOptions[0];
        template.DraftOpeningAmount = "10";
        template.AddOpeningLine();

        // A filled template imports in place of what was typed.
        Fill(blank, "Opening balances", ws =>
        {
            // These three rows cover the input forms the import must accept: a whole number, a
            // two-decimal number, and grouped text in the credit column.
            Row(ws, "1100").Cell(3).Value = 250000;            // a whole number a person would type
            Row(ws, "1200").Cell(3).Value = 12500.5;           // two decimals, as a person enters money
            Row(ws, "2400").Cell(4).Value = "50,000.00";        // grouped text, as typed
        });
        // ImportOpening returns null on success and reports through StepNotice. A non-null result
        // is the refusal text, which then becomes the check's detail.
        var imported = template.ImportOpening(blank);
        Check("a filled template imports in place of what was typed, and says so",
              imported == null && template.StepNotice
                  == "3 opening balances imported from gardelia-opening-balances-template.xlsx, in place of the 1 entered before. They post with the books when setup finishes.", imported ?? template.StepNotice ?? "");
        // The other template rows have no amount and are skipped, so exactly three lines remain
        // and the earlier typed line is gone.
        Check("...the lines are the spreadsheet's, numbers and grouped text alike, and the rows with no amount are skipped",
              template.Opening.Count == 3
              && template.Opening.Contains(new OpeningLine("1100", Fils.FromMajor(250000), Fils.Zero))
              && template.Opening.Contains(new OpeningLine("1200", Fils.FromMajor(12500.50m), Fils.Zero))
              && template.Opening.Contains(new OpeningLine("2400", Fils.Zero, Fils.FromMajor(50000m))), string.Join("; ", template.Opening));
        // Worked figures: debits 250000 + 12500.50 less the 50000 credit leave 212500.50, which
        // equity must balance.
        Check("...and the balancing equity falls out of them", template.OpeningEquity() == Fils.FromMajor(212500.50m), template.OpeningEquity().ToString());
        // Create writes a books file from the wizard's state, and disposing it closes that file
        // before the test moves on.
        using (var openedBooks = template.Create(Path.Combine(dirD, "opened.books")))
        {
            var balances = Reports.TrialBalanceFor(openedBooks, "OPN");
            // The net is debit minus credit over the account's rows, so a credit balance is
            // negative. For example, 2400 nets to 0 − 50000 = −50000, and equity nets to
            // −212500.50.
            Fils Net(string f) => balances.Rows.Where(r => r.AccountCode == f).Aggregate(Fils.Zero, (g, r) => g + r.Debit - r.Credit);
            // Exactly one opening_balance journal must result: all imported lines and the equity
            // line post together as one journal.
            Check("setup posts the imported balances with the books, equity balancing them, as typed ones do",
                  Net("1100") == Fils.FromMajor(250000) && Net("2400") == Fils.FromMajor(-50000)
                  && Net("3900") == Fils.FromMajor(-212500.50m) && balances.TotalDebit == balances.TotalCredit
                  && openedBooks.GetJournalSources().Count(j => j.SourceType == "opening_balance") == 1, "");
            // The financial year chosen before the import is the books' year.
            Check("...and the financial year chosen before the import is the books' year (D-295): a June year end",
                  FinancialYear.EndMonthOf(openedBooks, "OPN") == 6, FinancialYear.EndMonthOf(openedBooks, "OPN").ToString(System.Globalization.CultureInfo.InvariantCulture));
            // ...and the same balances set by hand give the same trial balance, row for row,
            // including the equity the engine computes for the opening period.
            var typed = new FirstRunVm { Step = WizardStep.Opening, EntityId = "OPN",
                NameEn = "Opening Test LLC", Password = "goodpass1", PasswordConfirm = "goodpass1", YearEndMonth = 6 };
            // Each tuple gives an account code, a side and the amount text. The grouped
            // "50,000.00" is typed here too, so both routes see identical input.
            foreach (var (f, side, s) in new[] { ("1100", "Debit", "250000"), ("1200", "Debit", "12500.50"), ("2400", "Credit", "50,000.00") })
            {
                // The option string is found by its extracted code, since the picker's entries
                // hold more than the bare code.
                typed.DraftOpeningAccount = FirstRunVm.OpeningAccountOptions.First(o => FirstRunVm.OpeningAccountCode(o) == f);
                typed.DraftOpeningSide = side;
                typed.DraftOpeningAmount = s;
                typed.AddOpeningLine();
            }
            // A separate books file keeps the typed route independent of the imported one.
            using (var typedBooks = typed.Create(Path.Combine(dirD, "typed.books")))
            {
                var act = Reports.TrialBalanceFor(typedBooks, "OPN");
                // Rows renders both trial balances the same way, so equal strings mean the same
                // non-zero rows with the same amounts.
                Check("opening balances from the template give the same trial balance as the same lines typed in, row for row",
                      typed.Opening.Count == 3 && Rows(act) == Rows(balances)
                      && act.TotalDebit == balances.TotalDebit && act.TotalCredit == balances.TotalCredit,
                      $"typed [{Rows(act)}] imported [{Rows(balances)}]");
            }
        }
        // A template that will not import takes nothing, keeps what was typed, and says
        // each fault by its row.
        var keep = new FirstRunVm { Step = WizardStep.Opening };
        // This wizard is given only a step and one typed line of 10. Every refused import that
        // follows must leave that line in place.
        keep.DraftOpeningAccount = FirstRunVm.OpeningAccountOptions[0];
        keep.DraftOpeningAmount = "10";
        keep.AddOpeningLine();
        var bad = Path.Combine(dirD, "opening-bad.xlsx");
        keep.SaveOpeningTemplate(bad);
        // Both row numbers are assigned inside the Fill lambda and read after it returns, so the
        // expected messages can cite the real rows.
        var equityRow = 0; var bankRow = 0;
        Fill(bad, "Opening balances", ws =>
        {
            // The 3900 row is appended, because the template has none, and the bank row is looked
            // up, so its number can be quoted in the refusal.
            equityRow = Row(ws, "3900").RowNumber(); bankRow = Row(ws, "1000").RowNumber();
            // Faults are spread over several rows so the refusal must list the first five and end
            // with a count of the rest.
            ws.Cell(bankRow, 3).Value = -100;
            Row(ws, "1200").Cell(3).Value = "1.005";
            Row(ws, "2400").Cell(4).Value = 50;
            Row(ws, "4100").Cell(4).Value = 20;
            Row(ws, "2200").Cell(3).Value = "lots";
            Row(ws, "9999").Cell(3).Value = 5;
        });
        // ?? "" lets the string tests below run even if the import unexpectedly returned null.
        var refused = keep.ImportOpening(bad) ?? "";
        // A refusal must leave StepNotice null and Opening at its single typed line: nothing is
        // partly taken.
        Check("a refused import takes nothing, keeps what was typed, and names each row's fault (the first five, then a count)",
              refused.StartsWith("Nothing was imported. ", StringComparison.Ordinal) && keep.Opening.Count == 1 && keep.StepNotice == null
              && refused.Contains($"Row {bankRow}: the debit -100.00 is negative; put it in the other column.", StringComparison.Ordinal)
              && refused.Contains("has more than two decimals.", StringComparison.Ordinal)
              && refused.Contains("a line carries either a debit or a credit, not both and not neither.", StringComparison.Ordinal)
              && refused.Contains("\"lots\" is not an amount", StringComparison.Ordinal)
              && refused.Contains("there is no account 9999 in the starting chart.", StringComparison.Ordinal)
              && refused.EndsWith(" And 1 more.", StringComparison.Ordinal), refused);
        // Opening balance equity is the balancing figure: a row of it in the file is refused,
        // and its fault names the row.
        var evil = Path.Combine(dirD, "opening-equity.xlsx");
        // keep still holds its typed line, and a fresh blank template is written for this case
        // alone.
        keep.SaveOpeningTemplate(evil);
        // Only the appended equity row carries an amount, so the whole refusal must be that one
        // row's message.
        Fill(evil, "Opening balances", ws => { equityRow = Row(ws, "3900").RowNumber(); ws.Cell(equityRow, 3).Value = -212500.50m; });
        Check("...opening balance equity in the file is refused as the balancing figure, by its row",
              keep.ImportOpening(evil) == $"Nothing was imported. Row {equityRow}: opening balance equity is the balancing figure; it is computed, not entered.", "");
        // Nothing filled in is said so, and a file that is not a workbook is refused whole.
        var blankFile = Path.Combine(dirD, "opening-blank.xlsx");
        // A template saved and imported unchanged gets its own message, which does not begin with
        // the refusal prefix.
        keep.SaveOpeningTemplate(blankFile);
        Check("...a template with no balance in it says so",
              keep.ImportOpening(blankFile) == "The spreadsheet has no balance to import: put a debit or a credit beside an account.", "");
        var notExcel = Path.Combine(dirD, "notes.xlsx");
        // Plain text under an .xlsx name cannot open as a workbook, so the read must fail as a
        // whole.
        File.WriteAllText(notExcel, "not a workbook");
        // SpreadsheetTemplate.Read is called directly here; the draft it returns carries Lines and
        // Refusals, tested separately.
        var draft = SpreadsheetTemplate.Read(notExcel, TemplateKind.Opening);
        Check("a file that is not a workbook is refused whole, saying what to try",
              draft.Lines.Count == 0 && draft.Refusals.SequenceEqual(["notes.xlsx could not be read as a spreadsheet. If it is open in Excel, save and close it, then import again."]),
              string.Join(" ", draft.Refusals));
        // A workbook with no sheet of the template's name is refused by name; one whose
        // headings are not the template's is refused by its cell, so a swapped debit and
        // credit cannot import back to front.
        var otherWorkbook = Path.Combine(dirD, "other.xlsx");
        // This workbook has a Sheet1 and no Journal sheet, so reading it as a journal template
        // must fail on the sheet name.
        using (var other = new ClosedXML.Excel.XLWorkbook())
        {
            other.Worksheets.Add("Sheet1").Cell(1, 1).Value = "x";
            other.SaveAs(otherWorkbook);
        }
        // Single() throws unless exactly one refusal comes back, so any extra message fails the
        // check.
        Check("...as is a workbook with no sheet of the template's name",
              SpreadsheetTemplate.Read(otherWorkbook, TemplateKind.Journal).Refusals.Single()
                  == "other.xlsx has no sheet named Journal, so it is not GardeLia's journal template. Download the template and copy your lines into it.", "");
        var swapped = Path.Combine(dirD, "shuffled.xlsx");
        keep.SaveOpeningTemplate(swapped);
        Fill(swapped, "Opening balances", ws =>
        {
            // Swapping only the Debit and Credit headings leaves a workbook that would otherwise
            // read, so the heading test is what refuses it.
            ws.Cell(1, 3).Value = "Credit"; ws.Cell(1, 4).Value = "Debit";
        });
        Check("...and one whose headings are not the template's, so a swapped debit and credit cannot import back to front",
              SpreadsheetTemplate.Read(swapped, TemplateKind.Opening).Refusals.Single()
                  .StartsWith("Row 1 of the Opening balances sheet should read Account code, Account name, Debit, Credit", StringComparison.Ordinal), "");
        // A template that cannot be written says so rather than failing.
        Check("a template saved where it cannot be written says so rather than failing",
              keep.SaveOpeningTemplate(Path.Combine(notExcel, "t.xlsx"))?.StartsWith("The template could not be saved as t.xlsx.", StringComparison.Ordinal) == true, "");

        // The journals template: the same screen as New journal, and a filled one becomes a
        // proposal that the accountant accepts.
        using var books = BooksFile.Create(Path.Combine(dirD, "demo.books"), ScalePass);
        // The demo data supplies the PCP company, its accounts and its properties, which every
        // journal check below relies on.
        DemoBooks.SeedDemoBooks(books);
        var queue = new ReviewQueue(books);
        var jvm = NewJournal();
        // The first number issued is kept, so the proposal, the next form's number and the posted
        // journal can all be matched against it.
        jvm.IssueDocNo(books);
        var firstNumber = jvm.DocNo;
        var journalBlank = Path.Combine(dirD, "gardelia-journal-template.xlsx");
        // SaveTemplate returns null on success and reports the saved path at the start of Notice.
        Check("the journal template saves and says where",
              jvm.SaveTemplate(journalBlank) == null
              && jvm.Notice?.StartsWith($"Template saved to {journalBlank}.", StringComparison.Ordinal) == true, "");
        var headed = false; var listed = false; var helpSheet = false;
        using (var book = new ClosedXML.Excel.XLWorkbook(journalBlank))
        {
            var ws = book.Worksheet("Journal");
            // The template must have exactly the six journal headings and nothing below them, so a
            // fresh journal has no lines.
            headed = Enumerable.Range(1, 6).Select(c => ws.Cell(1, c).GetString()).SequenceEqual(SpreadsheetTemplate.JournalColumns)
                     && ws.LastRowUsed().RowNumber() == 1;
            var day = book.Worksheet("Accounts and properties");
            // Column 1 of the helper sheet holds account codes below a heading; every PCP account
            // must appear there.
            var codes = day.Column(1).CellsUsed().Skip(1).Select(c => c.GetString()).ToHashSet();
            listed = books.GetAccounts("PCP").All(a => codes.Contains(a.Code));
            var dep = day.Column(4).CellsUsed().Skip(1).Select(c => c.GetString()).ToHashSet();
            // Column 4 holds property ids below a heading. The two demo properties and the
            // overhead bucket must be listed.
            helpSheet = dep.Contains("PCP-01") && dep.Contains("PCP-02") && dep.Contains("__OVERHEAD__");
        }
        Check("...headed with its six columns, no lines, and the books' accounts and properties on a second sheet to copy from",
              headed && listed && helpSheet, "");
        // The account codes as text and marked, and the journal's own code column with them.
        var jz = XlsxTextAudit.Read(journalBlank);
        // Three marked ranges are expected here, against one for the opening template.
        Check("...the listed codes stored as text and marked, with the journal's own code column, so Excel flags none of them",
              jz.Ranges == 3 && jz.Flaggable > 0 && jz.Uncovered.Count == 0, $"{jz.Flaggable} codes read as numbers, {jz.Uncovered.Count} unmarked, {jz.Ranges} range(s)");
        Fill(journalBlank, "Journal", ws =>
        {
            // The rows balance: 8400 debit against 8000 + 400 credits. Row 2 gives the code as a
            // number, row 3 names the property in lower case, and row 4 gives the amount as text.
            ws.Cell(2, 1).Value = 1100; ws.Cell(2, 3).Value = "PCP-01"; ws.Cell(2, 5).Value = 8400;
            ws.Cell(3, 1).Value = "4100"; ws.Cell(3, 2).Value = "whatever the user calls it";
            ws.Cell(3, 3).Value = "pcp-01"; ws.Cell(3, 4).Value = "June rent, unit 4"; ws.Cell(3, 6).Value = 8000;
            ws.Cell(4, 1).Value = "2300"; ws.Cell(4, 3).Value = "PCP-01"; ws.Cell(4, 6).Value = "400.00";
        });
        // Journal and queue counts are taken first, to prove the import posts nothing and adds
        // exactly one proposal.
        var before = books.GetJournalSources().Count;
        var queued = queue.PendingCount();
        // The form's description and counterparty are set before import, and the proposal must
        // carry both.
        jvm.Description = "June rent from the old system";
        jvm.Counterparty = "Old system";
        // On success Import returns the confirmation message. On refusal it returns null and sets
        // PostError.
        var journalImported = jvm.Import(journalBlank, books, queue);
        // SingleOrDefault throws if two spreadsheet_import proposals are pending for PCP, so a
        // duplicate filing fails here.
        var proposed = queue.Pending("PCP").SingleOrDefault(i => i.Draft.SourceType == "spreadsheet_import");
        Check("a filled journal template becomes ONE journal in the review queue, and nothing posts",
              journalImported == $"Journal {firstNumber}, 3 lines from {"gardelia-journal-template.xlsx"}, went to the review queue. It posts when you accept it on Review."
              && proposed != null && books.GetJournalSources().Count == before, journalImported ?? jvm.PostError ?? "");
        Check("...exactly one proposal: the queue grew by one, whatever the number of rows", queue.PendingCount() == queued + 1, $"{queued} then {queue.PendingCount()}");
        // The expected date is the one NewJournal sets on the form, and the workbook's file name
        // becomes the source document id.
        Check("...dated, described and numbered by the form, the file named as its source, the counterparty carried",
              proposed?.Draft is { } pd && pd.Description == "June rent from the old system" && pd.SourceDocumentId == "gardelia-journal-template.xlsx"
              && pd.DocNo is var pn && pn == firstNumber && pd.PostingDate == new DateOnly(2025, 6, 30) && pd.CounterpartyName == "Old system", "");
        // Row 3 keeps its own description. Rows 2 and 4 left it blank and take the journal's, and
        // the name column is ignored.
        Check("...its lines the spreadsheet's: the numeric code read as 1100, the property in the books' own case, a blank description the journal's",
              proposed?.Draft.Lines is { Count: 3 }
              && proposed.Draft.Lines[0] == new LineDraft("PCP", "1100", "PCP-01", Fils.FromMajor(8400), Fils.Zero, "June rent from the old system")
              && proposed.Draft.Lines[1] == new LineDraft("PCP", "4100", "PCP-01", Fils.Zero, Fils.FromMajor(8000), "June rent, unit 4")
              && proposed.Draft.Lines[2] == new LineDraft("PCP", "2300", "PCP-01", Fils.Zero, Fils.FromMajor(400), "June rent from the old system"),
              proposed == null ? "" : string.Join("; ", proposed.Draft.Lines.Select(l => $"{l.AccountCode} {l.PropertyId} {l.Debit}/{l.Credit} {l.Description}")));
        Check("the source reads \"imported from a spreadsheet\" on screen", SurfaceData.SourceName("spreadsheet_import") == "imported from a spreadsheet", "");
        // The number skips the one waiting on Review, so the proposal is not confused with it.
        var next = NewJournal();
        next.IssueDocNo(books);
        // The digits after the CJ- prefix must rise by exactly one. For example, CJ-7 waiting on
        // Review makes the next form CJ-8.
        Check("the form's next number skips the one waiting in the queue, so the two can never share it",
              next.DocNo != firstNumber && next.DocNo == JournalEntryVm.NextNumber(books)
              && int.Parse(next.DocNo["CJ-".Length..]) == int.Parse(firstNumber["CJ-".Length..]) + 1, $"{firstNumber} then {next.DocNo}");
        // Accepted on Review, posted as filed.
        var accepted = queue.Accept(proposed!.Id);
        Check("accepted on Review, it posts as filed", accepted.Posted
              && books.GetJournalSources().Count(source => source.DocNo == firstNumber) == 1, accepted.Message ?? "");
        // An import with no description asks for it first.
        var typeFirst = NewJournal();
        // This count is the baseline for every refusal below. Each one must leave the PCP queue at
        // this size.
        var pending = queue.PendingCount("PCP");
        // The form has no description yet, so the import stops before reading the file.
        Check("an import with no description asks for it first: the lines become one journal under it",
              typeFirst.Import(journalBlank, books, queue) == null
              && typeFirst.PostError == "Type the journal's description first: the spreadsheet's lines become one journal under it.", "");
        // ...an unknown property and an unknown account are refused by row, not taken up.
        var unknown = Path.Combine(dirD, "journal-bad.xlsx");
        jvm.SaveTemplate(unknown);
        Fill(unknown, "Journal", ws =>
        {
            // Row 2 names an unknown property, row 3 an unknown account, and row 4 no property.
            // The refusal joins the three messages in row order.
            ws.Cell(2, 1).Value = "1100"; ws.Cell(2, 3).Value = "PCP-09"; ws.Cell(2, 5).Value = 100;
            ws.Cell(3, 1).Value = "8888"; ws.Cell(3, 3).Value = "PCP-01"; ws.Cell(3, 6).Value = 100;
            ws.Cell(4, 1).Value = "4100"; ws.Cell(4, 6).Value = 1;            // a line with no property
        });
        // One form is reused for three refused files; each refusal replaces PostError, so each
        // check tests only its own file.
        var refusing = NewJournal();
        refusing.Description = "Refused";
        Check("unknown properties and accounts, and a line with no property, are refused by row, and nothing is filed",
              refusing.Import(unknown, books, queue) == null && queue.PendingCount("PCP") == pending
              && refusing.PostError == "Nothing was imported. Row 2: there is no property PCP-09. Row 3: there is no account 8888. Row 4: every line needs a property (or the overhead bucket).", refusing.PostError ?? "");
        // ...and lines that do not balance are refused with the difference.
        var lopsided = Path.Combine(dirD, "journal-lopsided.xlsx");
        jvm.SaveTemplate(lopsided);
        Fill(lopsided, "Journal", ws =>
        {
            ws.Cell(2, 1).Value = "1100"; ws.Cell(2, 3).Value = "PCP-01"; ws.Cell(2, 5).Value = 100;
            ws.Cell(3, 1).Value = "4100"; ws.Cell(3, 3).Value = "PCP-01"; ws.Cell(3, 6).Value = 90;
        });
        Check("...and lines out of balance are refused with the difference",
              refusing.Import(lopsided, books, queue) == null
              && refusing.PostError == "Nothing was imported. The spreadsheet's lines are out of balance by 10.00 Dr."
              && queue.PendingCount("PCP") == pending, refusing.PostError ?? "");
        // ...and an empty template says it is empty.
        var empty = Path.Combine(dirD, "journal-empty.xlsx");
        // A freshly saved template has headings only, so the import must report no lines rather
        // than an imbalance.
        jvm.SaveTemplate(empty);
        Check("...and an empty template says it has no lines",
              refusing.Import(empty, books, queue) == null
              && refusing.PostError == "The spreadsheet has no lines to import: one row is one line, below the headings.", "");
        // One bad row among good ones refuses the whole sheet by its row, and the form is kept.
        var mixed = Path.Combine(dirD, "journal-mixed.xlsx");
        jvm.SaveTemplate(mixed);
        Fill(mixed, "Journal", ws =>
        {
            ws.Cell(2, 1).Value = "1100"; ws.Cell(2, 3).Value = "PCP-01"; ws.Cell(2, 5).Value = 300;
            ws.Cell(3, 1).Value = "4100"; ws.Cell(3, 3).Value = "PCP-01"; ws.Cell(3, 6).Value = 200;
            // Row 4's credit has letters where digits belong, so this one row refuses the whole
            // sheet despite two good rows.
            ws.Cell(4, 1).Value = "4100"; ws.Cell(4, 3).Value = "PCP-01"; ws.Cell(4, 6).Value = "1OO.00";
        });
        var twoGood = NewJournal();
        twoGood.Description = "Two good rows and one bad";
        var postedBefore = books.GetJournalSources().Count;
        // The description typed on the form must survive the refusal, so the user can fix the
        // sheet and import again.
        Check("one bad row among good ones refuses the whole sheet, by its row: nothing queued, nothing posted, the form kept",
              twoGood.Import(mixed, books, queue) == null && queue.PendingCount("PCP") == pending
              && books.GetJournalSources().Count == postedBefore
              && twoGood.PostError == "Nothing was imported. Row 4: the credit \"1OO.00\" is not an amount (a negative goes in the other column)."
              && twoGood.Description == "Two good rows and one bad", twoGood.PostError ?? "");
        // ...a sheet that breaks a posting rule is refused at import, in the engine's words.
        var unallocated = Path.Combine(dirD, "journal-unallocated.xlsx");
        jvm.SaveTemplate(unallocated);
        Fill(unallocated, "Journal", ws =>
        {
            // Both rows read without fault; only the posting rules refuse income carrying the
            // UNALLOCATED bucket, so this proves those rules run at import.
            ws.Cell(2, 1).Value = "1100"; ws.Cell(2, 3).Value = "__UNALLOCATED__"; ws.Cell(2, 5).Value = 50;
            ws.Cell(3, 1).Value = "4100"; ws.Cell(3, 3).Value = "__UNALLOCATED__"; ws.Cell(3, 6).Value = 50;
        });
        var noProperty = NewJournal();
        noProperty.Description = "Income with no property";
        Check("a sheet that reads cleanly but breaks a posting rule is refused at import in the engine's words, not left to fail on Review",
              noProperty.Import(unallocated, books, queue) == null && queue.PendingCount("PCP") == pending
              && noProperty.PostError?.StartsWith("Nothing was imported. ", StringComparison.Ordinal) == true
              && noProperty.PostError.Contains("cannot carry the UNALLOCATED bucket", StringComparison.Ordinal), noProperty.PostError ?? "");
        // ...and a journal dated in a closed month is refused whole, then filed once dated in the open one.
        new PostingEngine(books).ClosePeriod("PCP", "2025-05");
        var may = Path.Combine(dirD, "journal-may.xlsx");
        jvm.SaveTemplate(may);
        Fill(may, "Journal", ws =>
        {
            ws.Cell(2, 1).Value = "1100"; ws.Cell(2, 3).Value = "PCP-01"; ws.Cell(2, 5).Value = 75;
            ws.Cell(3, 1).Value = "4100"; ws.Cell(3, 3).Value = "PCP-01"; ws.Cell(3, 6).Value = 75;
        });
        var closedMonth = NewJournal();
        // The posting date is moved to the last day of the closed month; the refusal must equal
        // the engine's own closed-month text behind the usual prefix.
        closedMonth.PostingDateText = new DateOnly(2025, 5, 31).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        closedMonth.Description = "Dated in a closed month";
        Check("a journal dated in a closed month is refused whole with the reason and the open month to use, and nothing is queued",
              closedMonth.Import(may, books, queue) == null && queue.PendingCount("PCP") == pending
              && closedMonth.PostError == "Nothing was imported. " + PostingEngine.ClosedMonthRefusal(books, "PCP", "2025-05")
              && closedMonth.PostError.Contains("May 2025 is a closed period", StringComparison.Ordinal)
              && closedMonth.PostError.Contains("June 2025 or later", StringComparison.Ordinal), closedMonth.PostError ?? "");
        // Moving the date back to the open month with the same sheet must file a proposal, growing
        // the queue by one past the baseline.
        closedMonth.PostingDateText = new DateOnly(2025, 6, 30).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        Check("...and the same sheet dated in the open month is filed",
              closedMonth.Import(may, books, queue) != null && queue.PendingCount("PCP") == pending + 1, closedMonth.PostError ?? "");

        // A fresh New journal form on the demo company, dated 30 June 2025 like the proposals checked above.
        JournalEntryVm NewJournal() =>
            new("PCP", books.GetAccounts("PCP"), books.GetProperties("PCP").Select(p => p.Id).ToList())
            { PostingDateText = new DateOnly(2025, 6, 30).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) };

        // Zero rows are dropped and the rest sorted ordinally by account code, so two trial
        // balances compare as one string whatever their row order.
        string Rows(TrialBalance trialBalance) =>
            string.Join("; ", trialBalance.Rows.Where(r => !r.Debit.IsZero || !r.Credit.IsZero)
                .OrderBy(r => r.AccountCode, StringComparer.Ordinal)
                .Select(r => $"{r.AccountCode} {r.Debit}/{r.Credit}"));
    }
}
