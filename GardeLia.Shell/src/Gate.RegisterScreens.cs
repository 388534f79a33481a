using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Threading;
using GardeLia.Kernel;

namespace GardeLia.Shell;

internal static partial class Gate
{
    // ===== Register rows are creation paths =================================================
    //
    // "Add an asset" is on the Properties page beside the other register forms;
    // it adds the asset with its id handed back and proposes its addition for review.
    // "Apply an advance" on the Sales advances register opens the Apply an advance to an
    // invoice form with the advance that has money unapplied offered as a picker, and Back
    // to sales closes it writing nothing. Home counts every posting the dates have
    // caught up with and sends the user to Monthly runs, and Monthly runs says what the
    // button is for and how many postings wait; running it there files them for review,
    // while Leases keeps its own button.

    private static void RegisterFormsScreen(string dir)
    {
        // Raises the routed Click event straight on the button, so the handlers attached to Click
        // run at once on this thread. No window has to be shown for that.
        static void Press(System.Windows.Controls.Primitives.ButtonBase b) => b.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        Console.WriteLine();
        Console.WriteLine("The register forms on the Windows screen (D-247 G5 to G7):");
        var root = Path.Combine(dir, "d247-screens");
        Directory.CreateDirectory(root);
        using var books = BooksFile.Create(Path.Combine(root, "demo.books"), ScalePass);
        DemoBooks.SeedDemoBooks(books);
        var window = new MainWindow(
            books, "PCP", ScalePass, new System.DateOnly(2025, 6, 30), Path.Combine(root, "settings-never-written.json"));
        // The routed content is fetched and measured afresh on every call. Pressing a button or
        // routing swaps the content, so a tree held from before a click would show the old screen.
        FrameworkElement Routed() => Measured(window.RoutedContent);
        void Type(string label, string text)
        {
            var box = Field(Routed(), label);
            if (box != null) box.Text = text;
        }

        window.RouteToTab(Section.Properties, "Prepayments");
        var propertyOnly = FindButton(Routed(), "Add a prepayment") != null;
        window.RouteToTab(Section.Properties, "Assets and intangibles");
        var page = Routed();
        Check("Properties offers Add an asset, Dispose of an asset and Add a prepayment under their registers",
            FindButton(page, "Add an asset") != null && FindButton(page, "Dispose of an asset") != null && propertyOnly,
            "");
        var add = FindButton(page, "Add an asset");
        if (add != null) Press(add);
        var opened = Routed();
        Check("Add an asset opens the form, saying before the click what Save proposes",
            HasText(opened, "Adds the asset to the register and proposes its addition to the review queue")
            && FindButton(opened, "Save and propose") != null
            && FindButton(opened, "Back to properties") != null,
            "");
        // Taken before the refused save. An equal count afterwards then proves the refusal filed
        // nothing, and before + 1 later proves the good save filed exactly one.
        var before = new ReviewQueue(books).PendingCount("PCP");
        Type("Property", "PCP-01");
        Type("Cost", "4,800");
        Type("Brought into use", "2025-06-01");
        Type("Useful life in months", "48");
        var save = FindButton(Routed(), "Save and propose");
        if (save != null) Press(save);
        Check("Save with no description is refused on the form, and what was typed is kept",
            HasText(Routed(), "Description is required.")
                && Field(Routed(), "Cost") is { } c && c.Text is "4,800" or "4,800.00"
                && new ReviewQueue(books).PendingCount("PCP") == before, "");
        Type("Description", "Reception desk");
        var saved = FindButton(Routed(), "Save and propose");
        if (saved != null) Press(saved);
        var done = Routed();
        // FA-0008 is the id the seeded demo books hand to the next asset. Reseeding with a
        // different asset count changes it.
        Check("Save adds FA-0008 to the register, files its addition for review, and says so where the click was",
            HasText(done, "Asset FA-0008 added to the register, and its addition went to the review queue")
            && new ReviewQueue(books).PendingCount("PCP") == before + 1
            && books.GetAssets("PCP").Any(a => a.Id == "FA-0008" && a.Description == "Reception desk"),
            "");

        window.RouteToTab(Section.Sales, "Advances on account");
        var onAdvances = Routed();
        Check("Sales offers Record an advance and Apply an advance under the advances register",
            FindButton(onAdvances, "Record an advance") != null && FindButton(onAdvances, "Apply an advance") != null, "");
        var apply = FindButton(onAdvances, "Apply an advance");
        if (apply != null) Press(apply);
        var applying = Routed();
        Check("Apply an advance opens its form, offering the advance with money unapplied as a picker",
            HasText(applying, "Apply an advance to an invoice")
            && VisualAll<ComboBox>(applying).Any(c => AutomationProperties.GetName(c) == "Advance" && c.Items.Count == 1),
            "");
        var back = FindButton(Routed(), "Back to sales");
        if (back != null) Press(back);
        Check("Back to sales closes it, writing nothing",
            !HasText(Routed(), "Apply an advance to an invoice"), "");

        // Counted on 30 June 2025, the same date the window was opened on. Home and Monthly runs
        // should then show this same number.
        var behind = LeaseCatchUpVm.Behind(books, "PCP", new System.DateOnly(2025, 6, 30));
        window.RouteTo(Section.Home);
        Check("Home counts every posting fallen due, leases, depreciation and releases alike, and sends the user to Monthly runs",
            behind > 0 && HasText(Routed(), LeaseCatchUpVm.BehindLine(behind))
            && LeaseCatchUpVm.BehindLine(behind).Contains("open Monthly runs", System.StringComparison.Ordinal),
            $"{behind} behind");
        window.RouteTo(Section.MonthlyRuns);
        var runs = Routed();
        Check("Monthly runs says what it runs and how many postings wait, and offers Run lease accounting on the books' date",
            HasText(runs, "Everything that falls due month by month is proposed from here")
            && HasText(runs, LeaseCatchUpVm.DueLine(behind))
            && FindButton(runs, "Run lease accounting") != null
            && Field(runs, "Up to") is { } up && up.Text == "2025-06-30",
            "");
        // Baseline taken just before the click, so the check below needs the queue to grow by
        // exactly the number that was behind. DueLine(0) then confirms nothing is left waiting.
        var pendingNow = new ReviewQueue(books).PendingCount("PCP");
        var go = FindButton(runs, "Run lease accounting");
        if (go != null) Press(go);
        var after = Routed();
        Check("clicking it there files the " + behind + " postings for review, says so, and stays on Monthly runs",
            new ReviewQueue(books).PendingCount("PCP") == pendingNow + behind
            && HasText(after, "went to the review queue")
            && HasText(after, "Everything that falls due month by month")
            && HasText(after, LeaseCatchUpVm.DueLine(0)),
            $"{new ReviewQueue(books).PendingCount("PCP") - pendingNow} filed");
        window.RouteTo(Section.Leases);
        Check("...and Leases keeps its own Run lease accounting button",
            FindButton(Routed(), "Run lease accounting") != null, "");
    }

