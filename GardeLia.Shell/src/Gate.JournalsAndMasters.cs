/*
 * Gate checks here drive a live MainWindow over a books file and report each finding through Check
 * with a label, a pass condition and a detail string. Each check routes the window to a section or
 * tab, measures the routed content and searches its visual tree, then acts on it: filling the live
 * entry, raising Click on a found button, or posting directly through PostingEngine. It then reads
 * the result back from the books file. The window and the books file are shared state, so a check
 * must route before it reads RoutedContent. The books are disposed where they are opened, except
 * in DocumentNumberIsIssued, which gets them from its caller.
 */
using GardeLia.Banking;
using GardeLia.Kernel;
using GardeLia.RealEstate;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace GardeLia.Shell;

internal static partial class Gate
{
    /// <summary>
    /// Checks that a new journal arrives with a "JV-" number that no TextBox holds and that no
    /// bordered TextBlock shows. It then passes the live entry's entity to DocumentSeriesAdvances.
    /// </summary>
    private static void DocumentNumberIsIssued(BooksFile books, MainWindow window)
    {
        Console.WriteLine();
        Console.WriteLine("The document number is issued, not typed (D-132(f)):");

        window.RouteToTab(Section.Journals, "New journal");
        var entry = window.LiveEntry;
        Check("a new entry arrives carrying its number, so the user is not asked to invent one",
            entry is not null && entry.DocNo.StartsWith("JV-", StringComparison.Ordinal), entry?.DocNo ?? "no entry");

        // Gathers the text of every TextBox in the measured routed content, or an empty list when
        // nothing is routed. The next check requires at least one box, so a screen that draws no
        // boxes cannot pass just because the number is absent from them.
        var boxes = window.RoutedContent is { } rc
            ? Descendants<TextBox>(Measured(rc)).Select(b => b.Text).ToList() : [];
        Check("...and it is NOT rendered as a box to type in",
            entry is not null && boxes.Count > 0 && !boxes.Contains(entry.DocNo),
            boxes.Count == 0 ? "no boxes drawn at all" : "the issued number appeared in an editable field");

        // True only when a TextBlock's text equals the document number exactly and its direct
        // visual parent is a Border whose left edge has a nonzero thickness.
        var docPrompt = window.RoutedContent is { } rc2 && entry is not null
            && Descendants<TextBlock>(rc2).Any(t => t.Text == entry.DocNo
                && VisualTreeHelper.GetParent(t) is Border b && b.BorderThickness.Left > 0);
        Check("...nor drawn inside a box, since anything boxed is typeable", !docPrompt,
            "the issued number sits in a bordered box");

        DocumentSeriesAdvances(books, entry!.EntityId);
    }

