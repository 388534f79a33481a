/*
 * Drives the shell's journal form, bank import, report exports and date reading end to end, and
 * passes each outcome to Check with a label and a detail string. JournalFeedback and FxBankScreen
 * each seed fresh demo books in their own subfolder of dir and build a MainWindow over them. They
 * then find buttons, text boxes and grids by walking the window's RoutedContent. FxBank opens
 * sample books instead and calls the banking session, the export view model and the exporters
 * directly. Within each method the checks run in order on shared state, so later checks depend on
 * what earlier posts, imports and exports left behind. DateShorthand pins today so that readings
 * taking the current year are fixed.
 */
using System.IO;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using GardeLia.Banking;
using GardeLia.Kernel;
using GardeLia.Rendering;

namespace GardeLia.Shell;

internal static partial class Gate
{
    /// <summary>
    /// A new journal re-checks its fields as they are typed, and once
    /// posted says what Post did and where the journal is listed.
    /// </summary>
    private static void JournalFeedback(string dir)
    {
        // Fills the first two lines of bg as one balanced pair for the same property: a debit of
        // amount to 1100, then a credit of the same amount to 4100. CommitLine runs after the
        // first line is filled. Writing Lines[1] needs a second line to exist by then. The amount
        // goes in as text, so "125.5" reaches the form as it would be typed.
        void Lines(JournalEntryVm bg, string amount)
        {
            bg.Lines[0].AccountCode = "1100"; bg.Lines[0].PropertyId = "PCP-02";
            bg.Lines[0].DebitText = amount;
            bg.CommitLine();
            bg.Lines[1].AccountCode = "4100"; bg.Lines[1].PropertyId = "PCP-02";
            bg.Lines[1].CreditText = amount;
        }

        // Raises Click as a routed event, as a press would, and returns true so it can sit inside
        // a && chain after the IsEnabled test. Because && short-circuits, a missing or dimmed
        // button is never pressed.
        static bool Press(ButtonBase bs)
        {
            bs.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            return true;
        }

        Console.WriteLine();
        Console.WriteLine("New journal re-checks its fields and says what Post did (D-305):");
        // Each run works in its own subfolder. CreateDirectory does nothing when the folder
        // already exists.
        string wd = Path.Combine(dir, "d305-journal-feedback");
        Directory.CreateDirectory(wd);
        using BooksFile jb = BooksFile.Create(Path.Combine(wd, "demo.books"), ScalePass);
        DemoBooks.SeedDemoBooks(jb);
        // asOf pins the window's today to 30 June 2025, and the listing windows checked below are
        // measured from that date. The settings path points inside the work folder.
        MainWindow jw = new(jb, "PCP", ScalePass,
            asOf: new DateOnly(2025, 6, 30),
            settingsPath: Path.Combine(wd, "settings-never-written.json"));

        // Each lookup starts again from the current RoutedContent passed through Measured. Queries
        // therefore see the screen after the latest route or edit, not an earlier one.
        FrameworkElement Shown() => Measured(jw.RoutedContent);

        // Collects every button under the shown content and returns the first whose label matches
        // exactly, or null. Callers test IsEnabled with a property pattern, so a missing button
        // fails the check instead of throwing.
        ButtonBase? ButtonLabelled(string label)
        {
            var bs = new List<ButtonBase>();
            CollectButtons(Shown(), bs);
            return bs.FirstOrDefault(x => LabelOf(x) == label);
        }

        ButtonBase? PostButton() => ButtonLabelled("Post");

        ButtonBase? ClearFilterButton() => ButtonLabelled("Clear filter");

        // Text boxes are found by their automation name, which carries the field's label. The
        // result is null when no box has that name.
        TextBox? Box(string label) => Descendants<TextBox>(Shown())
            .FirstOrDefault(x => AutomationProperties.GetName(x) == label);

        // The documents Posted journals lists as it opens.
        List<string> PostedDocuments()
        {
            // Routes to the list before reading it, then takes the Document column of the first
            // grid shown. With no grid the result is an empty list, so Any is simply false.
            jw.RouteToTab(Section.Journals, "Posted journals, most recent first");
            DataGrid? grid = Descendants<DataGrid>(Shown()).FirstOrDefault();
            return grid == null ? new List<string>() : ColumnValues(grid, "Document").ToList();
        }

        // The newest journal date, or June 30, 2025 when none is later.
        DateOnly jposted = jb.LatestJournalDate("PCP") is { } jlatest && jlatest > new DateOnly(2025, 6, 30) ? jlatest : new DateOnly(2025, 6, 30);

        // Balanced lines with no description: the reason shows as they are
        // typed, and Post is dimmed.
        jw.RouteToTab(Section.Journals, "New journal");
        // LiveEntry is the form's view model. The posting date is written in the entry's own
        // DateFormat with the invariant culture, so the text parses back as the same date whatever
        // the machine's culture is.
        JournalEntryVm br = jw.LiveEntry;
        br.PostingDateText = jposted.ToString(br.DateFormat, CultureInfo.InvariantCulture);
        // 8400 on both sides balances the lines but leaves the description empty, so the
        // description is the only thing left to block Post.
        Lines(br, "8400");
        // Routes again after editing the view model directly, so the checks below look at the tab
        // as shown after those edits.
        jw.RouteToTab(Section.Journals, "New journal");
        Check("lines entered with no description: the form says it needs one, and Post is dimmed",
            HasText(Shown(), "The journal needs a description.") && PostButton() is { IsEnabled: false }, "");

        // The description is typed into the box rather than set on br. The check then tests that
        // the box's text reaches the view model and re-checks the form without any line being
        // touched.
        TextBox? description = Box("Description");
        if (description != null)
            description.Text = "Rent for June, Cedar Court";
        Check("typing the description into its box re-checks at once: the stale line goes and Post lights, no line touched",
            description != null && br.Description == "Rent for June, Cedar Court"
                && !HasText(Shown(), "The journal needs a description.") && HasText(Shown(), "Ready to post")
                && PostButton() is { IsEnabled: true },
            description != null ? $"post enabled {PostButton()?.IsEnabled}" : "no Description box");

        // The date box's name embeds the format in lower case. For example, a DateFormat of
        // "dd/MM/yyyy" gives the name "Date (dd/mm/yyyy)".
        TextBox? date = Box("Date (" + br.DateFormat.ToLowerInvariant() + ")");
        if (date != null)
            date.Text = "not a date";
        // The error quotes the bad text back inside double quotes.
        Check("...and so does the date: a bad one is named at once and Post dims",
            date != null && HasText(Shown(), "\"not a date\" is not a date.") && PostButton() is { IsEnabled: false }, "");
        // Restoring a good date must light Post again, showing that the check recovers as well as
        // fails.
        if (date != null)
            date.Text = jposted.ToString(br.DateFormat, CultureInfo.InvariantCulture);
        Check("...and a good one lights Post again", PostButton() is { IsEnabled: true }, "");

        // Pressing Post clears the form and says what was posted, and where.
        string number = br.DocNo;
        string postedOn = jposted.ToString(br.DateFormat, CultureInfo.InvariantCulture);
        // The expected confirmation is built from the same number and date text. The amount 8400
        // is expected as 8,400.00, with two decimals and a thousands separator.
        string confirmation = $"Posted {number} on {postedOn}: 2 lines, debits = credits 8,400.00. It is at the top of Posted journals.";
        ButtonBase? post = PostButton();
        // Post is pressed through its Click event, so the button's own wiring is exercised. If the
        // button is missing, post is null and the check fails on post != null.
        post?.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        // Passes only if the journal headers hold the number (compared against Item2), LiveEntry
        // is a new entry with an empty description and another number, and the confirmation is on
        // screen.
        Check("pressing Post posts the journal and the cleared form says what was posted, and where it is",
            post != null && jb.GetJournalHeaders().Any(h => h.Item2 == number)
                && jw.LiveEntry is { } fresh && fresh.Description == "" && fresh.DocNo != number
                && HasText(Shown(), confirmation),
            confirmation);

        jw.RouteToTab(Section.Journals, "Posted journals, most recent first");
        DataGrid? postedGrid = Descendants<DataGrid>(Shown()).FirstOrDefault();
        // Takes the first row of the Document column, or "no grid" when the list shows none. The
        // check matches by prefix, so the row passes as long as it begins with the number.
        string firstRow = postedGrid == null ? "no grid" : ColumnValues(postedGrid, "Document").FirstOrDefault() ?? "";
        Check("...and the posted journal IS the first row of Posted journals",
            firstRow.StartsWith(number, StringComparison.Ordinal), firstRow);
        // Visiting the list and coming back must leave the confirmation in place. Only an edit
        // removes it, as the next check shows.
        jw.RouteToTab(Section.Journals, "New journal");
        Check("...and the confirmation is still on the form after looking", HasText(Shown(), confirmation), "");
        JournalEntryVm entry = jw.LiveEntry;
        // Setting the description on the fresh entry is the edit. With no lines entered yet, the
        // form's own state is then the no-lines message.
        entry.Description = "Next one";
        Check("...until the next edit: typing on the fresh form replaces the confirmation with the form's own state",
            !HasText(Shown(), confirmation) && HasText(Shown(), "The journal has no lines."), "");

        // A back-dated post inside the last three months says where it is listed.
        jw.RouteToTab(Section.Journals, "New journal");
        entry = jw.LiveEntry;
        // 15 May 2025 is earlier than the newest journal. It still falls after 30 March 2025, the
        // date the list opens from as the back-dated case below names, so the message names the
        // date it is listed under.
        DateOnly mid = new(2025, 5, 15);
        entry.PostingDateText = mid.ToString(entry.DateFormat, CultureInfo.InvariantCulture);
        Lines(entry, "60");
        jw.RouteToTab(Section.Journals, "New journal");
        string midNo = entry.DocNo;
        string midOn = mid.ToString(entry.DateFormat, CultureInfo.InvariantCulture);
        // 60 is expected as 60.00. The sentence names the posting date twice: once as when it was
        // posted and once as where it is listed.
        string midText = $"Posted {midNo} on {midOn}: 2 lines, debits = credits 60.00. Posted journals runs most recent first, so it is listed under {midOn}.";
        ButtonBase? postMid = PostButton();
        // Press sits after IsEnabled in the chain, so the post happens only when the button is
        // there and enabled.
        Check("a back-dated post inside the last three months says where it is listed, not that it is at the top",
            postMid != null && postMid.IsEnabled && Press(postMid) && HasText(Shown(), midText), midText);
        Check("...and it IS in Posted journals as the list opens",
            PostedDocuments().Any(d => d.StartsWith(midNo, StringComparison.Ordinal)), "");

        // A post dated before the list's opening window says how to see it.
        jw.RouteToTab(Section.Journals, "New journal");
        entry = jw.LiveEntry;
        entry.Description = "Back-dated rent";
        // 15 March 2025 falls before 30 March 2025, three months before the window's asOf of 30
        // June. The post is therefore outside Posted journals as the list opens.
        DateOnly back = new(2025, 3, 15);
        entry.PostingDateText = back.ToString(entry.DateFormat, CultureInfo.InvariantCulture);
        // "125.5" as typed is expected back as 125.50 in the confirmation.
        Lines(entry, "125.5");
        jw.RouteToTab(Section.Journals, "New journal");
        string backNo = entry.DocNo;
        string backOn = back.ToString(entry.DateFormat, CultureInfo.InvariantCulture);
        string opensOn = new DateOnly(2025, 3, 30).ToString(entry.DateFormat, CultureInfo.InvariantCulture);
        // The sentence names the opening date and both ways to reach the entry: Clear filter, or a
        // Dated from of the posting date or earlier.
        string backText = $"Posted {backNo} on {backOn}: 2 lines, debits = credits 125.50. Posted journals opens on entries dated from {opensOn}, so to see it there press Clear filter, or set Dated from to {backOn} or earlier.";
        ButtonBase? postBack = PostButton();
        // The last clause rules out the in-window wording, so the two kinds of message cannot show
        // together.
        Check("N9 D2: a post dated before the window Posted journals opens on says so, and how to see it",
            postBack != null && postBack.IsEnabled && Press(postBack) && HasText(Shown(), backText)
                && !HasText(Shown(), "so it is listed under"), backText);
        // Negative control: the list as it opens must not hold the back-dated entry, which bears
        // out what the sentence says.
        Check("...and that is true: the list as it opens does not hold it",
            !PostedDocuments().Any(d => d.StartsWith(backNo, StringComparison.Ordinal)), "");
        Check("...and the panel carries the two controls the sentence names",
            ClearFilterButton() != null && HasText(Shown(), "Dated from"), "");
        ButtonBase? clear = ClearFilterButton();
        // Pressing Clear filter and then reading the list again must show the back-dated entry.
        Check("...and pressing Clear filter there lists it",
            clear != null && Press(clear) && PostedDocuments().Any(d => d.StartsWith(backNo, StringComparison.Ordinal)), "");

        // A refused Post says why, and the refusal goes once it is answered.
        jw.RouteToTab(Section.Journals, "New journal");
        entry = jw.LiveEntry;
        // Fills lines on the entry without setting a description there, then calls Post on the
        // view model with null as its second argument. This bypasses the dimmed button, so the
        // refusal path is reached.
        Lines(entry, "10");
        entry.Post(jb, null);
        jw.RouteToTab(Section.Journals, "New journal");
        Check("Post refused for want of a description says so, and posts nothing",
            HasText(Shown(), "The journal needs a description.") && entry.PostError != null, "");
        // The null-forgiving operator assumes the Description box is shown. Without it this line
        // throws instead of failing a check.
        Box("Description")!.Text = "Answered";
        // Typing the description must clear PostError and light Post again without another Post
        // attempt.
        Check("...and typing the description retires the refusal at once",
            entry.PostError == null && !HasText(Shown(), "The journal needs a description.")
                && PostButton() is { IsEnabled: true }, "");
    }