    // ===== Year close is on the Windows Settings screen ====
    //
    // The card, the choice of year end and the way of asking live in RoutedContent's
    // Settings branch, and this walk drives them: the card's own words, the choice of year
    // end, asking then Cancel posting nothing, then the posting and the closing words
    // saying how to undo it, and asking again finding nothing to close.

    private static void YearCloseScreen(string dir)
    {
        static void Press(System.Windows.Controls.Primitives.ButtonBase s) => s.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        Console.WriteLine();
        Console.WriteLine("Close the year on the Windows Settings screen (D-247 G1):");
        var root = Path.Combine(dir, "d247-year-close-screen");
        Directory.CreateDirectory(root);
        using var closes = BooksFile.Create(Path.Combine(root, "demo.books"), ScalePass);
        DemoBooks.SeedDemoBooks(closes);
        var window = new MainWindow(
            closes, "PCP", ScalePass, new System.DateOnly(2025, 6, 30),
            Path.Combine(root, "settings-never-written.json"));
        // The demo's own postings form the baseline. Asking and Cancel must leave it unchanged,
        // and Post the close must add exactly one.
        var sources = closes.GetJournalSources().Count; // the demo's own postings, already there
        window.RouteTo(Section.Settings);
        // The card redraws after a year-end choice or a button press. Layout is updated before
        // measuring so the returned tree is the redrawn one.
        FrameworkElement Card() { window.UpdateLayout(); return Measured(window.RoutedContent); }
        // The Financial year card's picker of the twelve year ends, found by the name Narrator reads.
        static ComboBox? YearEndBox(FrameworkElement root)
            => VisualAll<ComboBox>(root).FirstOrDefault(c => AutomationProperties.GetName(c) == AppSurfaces.YearEndLabel);

        var card = Card();
        Check("Settings shows Close the year, saying before the click that it posts at once and locks nothing",
            card is Border
            && HasText(card, "Closing the year posts one journal dated at the year end: every profit and loss account goes"
                + " to nil and the year's result moves to retained earnings. It posts when you confirm it, not through the"
                + " review queue, and it can be reversed like any journal. It locks nothing: close the year's months below"
                + " as well, so nothing more is dated into it.")
            && FindButton(card, "Close the year") != null
            && VisualAll<ComboBox>(card).Any(c => AutomationProperties.GetName(c) == "Close the year ending" && c.Items.Count == 1),
            "");
        // The year end, chosen as the books opened: a demo year ends 30 June, and the picker
        // offers all twelve month ends with that one chosen.
        var chosen = YearEndBox(Card());
        // SelectedIndex counts month ends from 0. Index 5 is June and index 11 is December, so the
        // demo's June year end reads as 5.
        Check("Settings' Financial year card offers twelve year ends with the books' own chosen (the demo's June)",
            chosen is { Items.Count: 12 } && chosen.SelectedIndex == 5,
            $"{chosen?.Items.Count} items, index {chosen?.SelectedIndex}");
        // Changing the selection is expected to write the year end to the books straight away. The
        // check reads it back through FinancialYear rather than from the box.
        if (chosen != null) chosen.SelectedIndex = 11;
        Check("...choosing 31 December writes it to the books and redraws Close the year with nothing to close yet",
            FinancialYear.EndMonthOf(closes, "PCP") == 12
            && HasText(Card(), "No financial year has ended yet")
            && VisualAll<ComboBox>(Card()).Any(c => AutomationProperties.GetName(c) == "Close the year ending" && c.Items.Count == 0),
            $"month {FinancialYear.EndMonthOf(closes, "PCP")}");
        var back = YearEndBox(Card());
        // June is put back so that the close below has a year to post.
        if (back != null) back.SelectedIndex = 5;
        Check("...and choosing 30 June again brings the year back to close",
            FinancialYear.EndMonthOf(closes, "PCP") == 6
            && VisualAll<ComboBox>(Card()).Any(c => AutomationProperties.GetName(c) == "Close the year ending" && c.Items.Count == 1),
            "");

        var close = FindButton(Card(), "Close the year");
        if (close != null) Press(close);
        Check("Close the year asks the question in its own block, with Post the close and Cancel, and posts nothing",
            HasText(Card(), "Post CLOSE-2025 dated") && FindButton(Card(), "Post the close") != null
            && FindButton(Card(), "Cancel") != null && window.OpenBooks!.GetJournalSources().Count == sources, "");
        var cancel = FindButton(Card(), "Cancel");
        if (cancel != null) Press(cancel);
        Check("Cancel takes the question away and says nothing was posted",
            HasText(Card(), "Nothing was posted.") && FindButton(Card(), "Post the close") == null
            && window.OpenBooks!.GetJournalSources().Count == sources, "");

        var again = FindButton(Card(), "Close the year");
        // The question was cleared by Cancel, so it has to be asked again before Post the close
        // appears.
        if (again != null) Press(again);
        var post = FindButton(Card(), "Post the close");
        if (post != null) Press(post);
        Check("Post the close posts CLOSE-2025 and says where the click was how to undo it",
            window.OpenBooks!.GetJournalSources().Count == sources + 1
            && window.OpenBooks.GetJournalSources().Any(j => j.Item1 == "CLOSE-2025")
            && HasText(Card(), "To undo it, reverse the journal."), "");
        var nothingLeft = FindButton(Card(), "Close the year");
        if (nothingLeft != null) Press(nothingLeft);
        // Once the close is posted, every profit and loss account is nil. Asking again must find
        // nothing and post nothing more, so the count stays at baseline + 1.
        Check("...and asking again says there is nothing to close",
            HasText(Card(), "Nothing to close: every profit and loss account is already nil")
            && window.OpenBooks!.GetJournalSources().Count == sources + 1, "");
    }