    // THE USER IS WRITTEN WHERE THE ENTRY IS WRITTEN
    private static void EntriesCarryTheirAuthor(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("A posted entry says who posted it (queue 325, D-158(a)):");

        // Builds a sample book in the "attributed" subfolder and opens it with the "sample" pass
        // phrase. The finally block disposes it.
        var books = BooksFile.Open(SampleBooks.Create(Path.Combine(dir, "attributed")), "sample");
        try
        {
            // Single throws unless the sample holds exactly one entity.
            var entity = books.GetEntities().Single();
            Check("the books file is at schema v18, which is where the column lives",
                books.ReadSchemaVersion() == 18, $"v{books.ReadSchemaVersion()}");
            var window = new MainWindow(books, entity.Id, "sample");

            window.RouteToTab(Section.Journals, "New journal");
            // Finds the Post button by its automation name among the buttons collected from the
            // measured New journal form.
            var bldr = new List<ButtonBase>();
            if (window.RoutedContent is { } rcAu) CollectButtons(Measured(rcAu), bldr);
            var post = bldr.FirstOrDefault(b => NameOf(b) == "Post");
            var entry = window.LiveEntry;
            // Fills the entry only when both the button and the live entry exist. It writes a
            // 125.00 debit and a 125.00 credit, so the two lines balance, and commits the first
            // line before the second is filled. Raising ClickEvent runs the button's own click
            // route, as a user's click would.
            if (post is not null && entry is not null)
            {
                entry.PostingDateText = "2025-07-31";
                entry.Description = "Entered on screen, to be attributed";
                entry.Lines[0].AccountCode = ThrowawayDebit; entry.Lines[0].PropertyId = "__OVERHEAD__";
                entry.Lines[0].DebitText = "125.00"; entry.CommitLine();
                entry.Lines[1].AccountCode = "4100"; entry.Lines[1].PropertyId = "__OVERHEAD__";
                entry.Lines[1].CreditText = "125.00";
                post.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }

            // When no header matches, LastOrDefault yields the default, whose Item2 is null, so
            // the next check fails instead of throwing.
            var entryRow = books.GetJournalHeaders().LastOrDefault(h => h.Description == "Entered on screen, to be attributed");
            Check("an entry posted by pressing the window's own Post button is attributed",
                entryRow.Item2 is not null && !string.IsNullOrWhiteSpace(entryRow.PostedBy), entryRow.PostedBy ?? "null");
            Check("...and the name is the one the LOCK reports, not a second read of the environment",
                entryRow.PostedBy == BooksLock.ThisUser,
                $"entry says '{entryRow.PostedBy}', lock says '{BooksLock.ThisUser}'");

            // Each engine gets a delegate that returns a fixed name, so two engines on one file
            // stand in for two people posting.
            var firstId = new PostingEngine(books, user: () => "a.clerk").Post(TwoLiner(entity.Id, "JV-ALI", "Posted by the first person"));
            var secondId = new PostingEngine(books, user: () => "b.clerk").Post(TwoLiner(entity.Id, "JV-BEA", "Posted by the second person"));
            var first = books.GetJournal(firstId);
            var second = books.GetJournal(secondId);
            Check("two people posting into one file leave two different names",
                first?.PostedBy == "a.clerk" && second?.PostedBy == "b.clerk" && first?.PostedBy != second?.PostedBy,
                $"'{first?.PostedBy}' then '{second?.PostedBy}'");

            // The second user reverses the first entry, dated 1 August 2025. The check then
            // requires the reversal to carry "b.clerk" while the original still carries "a.clerk".
            var reversalId = new PostingEngine(books, user: () => "b.clerk").Reverse(firstId, new DateOnly(2025, 8, 1), "wrong property");
            Check("a reversal names whoever reversed it, not whoever posted the original",
                books.GetJournal(reversalId)?.PostedBy == "b.clerk" && books.GetJournal(firstId)?.PostedBy == "a.clerk",
                $"reversal says '{books.GetJournal(reversalId)?.PostedBy}', original still says '{books.GetJournal(firstId)?.PostedBy}'");
            ReversalKeepsItsParty(books, entity.Id);

            // The user delegate returns an empty string, and the check expects PostedBy to be
            // stored as null rather than filled from elsewhere.
            var anonymousId = new PostingEngine(books, user: () => "").Post(TwoLiner(entity.Id, "JV-ANON", "No author recorded"));
            Check("an entry posted with nobody to name stores null, not the current user",
                books.GetJournal(anonymousId)?.PostedBy is null,
                books.GetJournal(anonymousId)?.PostedBy ?? "null");

            window.RouteToTab(Section.Journals, "Posted journals, most recent first");
            window.HistoryOf(HistoryTab.Journals)?.Clear();
            var grid = window.RoutedContent is { } rcUa ? Descendants<DataGrid>(Measured(rcUa)).FirstOrDefault() : null;
            Check("the Journals grid draws a 'Posted by' column",
                grid is not null && grid.Columns.Any(c => (c.Header?.ToString() ?? "") == "Posted by"),
                grid is null ? "no grid" : string.Join(", ", grid.Columns.Select(c => c.Header?.ToString())));
            Check("...and it is not a heading over an empty column",
                grid is not null && !EmptyColumns(grid).Contains<string>("Posted by"),
                grid is null ? "no grid" : string.Join(", ", EmptyColumns(grid)));

            // Reads the column through its binding on the row objects, not from drawn cells, so
            // rows that are scrolled out of view still count.
            var attributions = grid is null ? null : ColumnValues(grid, "Posted by");
            Check("...and the grid SHOWS the two names, read off the column the window drew",
                attributions is not null && attributions.Contains("a.clerk") && attributions.Contains("b.clerk"),
                attributions is null ? "no column" : string.Join(", ", attributions.Distinct().Take(6)));
            // At least one blank value must appear, which is the anonymous entry posted above.
            Check("...and the unattributed entry is BLANK on screen rather than filled in",
                attributions is not null && attributions.Count(string.IsNullOrWhiteSpace) >= 1,
                attributions is null ? "no column" : $"{attributions.Count(string.IsNullOrWhiteSpace)} blank of {attributions.Count}");

            // Posts under a 20-character name. Then, after measuring, it compares the sum of every
            // column's ActualWidth against 1074 px and checks that the name appears uncut.
            new PostingEngine(books, user: () => "abcdefghijklmnopqrst").Post(TwoLiner(entity.Id, "JV-WIDE", "Posted by the longest name Windows allows"));
            window.RouteTo(Section.Journals);
            window.HistoryOf(HistoryTab.Journals)?.Clear();
            var wideGrid = window.RoutedContent is { } rcWide ? Descendants<DataGrid>(Measured(rcWide)).FirstOrDefault() : null;
            const double available = 1074d;
            var drawn = wideGrid is not null ? wideGrid.Columns.Sum(c => c.ActualWidth) : 0d;
            Check("the grid still fits the window with the longest account name Windows can supply",
                wideGrid is not null && drawn <= available, $"{drawn:F0} px of columns in {available:F0} px");
            List<string> wideNames = wideGrid is null ? [] : ColumnValues(wideGrid, "Posted by");
            Check("...and that name is drawn WHOLE, not cut down to the demo's four characters",
                wideNames.Contains("abcdefghijklmnopqrst"), string.Join(", ", wideNames.Distinct().Take(6)));

            // A separate demo book is created and disposed here. The distinct PostedBy values of
            // all its headers must be exactly one, "demo".
            using (var demo = BooksFile.Open(SampleBooks.Create(Path.Combine(dir, "attributed-demo")), "sample"))
            {
                var demoNames = demo.GetJournalHeaders().Select(h => h.PostedBy).Distinct().ToList();
                Check("every demo entry is posted under the demonstration name",
                    demoNames.Count == 1 && demoNames[0] == "demo", string.Join(", ", demoNames.Select(n => n ?? "null")));
                Check("...so no real account name can reach a shipped screenshot through this column",
                    !demoNames.Contains(BooksLock.ThisUser), "the demo book names '" + BooksLock.ThisUser + "'");
            }

            // Control check: the posted-line count taken before routing must be unchanged after
            // routing.
            var postedLines = books.GetAllPostedLines().Count;
            window.RouteTo(Section.Journals);
            Check("control: routing to Journals without posting writes nothing",
                books.GetAllPostedLines().Count == postedLines, "");
        }
        finally { books?.Dispose(); }
    }