    /// <summary>
    /// FX bank: a statement in a currency other than the books' is
    /// refused, a repeat export into the same folder succeeds, and three
    /// exports name their rows as the screens do.
    /// </summary>
    private static void FxBank(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("fx-bank: statement currency, repeat exports, the export folder, and names in three exports:");

        // The sample books are created and opened in this folder. The statement files and both
        // export folders go here too.
        string folder = Path.Combine(dir, "fx-bank");
        using BooksFile b = BooksFile.Open(SampleBooks.Create(folder), "sample", null);
        // The books' currency is read from entity PCP. claimed is whichever of GBP and USD differs
        // from it: GBP books get USD, and any other currency gets GBP. The foreign statement's
        // currency therefore never matches.
        string baseCurrency = b.GetEntities().First(e => e.Id == "PCP").BaseCurrency;
        string claimed = baseCurrency == "GBP" ? "USD" : "GBP";
        // Takes the first bank account of PCP; both statements are loaded against it.
        BankAccount onPcp = b.GetBankAccounts("PCP").First();

        // A statement in the other currency is refused, saying why and how
        // to act on it.
        string wrong = Path.Combine(folder, "foreign.sta");
        // StatementIn builds the same statement with only its currency changed. The tag FXB1 sets
        // it apart from the own-currency file.
        File.WriteAllText(wrong, StatementIn(claimed, "FXB1"));
        // Parses the file directly first, confirming the statement itself carries the claimed
        // currency before the refusal is tested.
        Check($"the statement file's own currency is read ({claimed})",
            Mt940Import.Parse(File.ReadAllText(wrong)).Statements.FirstOrDefault()?.Currency
                == claimed, "");
        // Counts the stored statements before the load, so "nothing was stored" can be checked as
        // no change.
        int heldBefore = b.GetBankStatements("PCP").Count;
        var session = new BankingSession();
        // Load returns false when it refuses, and Problem then holds the message the next checks
        // inspect.
        bool imported = session.Load(b, "PCP", wrong, onPcp.Id);
        string problem = session.Problem ?? "";
        Check($"a statement in {claimed} is refused by books kept in {baseCurrency}",
            !imported && problem.StartsWith(
                $"This statement is in {claimed} and these books are kept in {baseCurrency}, so nothing was imported", StringComparison.Ordinal),
            imported ? "it imported" : problem);
        Check("...saying why, in the contract scan's words: no multi-currency, and no invented rate",
            problem.Contains("multi-currency is not in this version, and converting here would invent a rate", StringComparison.Ordinal),
            problem);
        Check("...and carrying its fix: a statement for an account in the books' currency, or books of its own",
            problem.Contains($"Import the statement of a bank account held in {baseCurrency}", StringComparison.Ordinal)
                && problem.Contains($"books of its own, created in {claimed}", StringComparison.Ordinal), problem);
        Check("...and nothing was stored", b.GetBankStatements("PCP").Count == heldBefore,
            $"{b.GetBankStatements("PCP").Count} held");
        // Build for account 1200 must carry the currency phrase in its Problem, so the refusal
        // reaches what the screen is built from.
        Check("...and the refusal is put on the screen", session.Build(b, "PCP", "1200", null).Problem
                .Contains($"is in {claimed}", StringComparison.Ordinal), "");

        // The same statement in the books' own currency is imported.
        string own = Path.Combine(folder, "own.sta");
        File.WriteAllText(own, StatementIn(baseCurrency, "FXB2"));
        // The same session then loads the own-currency statement, and the stored count must rise
        // by exactly one.
        Check($"control: a statement in {baseCurrency} imports",
            session.Load(b, "PCP", own, onPcp.Id)
                && b.GetBankStatements("PCP").Count == heldBefore + 1, session.Problem ?? "");

        // A SECOND export of the same report into the same folder SUCCEEDS: it
        // replaces its own files and says so, instead of refusing.
        string onceFolder = Path.Combine(folder, "exports-twice");
        // Sets up a trial balance export for 30 June 2025 into exports-twice. The first Run must
        // write four files, replace none, and report only the folder.
        var first = new ExportDialogVm("Trial balance", new DateOnly(2025, 6, 30),
            "yyyy-MM-dd", 12, onceFolder);
        Check("the first export of a report writes its files, replacing nothing",
            first.Run(b, "PCP") && first.Written.Count == 4 && first.Replaced.Count == 0
                && first.DoneText == $"Written into {onceFolder}", first.Problem ?? first.DoneText ?? "");
        // A second view model over the same folder. Run must succeed with no Problem, Written must
        // list the same four files in the same order, and Replaced must count all four.
        var second = new ExportDialogVm("Trial balance", new DateOnly(2025, 6, 30),
            "yyyy-MM-dd", 12, onceFolder);
        bool secondOk = second.Run(b, "PCP");
        Check("the same report into the same folder again SUCCEEDS, with no 'wrote nothing'",
            secondOk && second.Problem == null, second.Problem ?? "");
        Check("...counting the four files it rewrote, and naming them",
            second.Written.Count == 4 && second.Written.SequenceEqual(first.Written),
            string.Join(", ", second.Written));
        Check("...and saying plainly that it replaced the earlier files",
            second.Replaced.Count == 4 && second.DoneText ==
                $"Written into {onceFolder}, replacing the earlier files of the same name", second.DoneText ?? "");
        Check("an export screen opened with the folder last chosen keeps it",
            new ExportDialogVm("Balance sheet", new DateOnly(2025, 6, 30), "yyyy-MM-dd", 12,
                onceFolder).Folder == onceFolder, "");
        // null! passes null past the parameter's annotation, so the fallback to DefaultFolder is
        // tested.
        Check("...and with none falls back to the default exports folder",
            new ExportDialogVm("Balance sheet", new DateOnly(2025, 6, 30), "yyyy-MM-dd", 12,
                null!).Folder == ExportDialogVm.DefaultFolder, "");
        // The expected label is chosen by the platform the check runs on.
        Check("the open-folder button is 'Show in Finder' on a Mac and 'Open folder' elsewhere",
            ExportDialogVm.OpenFolderLabel == (OperatingSystem.IsMacOS() ? "Show in Finder" : "Open folder"),
            ExportDialogVm.OpenFolderLabel);
        Check("...and it opens the folder the run wrote into", second.WrittenFolder == onceFolder,
            second.WrittenFolder ?? "none");

        // A column's stored code goes to neither exported grid as itself: the
        // rent roll prints a lease's type by its name, the owner statement
        // prints the overhead row's reserved property marker as the screens
        // do, and the balance sheet names the result line.
        string namesFolder = Path.Combine(folder, "exports-names");
        // The same date serves as all three date arguments of each report run.
        var end = new DateOnly(2025, 6, 30);
        ReportRunner.Run("Rent roll", b, "PCP", end, end, end, namesFolder, null);
        // Commercial must appear as a whole field between commas, and neither stored code may
        // appear anywhere in the file. The detail shows the first row after the header.
        string rent = File.ReadAllText(Path.Combine(namesFolder, "rent-roll.csv"));
        Check("the rent roll prints a lease's type by its name ('Commercial'), never its stored code",
            rent.Contains(",Commercial,", StringComparison.Ordinal)
                && !rent.Contains("Standard", StringComparison.Ordinal)
                && !rent.Contains("ResidentialExempt", StringComparison.Ordinal),
            rent.Split('\n').Skip(1).FirstOrDefault() ?? "");

        // The statement's single line uses this fee as its debit, zero as its credit, and the
        // fee's negative as its balance. The statement's totals repeat those three figures.
        var overheadFee = new Fils(52500);
        // The owner statement is built by hand rather than from the books, so its one line can
        // carry the reserved overhead marker as its property. The exporter writes
        // owner-statement.csv into namesFolder.
        Exports.OwnerStatement(new OwnerStatement(
                "PCP", null, new DateOnly(2025, 7, 1), new DateOnly(2025, 7, 31), Fils.Zero,
                new OwnerStatementLine[]
                {
                    new(new DateOnly(2025, 7, 31), "MF-2025-07", "Fee due from owner",
                        "__OVERHEAD__", "1800", overheadFee, Fils.Zero,
                        new Fils(-overheadFee.Value), "Owner receivable"),
                }, overheadFee, Fils.Zero, new Fils(-overheadFee.Value)),
            namesFolder, "Gate Co");
        string ownerStatement = File.ReadAllText(Path.Combine(namesFolder, "owner-statement.csv"));
        // The marker must be absent and the screen's name present in double quotes, as a CSV field
        // containing a comma is quoted.
        Check("the owner statement names that line's property as the screens do, never the reserved marker",
            !ownerStatement.Contains("__OVERHEAD__", StringComparison.Ordinal)
                && ownerStatement.Contains("\"Overhead, the office's own\"", StringComparison.Ordinal),
            ownerStatement.Split('\n').Skip(2).FirstOrDefault() ?? "");

        ReportRunner.Run("Balance sheet", b, "PCP", end, end, end, namesFolder, null);
        string[] sheet = File.ReadAllLines(Path.Combine(namesFolder, "balance-sheet.csv"));
        // Finds the first row whose second field is name, since rows begin with an empty field. It
        // takes the text after the last comma, strips quotes and parses it invariantly. A row
        // starting ",Total assets," and ending ,"1234.50" gives 1234.50. With no such row the
        // result is decimal.MinValue.
        decimal Amount(string name) => sheet
            .Where(l => l.StartsWith($",{name},", StringComparison.Ordinal))
            .Select(l => decimal.Parse(l[(l.LastIndexOf(',') + 1)..].Trim('"'), CultureInfo.InvariantCulture))
            .FirstOrDefault(decimal.MinValue);
        // The *RESULT code must not appear on any line of the sheet.
        Check("the balance sheet never prints the result line's internal code",
            sheet.All(l => !l.Contains("*RESULT", StringComparison.Ordinal)), "");
        // The result line must begin with its name followed by the Equity section.
        Check("...and names that line as the product does, 'Result for the period'",
            sheet.Any(l => l.StartsWith(",Result for the period,Equity,", StringComparison.Ordinal)),
            string.Join(" | ", sheet.Where(l => l.Contains("Result", StringComparison.Ordinal))));

        // The book has real figures, so the totals and the closing identity
        // the product's own export carries are checked, not just printed.
        Check("the balance sheet totals each section: assets, liabilities, equity",
            Amount("Total assets") != decimal.MinValue && Amount("Total liabilities") != decimal.MinValue
                && Amount("Total equity") != decimal.MinValue,
            string.Join(" | ", sheet.Where(l => l.Contains("Total", StringComparison.Ordinal))));
        // The sheet's last line must be the combined total. It must equal both liabilities plus
        // equity and total assets.
        Check("...and closes on liabilities and equity together, equal to total assets",
            sheet[^1].StartsWith(",Total liabilities and equity,", StringComparison.Ordinal)
                && Amount("Total liabilities and equity") == Amount("Total liabilities") + Amount("Total equity")
                && Amount("Total liabilities and equity") == Amount("Total assets"),
            $"assets {Amount("Total assets")}, liabilities and equity {Amount("Total liabilities and equity")}");

        // The one statement both checks import; only its currency differs.
        static string StatementIn(string currency, string tag) => Mt940Of(tag,
            [(new DateOnly(2025, 7, 1), 50045.67m, $"TFR-{tag}", $"TFR IN {tag}")]).Replace("AED", currency);
    }