    // ===== Restore from a backup is on the Windows screen ===
    //
    // The card, the backup's picker and the confirmation appear in RoutedContent's Settings
    // branch, and this walk drives them there, after a year close posted on the open books
    // since the backup was taken.
    //
    // The walk checks, in this order: the card and its words; the backup's picker with the
    // one backup; the first click asking first, naming the backup's time, and changing
    // nothing; Cancel changing nothing and saying so; then the restore itself, which puts
    // the backup in place, reopens it, keeps the open books aside with what was entered
    // since, and leaves the closing journal out.

    private static void RestoreFromBackupScreen(string dir)
    {
        static void Press(System.Windows.Controls.Primitives.ButtonBase s) => s.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        Console.WriteLine();
        Console.WriteLine("Restore from a backup on the Windows Settings screen (D-247 G4):");
        var root = Path.Combine(dir, "d247-restore");
        Directory.CreateDirectory(root);
        var books = Path.Combine(root, "demo.books");
        // Not disposed here, because the window takes these books as its open books and the
        // restore replaces them.
        var open = BooksFile.Create(books, ScalePass);
        DemoBooks.SeedDemoBooks(open);
        // The backup is taken before the close itself, so the restore must also lose the
        // posting that was made afterwards.
        Backups.Create(open, ScalePass, configuredFolder: null,
            whenUtc: new System.DateTime(2025, 6, 30, 10, 0, 0, System.DateTimeKind.Utc));
        // Counted right after the backup, so it is the number the restored books must have.
        var sourcesInBackup = open.GetJournalSources().Count;
        // The close is posted through the view model before the window exists. The window
        // therefore opens on books that already hold CLOSE-2025, which the backup lacks.
        var close = new YearCloseVm(open, "PCP", new System.DateOnly(2025, 6, 30), new DisplayFormat(new AppSettings()));
        close.Ask();
        close.Post();
        var sourcesAfter = open.GetJournalSources().Count;

        var window = new MainWindow(
            open, "PCP", ScalePass, new System.DateOnly(2025, 6, 30),
            Path.Combine(root, "settings-never-written.json"));
        FrameworkElement Panel()
        {
            window.UpdateLayout();
            var routed = Measured(window.RoutedContent);
            // Falls back to the whole routed content when no Border is tagged "backup-restore".
            // The Panel() is Border check then still tests the page as a whole.
            return VisualAll<Border>(routed).FirstOrDefault(r => r.Tag as string == "backup-restore") ?? routed;
        }

        window.RouteTo(Section.Settings);
        Check("Settings shows Restore from a backup, saying before the click that the open books are kept, not deleted",
            Panel() is Border
            && HasText(Panel(), "Restoring puts a backup in place of the books you have open. The books as they are now are"
                + " not deleted: they are kept in the same folder, named with \"replaced\" and today's date and time, and"
                + " Open another opens them. Anything entered since the backup was taken is in that copy, not in the"
                + " restored books.")
            && FindButton(Panel(), "Restore this backup") != null
            && VisualAll<ComboBox>(Panel()).Any(c => AutomationProperties.GetName(c) == "Backup to restore" && c.Items.Count == 1),
            "");
        // The first click must only ask. The open books must stay the same object, with the close
        // still in them.
        var first = FindButton(Panel(), "Restore this backup");
        if (first != null) Press(first);
        Check("Restore this backup asks first, naming the backup's time, and replaces nothing",
            HasText(Panel(), "Replace the open books with the backup taken")
            && FindButton(Panel(), "Restore") != null
            && ReferenceEquals(window.OpenBooks, open) && open.GetJournalSources().Count == sourcesAfter, "");
        var cancel = FindButton(Panel(), "Cancel");
        if (cancel != null) Press(cancel);
        Check("Cancel replaces nothing, and says so",
            HasText(Panel(), "Nothing was restored.") && ReferenceEquals(window.OpenBooks, open)
            && open.GetJournalSources().Count == sourcesAfter, "");

        // Cancel cleared the question, so it is asked again before Restore can be pressed.
        var firstAgain = FindButton(Panel(), "Restore this backup");
        if (firstAgain != null) Press(firstAgain);
        var restore = FindButton(Panel(), "Restore");
        if (restore != null) Press(restore);
        // Read after the restore. A different object with the backup's journal count and no
        // CLOSE-2025 shows the backup was reopened in place.
        var restored = window.OpenBooks;
        Check("Restore puts the backup in place and reopens it: what was entered since is gone from the open books",
            restored != null
            && !ReferenceEquals(restored, open)
            && restored.GetJournalSources().Count == sourcesInBackup
            && restored.GetJournalSources().All(j => j.Item1 != "CLOSE-2025"),
            $"{restored?.GetJournalSources().Count} journals");
        // The replaced books are expected beside the restored ones under this pattern, exactly one
        // of them.
        var moved = Directory.GetFiles(root, "demo.replaced-*.books");
        // -1 is never a real count. It keeps the check failing when there is not exactly one kept
        // copy.
        int movedSources = -1;
        if (moved.Length == 1)
            using (var old = BooksFile.Open(moved[0], ScalePass)) movedSources = old.GetJournalSources().Count;
        Check("...the books as they were are kept beside it, with what was entered since",
            movedSources == sourcesAfter, $"{moved.Length} kept, {movedSources} journals");
        // Settings is drawn for the reopened books. It must name the kept file, and "?" fails that
        // check when no single copy was found.
        Check("...and Settings, drawn again for the reopened books, says what was restored and where the old books are",
            HasText(Panel(), "Restored the backup taken")
            && HasText(Panel(), "kept as " + (moved.Length == 1 ? Path.GetFileName(moved[0]) : "?")),
            "");
    }
}