    /// <summary>
    /// Finds the first text column whose header matches, takes its Binding path, and reads that
    /// property by reflection from every item in ItemsSource. A null value becomes "". For example,
    /// rows posted by "a.clerk" and by nobody give ["a.clerk", ""]. The result is empty when no
    /// such column exists, the binding has no path, there are no rows, or the property is missing.
    /// The property is looked up on the first row's type and then applied to every row.
    /// </summary>
    private static List<string> ColumnValues(DataGrid grid, string header)
    {
        if (grid.Columns.OfType<DataGridTextColumn>().FirstOrDefault(c => (c.Header?.ToString() ?? "") == header)?.Binding is not Binding binding
            || binding.Path?.Path is not { Length: > 0 } path)
            return [];
        // Casting to ItemsControl reaches ItemsSource, the bound data rather than the generated
        // rows.
        var rows = ((ItemsControl)grid).ItemsSource?.Cast<object>().ToList() ?? [];
        if (rows.Count == 0) return [];
        var property = rows[0].GetType().GetProperty(path);
        return property is null ? [] : rows.Select(r => property.GetValue(r)?.ToString() ?? "").ToList();
    }

    // THE JOURNAL CAN BE DATED
    private static void JournalCanBeDated(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("A journal can be dated:");

        var books = BooksFile.Open(SampleBooks.Create(Path.Combine(dir, "dated")), "sample");
        try
        {
            var entity = books.GetEntities().Single();
            var window = new MainWindow(books, entity.Id, "sample");
            window.RouteToTab(Section.Journals, "New journal");

            // Any text containing "Date (" counts as the date prompt.
            Check("the entry form asks for a date",
                window.RoutedContent is { } rc27 && HasText(Measured(rc27), "Date ("), "");

            // An untouched entry must show the starting instruction and must not show the
            // missing-description message.
            Check("an untouched entry says where to start, not what is wrong with it (D-202(c))",
                window.RoutedContent is { } rcP4 && HasText(Measured(rcP4), "Type a description and at least two lines, then post.")
                && !HasText(rcP4, "The journal needs a description."), "");

            JournalDatesAreRead(books, entity.Id);
        }
        finally { books?.Dispose(); }
    }