    /// <summary>
    /// On screen: the export screen run TWICE into the same folder shows no
    /// refusal on the second run, lists its files, offers an open-folder
    /// button after a run, and keeps the folder for the next report.
    /// </summary>
    private static void FxBankScreen(string dir)
    {
        // Invoking an empty action at ApplicationIdle returns only after the dispatcher has worked
        // through pending higher-priority work such as layout and binding updates.
        static void Pump() => Dispatcher.CurrentDispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);

        Console.WriteLine();
        Console.WriteLine("fx-bank on the export screen: a repeat export, the open-folder button, the folder kept:");
        string folder = Path.Combine(dir, "fx-bank-screen");
        Directory.CreateDirectory(folder);
        using BooksFile b = BooksFile.Create(Path.Combine(folder, "demo.books"), ScalePass);
        DemoBooks.SeedDemoBooks(b);
        MainWindow window = new(b, "PCP", ScalePass,
            asOf: new DateOnly(2025, 6, 30),
            settingsPath: Path.Combine(folder, "settings-never-written.json"));

        // Pumps before every lookup, so each query sees the screen once pending dispatcher work is
        // done.
        FrameworkElement Shown()
        {
            Pump();
            return Measured(window.RoutedContent);
        }

        // Every button's label on the shown screen.
        List<string> Labels()
        {
            var bs = new List<ButtonBase>();
            CollectButtons(Shown(), bs);
            return bs.Select(LabelOf).ToList();
        }