    /// <summary>
    /// Returns the button's automation name, or "" when none is set, so comparisons never meet
    /// null.
    /// </summary>
    private static string NameOf(ButtonBase b) => AutomationProperties.GetName(b) ?? "";

    /// <summary>
    /// True only when the button has a control template with a plain property Trigger on the given
    /// property. A button without a template gives false, and DataTriggers and MultiTriggers are
    /// not counted because only Trigger passes OfType.
    /// </summary>
    private static bool HasTrigger(ButtonBase b, DependencyProperty prop)
    {
        var template = b.Template;
        if (template is null) return false;
        return template.Triggers.OfType<Trigger>().Any(t => t.Property == prop);
    }

    private static void MasterDataIsReachable(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("Master data can be created BY CLICKING, not only by calling (Rowan 2026-08-21):");

        // A new file is created with entity code "RE" and seeded from CoaTemplate. The using
        // declaration disposes it when the method returns.
        using var books = BooksFile.Create(System.IO.Path.Combine(dir, "reachable.books"), "gate-pass-phrase");
        books.AddEntity(new Entity("RE", "Reachable Co", "شركة", "AED", null));
        CoaTemplate.SeedInto(books, "RE");
        var window = new MainWindow(books, "RE", "gate-pass-phrase");

        // RouteToSection returns whether routing worked, and RoutedContent must also be set.
        Check("Master data is on the rail and routes", window.RouteToSection(Section.MasterData) && window.RoutedContent != null, "");

        // Every register is reached by CLICKING its button, after first clicking some other one.
        foreach (var kind in MasterDataVm.Kinds)
        {
            // Tax rates get no Add/Save round trip. The check only confirms that the button clicks
            // and that the screen explains a rate is changed by adding a later one.
            if (kind == MasterKind.TaxRate)
            {
                window.RouteTo(Section.MasterData);
                // Clicking another register first means the target click must actually switch
                // screens, so a register already on show cannot pass without the click doing
                // anything.
                ClickByPrefix(window, MasterRegister.Label(MasterDataVm.Kinds.First(k => k != kind)));
                var taxList = ClickByPrefix(window, MasterRegister.Label(kind));
                Check("[TaxRate] its button is on the Master data screen and can be clicked", taxList, "");
                Check("[TaxRate] the screen says a rate is superseded rather than offering a dead button",
                    taxList && window.RoutedContent is { } rcTax && HasText(Measured(rcTax), "Change it by adding a later rate"), "");
                continue;
            }

            // The count taken before must grow by exactly one after Save, which catches both a
            // save that writes nothing and a save that writes twice.
            var before = CountOf(books, kind);
            window.RouteTo(Section.MasterData);
            ClickByPrefix(window, MasterRegister.Label(MasterDataVm.Kinds.First(k => k != kind)));
            var list = ClickByPrefix(window, MasterRegister.Label(kind));
            Check($"[{kind}] its button is on the Master data screen and can be clicked", list, "");
            if (list)
            {
                var form = ClickByPrefix(window, "Add a");
                Check($"[{kind}] ...and Add opens a form", form, "");
                if (form)
                {
                    var columns = MasterCsv.Columns(kind);
                    // FillForm returns how many columns it found a control for, and that number
                    // must equal the column count from MasterCsv.
                    var filled = FillForm(window, columns, kind);
                    Check($"[{kind}] ...the form carries a control for every column ({columns.Count})",
                        filled == columns.Count, $"{filled} of {columns.Count} filled");

                    Check($"[{kind}] ...and Save is a real button", ClickByText(window, "Save"), "");
                    var after = CountOf(books, kind);
                    Check($"[{kind}] ...and the record is in the books afterwards",
                        after == before + 1, $"{before} before, {after} after");
                }
            }
        }

        // POSITIVE control: leaving the screen without clicking must add nothing.
        var untouched = CountOf(books, MasterKind.Account);
        // Control check: routing back to Master data without clicking Add must leave the account
        // count unchanged.
        window.RouteTo(Section.MasterData);
        Check("control: routing to the screen without clicking Add adds nothing",
            CountOf(books, MasterKind.Account) == untouched, "");
    }
}