        string chosen = Path.Combine(folder, "chosen");
        // Runs the same report into the same folder twice and keeps only the second run's file
        // list, so the checks see a repeat run.
        window.RouteToExportAndRun("Trial balance", chosen);
        IReadOnlyList<string> files = window.RouteToExportAndRun("Trial balance", chosen);

        // The second run of the same report into the same folder shows no
        // refusal, lists the second run's files, and keeps the folder the
        // person chose.
        var second = window.ExportState!;
        // ExportState holds the second run's state. It must show no Problem and four files, and
        // the first file's name must be on screen.
        Check("[screen] the same report into the same folder again shows no refusal, and lists the files it wrote",
            second.Problem == null && files.Count == 4 && HasText(Shown(), files[0]),
            second.Problem ?? string.Join(", ", files));
        Check("[screen] ...and says it replaced the earlier files of the same name",
            HasText(Shown(), $"Written into {chosen}, replacing the earlier files of the same name"), "");

        // One click from the written files to their folder.
        Check("[screen] the files are one click away: '" + ExportDialogVm.OpenFolderLabel
                + "' is offered after the export",
            Labels().Contains(ExportDialogVm.OpenFolderLabel), string.Join(", ", Labels()));

        // A fresh screen opens on the folder last used, not the default.
        window.RouteToExport("Balance sheet");
        // RouteToExport opens another report's screen without running it. Its Folder must be the
        // one chosen for the runs above, and that folder must be shown.
        Check("[screen] the next report opens on the folder last used, not the default",
            window.ExportState?.Folder == chosen
                && HasText(Shown(), chosen), window.ExportState?.Folder ?? "");
        // Before a run there is nothing to open, so no button may carry the open-folder label.
        Check("[screen] ...and before it has run, there is no open-folder button to press",
            !Labels().Contains(ExportDialogVm.OpenFolderLabel), "");
    }

    /// <summary>A date is understood the way the person wrote it.
    /// </summary>
    private static void DateShorthand()
    {
        // today is fixed at 13 October 2026, so readings that take the current year give fixed
        // dates: 0110 reads as 1 October 2026.
        DateOnly today = new(2026, 10, 13);
        // Passes the text, the order pattern and the fixed today to ParseDate. A null result means
        // the text was refused.
        DateOnly? Read(string text, string order) => DateInput.ParseDate(text, order, today);
        // A month and its year, read as its first day.
        static DateOnly? ReadMonth(string text) => DateInput.ParseMonthEnd(text) is { } end ? new DateOnly(end.Year, end.Month, 1) : null;

        // 010126 splits as 01, 01 and 26, and the two-digit year reads as 2026.
        Check("N4: 010126 under dd/mm reads as 1 January 2026",
            Read("010126", "dd/MM/yyyy") is { } a1 && a1 == new DateOnly(2026, 1, 1), "");
        // The same digits read as 3 April day-first and as 4 March month-first, so the order
        // pattern decides which pair is the day.
        Check("N4: 030426 reads day-first under dd/mm and month-first under mm/dd",
            Read("030426", "dd/MM/yyyy") is { } d2 && d2 == new DateOnly(2026, 4, 3)
            && Read("030426", "MM/dd/yyyy") is { } m2 && m2 == new DateOnly(2026, 3, 4), "");
        // Eight digits, and slash, dash or dot separators with one-digit parts, must all give the
        // same date.
        Check("N4: 01012026, 1/1/26, 1-1-2026 and 1.1.26 all read as 1 January 2026",
            new[] { "01012026", "1/1/26", "1-1-2026", "1.1.26" }
                .All(x => Read(x, "dd/MM/yyyy") is { } r && r == new DateOnly(2026, 1, 1)), "");
        // A month written as a word reads in any position and any case.
        Check("N4: a month written as a word reads in any position (1 jan 26, jan 1 2026, 1-January-2026)",
            new[] { "1 jan 26", "jan 1 2026", "1-January-2026", "01-JAN-2026" }
                .All(x => Read(x, "dd/MM/yyyy") is { } r && r == new DateOnly(2026, 1, 1)), "");
        // Four digits under day-first read as day 01 and month 10, in today's year of 2026.
        Check("N4: day and month alone take this year (0110 is 1 October 2026)",
            Read("0110", "dd/MM/yyyy") is { } a2 && a2 == new DateOnly(2026, 10, 1), "");
        // An ISO string must read the same under day-first and month-first patterns.
        Check("N4: ISO is read in every order, because the product itself writes it",
            Read("2026-01-01", "dd/MM/yyyy") is { } i1 && i1 == new DateOnly(2026, 1, 1)
            && Read("2026-01-01", "MM/dd/yyyy") is { } i2 && i2 == new DateOnly(2026, 1, 1), "");
        // Under yyyy-MM-dd an eight-digit run reads year first, but six digits are refused rather
        // than guessed.
        Check("N4: under ISO order, 20260101 reads and a six-digit run does not guess",
            Read("20260101", "yyyy-MM-dd") is { } i3 && i3 == new DateOnly(2026, 1, 1)
            && Read("010126", "yyyy-MM-dd") is null, "");
        // 310226 would be 31 February, 31/04 is 31 April, and 13/13 has month 13. Each must give
        // null rather than roll into a later month.
        Check("control: impossible dates are refused, not rolled over (310226, 31/04/2026, 13/13/26)",
            Read("310226", "dd/MM/yyyy") is null && Read("31/04/2026", "dd/MM/yyyy") is null
            && Read("13/13/26", "dd/MM/yyyy") is null, "");
        Check("control: words that are not months are refused",
            Read("1 foo 26", "dd/MM/yyyy") is null && Read("abc", "dd/MM/yyyy") is null, "");

        // A month and its year in the same forms, and a month's end.
        DateOnly jan26 = new(2026, 1, 1);
        // ReadMonth turns ParseMonthEnd's result into the first of that month, so month checks
        // compare against 1 January 2026.
        Check("N3: 0126 reads as January 2026",
            ReadMonth("0126") is { } m1 && m1 == jan26, "");
        // Seven forms, down to the compact year-month 202601, must all give January 2026.
        Check("N3: 012026, 01/26, 1/2026, jan 26, January 2026 and 2026-01 all read as January 2026",
            new[] { "012026", "01/26", "1/2026", "jan 26", "January 2026", "2026-01", "202601" }
                .All(x => ReadMonth(x) is { } m && m == jan26), "");
        // ParseMonthEnd itself gives the last day: February 2026 ends on the 28th because 2026 is
        // not a leap year.
        Check("N3: a month's end is its last day (0226 ends 28 February 2026)",
            DateInput.ParseMonthEnd("0226") is { } e1 && e1 == new DateOnly(2026, 2, 28), "");
        // 1326 has month 13, so it must be refused.
        Check("control: 1326 is not a month", ReadMonth("1326") is null, "");
    }
}
