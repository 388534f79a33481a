/*
 * Runs scripted checks of the shell's review queue, its period close and its history windows
 * against demo books, reporting each result through Check. Each method creates its own books file
 * in its own folder under dir and seeds the demo data. It then drives either a view model or a
 * MainWindow, finding controls in the visual tree by name, label, tag or automation name, pressing
 * them and reading the books back. Each method disposes its books when it ends. MonthsCanBeClosed
 * calls MonthsCanBeClosedScreens only after its own books are disposed, so the screen half runs on
 * a separate file. LeaseEndsAndOpeningWindows calls CheckTwelve on its own books.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using GardeLia.Banking;
using GardeLia.ContractScan;
using GardeLia.Kernel;
using GardeLia.RealEstate;

namespace GardeLia.Shell;

internal static partial class Gate
{
    /// <summary>
    /// Checks that the review queue posts only ticked entries, that Confirm all asks before it
    /// posts, and that Reject ticked needs a reason. Every check runs on one books file and one
    /// window, in order. The later counts (three waiting, then none, then two) hold only because
    /// the earlier presses have already posted.
    /// </summary>
    private static void ReviewPostsOnlyTicked(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("D237Review: the review queue posts only what is ticked, and Confirm all asks first (D-237(d)):");
        var folder = Path.Combine(dir, "d237-review");
        Directory.CreateDirectory(folder);
        // Not a using block: the finally at the end disposes the books even when a step throws.
        var books = BooksFile.Create(Path.Combine(folder, "demo.books"), ScalePass);
        try
        {
            DemoBooks.SeedDemoBooks(books);
            var q = new ReviewQueue(books);
            DemoBooks.SeedReviewQueue(q);
            int n;
            // Adds three two-line entries numbered 1 to 3, so the queue holds the demo's two plus
            // these.
            for (n = 1; n <= 3; n++)
            {
                q.Enqueue(TwoLiner("PCP", $"JV-D237-{n}", $"Gate entry {n} for the review queue"));
            }
            var settingsPath = Path.Combine(folder, "settings.json");
            // The settings file is written before the window is built, because the window is given
            // this path to read.
            new AppSettings { DateOrder = DateOrder.DayMonthYear }.Save(settingsPath);
            var window = new MainWindow(books, "PCP", ScalePass, new DateOnly(2025, 6, 30), settingsPath);
            // Opens the window on the review queue, which every later lookup searches.
            window.RouteToReviewQueue();

            // These helpers query the books or the window again on each call, so each check sees
            // the state left by the last press rather than a copy.
            IReadOnlyList<ReviewItem> Pending() { return books.GetReviewItems(ReviewState.Pending, "PCP"); }
            FrameworkElement Screen() { return window.Content as FrameworkElement; }
            Button ButtonNamed(string name) { return VisualAll<Button>(Screen()).FirstOrDefault(x => NameOf(x) == name); }
            // A tick box is matched when its automation name contains the document number,
            // compared ordinally; a missing box gives null.
            CheckBox TickBoxFor(string docNo)
            {
                return VisualAll<CheckBox>(Screen())
                    .FirstOrDefault(x => (AutomationProperties.GetName(x) ?? "").Contains(docNo, StringComparison.Ordinal));
            }
            int PostedLines() { return books.GetAllPostedLines().Count; }
            // An item counts as posted when its Id appears among the accepted review items for
            // PCP.
            bool IsPosted(ReviewItem r) { return books.GetReviewItems(ReviewState.Accepted, "PCP").Any(p => p.Id == r.Id); }

            // The list, and that nothing is ticked on open: the queue holds the demo's two and these three.
            var items = Pending();
            Check("five entries are waiting, the demo's two and three more", items.Count == 5, items.Count.ToString());
            // Boxes that are not found stay in the list as null, so the check fails and its detail
            // counts how many were found.
            var boxes = items.Select(r => TickBoxFor(r.Draft.DocNo)).ToList();
            Check("every one of the five carries its own tick box, and none is ticked on open",
                boxes.All(x => x != null && x.IsChecked != true),
                $"{boxes.Count(x => x != null)} of 5 found");

            // The buttons name the ticked entries, and they are off until one is ticked.
            Check("Post ticked reads (0) and is off before anything is ticked; Reject ticked the same",
                ButtonNamed("Post ticked (0)") is { IsEnabled: false } && ButtonNamed("Reject ticked (0)") is { IsEnabled: false }, "");
            // There is no single-entry button, so nothing posts a highlighted entry on its own.
            Check("no single Confirm and post acts on a highlighted entry",
                ButtonNamed("Confirm and post") == null && !HasText(Screen(), "the highlighted entry"), "");

            // Tick two, in the middle of the list (the demo's two sit first).
            var ticked = new[] { items[1].Draft.DocNo, items[3].Draft.DocNo };
            // Ids are kept apart from document numbers because the posted and remaining checks
            // compare by Id.
            var chosenIds = new[] { items[1].Id, items[3].Id };
            // The expected ledger growth is summed from the two drafts' own lines rather than
            // fixed. items[1] is a demo entry and items[3] is a gate entry, so their line counts
            // may differ.
            int tickedLines = items[1].Draft.Lines.Count + items[3].Draft.Lines.Count;
            foreach (var number in ticked)
            {
                // Ticks in list order, so the summary line is expected to name the entries in that
                // same order.
                Tick(TickBoxFor(number));
            }
            Check("ticking two makes it Post ticked (2), now on, and Reject ticked (2)",
                ButtonNamed("Post ticked (2)") is { IsEnabled: true } && ButtonNamed("Reject ticked (2)") is { IsEnabled: true }, "");
            Check("...and the line above the buttons names the two it will post, before the click",
                HasText(Screen(), $"Post ticked posts {ticked[0]}, {ticked[1]}; the rest stay here."), "");

            // Post the ticked: exactly those two leave the queue, each through the engine; the other three stay.
            int before = PostedLines(); Press(ButtonNamed("Post ticked (2)"));
            // A snapshot of the three that remain. The Confirm all checks later compare against
            // it, and it does not follow the books.
            var left = Pending();
            // Needs three conditions together: exactly three still pending, none of the chosen Ids
            // pending, and each chosen item accepted.
            Check("Post ticked posts EXACTLY the two ticked entries; the three unticked remain",
                left.Count == 3
                && chosenIds.All(id => left.All(l => l.Id != id))
                && items.Where(r => chosenIds.Contains(r.Id)).All(IsPosted),
                string.Join(", ", left.Select(l => l.Draft.DocNo)));
            // Equality with tickedLines shows that each ticked entry posted all its lines and that
            // nothing else posted.
            Check("...each posted through the engine: the ledger grew by the two entries' lines and no more",
                PostedLines() - before == tickedLines, $"{PostedLines() - before} lines for {tickedLines}");
            Check("...and the screen says what was posted, by count and document number, and what is left",
                HasText(Screen(), $"Posted 2 entries: {ticked[0]}, {ticked[1]}.") && HasText(Screen(), "3 entries still waiting"), "");

            // Nothing ticked again, then Confirm all: the screen asks first, naming what it will post, with a Cancel.
            Check("...and the re-drawn queue has nothing ticked", ButtonNamed("Post ticked (0)") is { IsEnabled: false }, "");
            // The baseline is reset here. Every later ledger comparison, including the rejection
            // step, counts from this point.
            before = PostedLines(); Press(ButtonNamed("Confirm all"));
            Check("Confirm all asks first: \"Post all 3 entries?\", naming them, with Post and Cancel",
                HasText(Screen(), "Post all 3 entries?") && left.All(l => HasText(Screen(), l.Draft.DocNo))
                && ButtonNamed("Post") != null && ButtonNamed("Cancel") != null, "");
            // Asking alone leaves the queue at three and the ledger unchanged.
            Check("...and asking has posted nothing", Pending().Count == 3 && PostedLines() == before, "");
            // Cancel is pressed before any Post, so the first ask must end with nothing posted.
            Press(ButtonNamed("Cancel"));
            Check("Cancel posts nothing: all three still wait and the ledger is unchanged",
                Pending().Count == 3 && PostedLines() == before, "");
            Check("...and the screen says so, and the question is gone",
                HasText(Screen(), "Cancelled. Nothing was posted; all 3 entries are still waiting.") && ButtonNamed("Post") == null, "");
            // The expected growth for Confirm all is summed over the snapshot of the three that
            // remained.
            int leftLines = left.Sum(l => l.Draft.Lines.Count);
            Press(ButtonNamed("Confirm all"));
            Press(ButtonNamed("Post"));
            Check("Confirm all then Post posts all three that were waiting",
                Pending().Count == 0 && left.All(IsPosted) && PostedLines() - before == leftLines,
                $"{Pending().Count} left, {PostedLines() - before} lines");
            Check("...and the screen names them by number and says nothing else waits",
                HasText(Screen(), "Posted 3 entries: " + string.Join(", ", left.Select(l => l.Draft.DocNo)) + ".")
                && HasText(Screen(), "Nothing else is waiting"), "");

            // Reject ticked needs a reason: tick one entry, name a reason, and that entry alone is rejected
            // with the reason written down, while the one left unticked stays waiting.
            new ReviewQueue(books).Enqueue(TwoLiner("PCP", "JV-D237-4", "Gate entry 4, to be rejected"));
            // A fresh ReviewQueue over the same books: the entries land in the books, which the
            // screen reads when it is routed to again.
            new ReviewQueue(books).Enqueue(TwoLiner("PCP", "JV-D237-5", "Gate entry 5, left alone"));
            // Routing again redraws the queue, so the two new entries get tick boxes.
            window.RouteToReviewQueue();
            Tick(TickBoxFor("JV-D237-4"));
            // Pressed first with an empty reason, to show that the rejection is refused while the
            // tick stays.
            Press(ButtonNamed("Reject ticked (1)"));
            Check("Reject ticked with no reason rejects nothing, says why, and keeps the tick",
                Pending().Count == 2 && HasText(Screen(), "Write the reason first") && ButtonNamed("Reject ticked (1)") != null, "");
            // The reason box is found by its automation name. If it is absent the text is never
            // set, and the checks below fail.
            var reason = VisualAll<TextBox>(Screen()).FirstOrDefault(x => AutomationProperties.GetName(x) == "Reason for rejecting");
            if (reason != null)
            {
                reason.Text = "duplicate of a posted entry";
            }
            Press(ButtonNamed("Reject ticked (1)"));
            // The rejected item is looked up only when exactly one entry is still pending.
            // Otherwise it stays null and the check fails.
            var rejected = Pending().Count == 1 ? books.GetReviewItems(ReviewState.Rejected, "PCP").FirstOrDefault(r => r.Draft.DocNo == "JV-D237-4") : null;
            // The ledger must still stand at the baseline plus the Confirm all lines, which shows
            // that rejecting posted nothing.
            Check("with a reason, it rejects the ticked entry only, carrying the reason; nothing posts",
                rejected is { Note: "duplicate of a posted entry" } && Pending().Single().Draft.DocNo == "JV-D237-5"
                && PostedLines() - before == leftLines,
                string.Join(", ", Pending().Select(p => p.Draft.DocNo)));
            Check("...and says what it rejected, by number",
                HasText(Screen(), "Rejected 1 entry: JV-D237-4. Nothing was posted."), "");
        }
        finally
        {
            // Disposal runs even when a check throws partway.
            if (books != null)
            {
                books.Dispose();
            }
        }
    }

    /// <summary>
    /// Close months, the model and the bar: the close-periods model on the demo asks before
    /// it locks and locks the run of months up to the pick; the engine then refuses what is dated in a
    /// closed month, in its own words; and the period-close bar Settings carries reads the same books,
    /// found by its tag and driven through its own picker and buttons. The two screens, clicked as a
    /// person clicks, follow in <see cref="MonthsCanBeClosedScreens"/>.
    /// </summary>
    private static void MonthsCanBeClosed(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("Close months: asked first, locked as a run, refused in words, and the bar on Settings (D-237(f)):");
        var folder = Path.Combine(dir, "d237-period-lock");
        Directory.CreateDirectory(folder);
        // The using block closes these books before the screen half opens books of its own.
        using (var books = BooksFile.Create(Path.Combine(folder, "demo.books"), ScalePass))
        {
            DemoBooks.SeedDemoBooks(books);
            var today = new DateOnly(2025, 6, 30);
            // The model gets a today of 30 June 2025 and a display format from default settings,
            // which the expected wording of dates rests on.
            var close = new PeriodCloseVm(books, "PCP", today, new DisplayFormat(new AppSettings()));
            // May is the pick, so the run asked about is April and May together.
            close.Chosen = new DateOnly(2025, 5, 31);
            // Ask must return true, list April and May as the run, and phrase the question, all
            // while the books show no locked period.
            Check("the model asks before it locks, naming the run of months up to the pick, and locks nothing yet",
                close.Ask() && close.MonthsToLock().SequenceEqual(new[] { "2025-04", "2025-05" })
                && (close.Confirmation ?? "").StartsWith("Lock April 2025 to May 2025? This cannot be undone.", StringComparison.Ordinal)
                && books.GetLockedPeriods("PCP").Count == 0,
                close.Confirmation ?? close.Problem ?? "");
            // After Lock, the only month-end still offered is today, 30 June, so May's and April's
            // ends are gone.
            Check("...Lock closes the run, says how far the books are closed, and offers only what comes after",
                close.Lock() && books.GetLockedPeriods("PCP").SequenceEqual(new[] { "2025-04", "2025-05" })
                && close.Status == "Closed to 2025-05-31." && close.Choices.SequenceEqual(new[] { today }),
                close.Notice ?? close.Problem ?? "");

            // Debit and credit are 25,000 fils each, so the draft balances and the check turns on
            // its date.
            var inMay = new JournalDraft("JV-MAY", new DateOnly(2025, 5, 15), new DateOnly(2025, 5, 15), "manual", "JV-MAY",
                "Dated into a closed month",
                [
                    new LineDraft("PCP", ThrowawayDebit, "__OVERHEAD__", new Fils(25_000), Fils.Zero, "Dated into a closed month"),
                    new LineDraft("PCP", "4100", "__OVERHEAD__", Fils.Zero, new Fils(25_000), "Dated into a closed month"),
                ]);
            // RefusalOf returns the refusal text, or null when the draft would be accepted. The
            // check compares it with the engine's own ClosedMonthRefusal for May, so the wording
            // is not repeated here.
            string? refused = new PostingEngine(books).RefusalOf(inMay);
            Check("the engine refuses what is dated in a closed month, in the one sentence, naming the first open month",
                refused == PostingEngine.ClosedMonthRefusal(books, "PCP", "2025-05")
                && (refused ?? "").Contains("June 2025 or later", StringComparison.Ordinal),
                refused ?? "not refused");

            // The settings path is never written, so the window starts on whatever it uses when no
            // file exists.
            var window = new MainWindow(books, "PCP", ScalePass, today, Path.Combine(folder, "settings-never-written.json"));
            window.RouteTo(Section.Settings);

            // Read again on every call: a press on the bar redraws it.
            FrameworkElement Page() => Measured(window.RoutedContent);
            // The bar is the first Border on the page whose Tag equals "period-close".
            FrameworkElement ClosingBar()
            {
                var border =
                    VisualAll<Border>(Page()).FirstOrDefault(b => Equals(b.Tag, "period-close"));
                return border;
            }
            // Buttons are looked up only inside the bar, by label. Without a bar the result is
            // null.
            Button Api(string label)
            {
                var bar = ClosingBar();
                return bar is null ? null : VisualAll<Button>(bar).FirstOrDefault(b => LabelOf(b) == label);
            }
            // The month picker is found inside the bar by its automation name. Without a bar the
            // result is null.
            ComboBox Month()
            {
                var bar = ClosingBar();
                return bar is null ? null : VisualAll<ComboBox>(bar).FirstOrDefault(c =>
                     AutomationProperties.GetName(c) == "Close every open month up to the end of");
            }

            // The picker must hold a single entry ending "(June 2025)". The detail text reports
            // whether the bar or the picker was missing.
            Check("Settings carries the period-close bar on the same books: closed to May, June alone on offer, Close months on",
                ClosingBar() is { } bar && HasText(bar, "Closed to 2025-05-31.")
                && Month() is { } month && month.Items.Count == 1
                && (month.Items[0] as string ?? "").EndsWith("(June 2025)", StringComparison.Ordinal)
                && Api("Close months") is { IsEnabled: true },
                ClosingBar() is null ? "no bar tagged period-close"
                    : Month() is { } shown ? string.Join(", ", shown.Items.Cast<object>()) : "no month picker");
            // The press happens only when the button is found. Otherwise the next check fails on
            // the missing question.
            if (Api("Close months") is { } ask) Activate(ask);
            // While the question is up, the picker is disabled and the books still hold the two
            // months locked above.
            Check("Close months on the bar asks first, naming June, with Lock and Cancel, and the picker waits while it asks",
                ClosingBar() is { } asked && HasText(asked, "Lock June 2025? This cannot be undone.")
                && Api("Lock") is not null && Api("Cancel") is not null && Month() is { IsEnabled: false }
                && books.GetLockedPeriods("PCP").Count == 2, "");
            // Cancel must leave the locked count at two, show "Nothing was closed." and re-enable
            // the picker.
            if (Api("Cancel") is { } cancel) Activate(cancel);
            Check("...and Cancel on the bar locks nothing, says so, and takes the question away",
                books.GetLockedPeriods("PCP").Count == 2 && ClosingBar() is { } after && HasText(after, "Nothing was closed.")
                && Api("Lock") is null && Month() is { IsEnabled: true }, "");
        }

        // The screens' half runs on books of its own.
        MonthsCanBeClosedScreens(dir);
    }

    /// <summary>
    /// Close months' two screens, against the demo, clicked exactly as a person clicks: the named
    /// month-ends, what is closed and what a close means, asking first, Cancel, then Lock; and that what closed
    /// holds, as the Journals screen's refusal in words and as the newly unavailable months.
    /// </summary>
    private static void MonthsCanBeClosedScreens(string dir)
    {
        // This local Press raises the Click routed event directly on the button, and it hides the
        // class's own Press within this method.
        void Press(ButtonBase b)
        {
            b.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }

        var sh = Path.Combine(dir, "d237-screens");
        Directory.CreateDirectory(sh);
        // New books in their own folder, so nothing is locked at the start, as the first check
        // expects.
        var books = BooksFile.Create(Path.Combine(sh, "demo.books"), ScalePass);
        try
        {
            DemoBooks.SeedDemoBooks(books);
            var today = new DateOnly(2025, 6, 30);
            var window = new MainWindow(books, "PCP", ScalePass, today, Path.Combine(sh, "settings-never-written.json"));

            FrameworkElement Screen() { return window.Content as FrameworkElement; }
            Button ButtonNamed(string name) { return VisualAll<Button>(Screen()).FirstOrDefault(b => NameOf(b) == name); }
            // Takes the first ComboBox on the screen, which the checks treat as the month picker.
            ComboBox Picker() { return VisualAll<ComboBox>(Screen()).FirstOrDefault(); }

            window.RouteTo(Section.Settings);
            var settingsView = Screen();
            Check("on screen: Settings carries Close months, saying nothing is closed and what closing means",
                settingsView != null && HasText(settingsView, "Close months") && HasText(settingsView, "No month is closed yet.")
                && HasText(settingsView, "there is no reopen"),
                Screen() == null ? "no panel" : "");
            // The picker names the open month-ends, and the button is there.
            var picker = Picker();
            // Three month-ends are on offer and index 1 is May's, so choosing it asks about the
            // run from April through May.
            Check("...with a picker of the open month-ends and a Close months button",
                picker is { Items: { Count: 3 } }
                && picker.Items[1] as string == "2025-05-31 (May 2025)"
                && ButtonNamed("Close months") != null, picker == null ? "no picker" : string.Join(", ", picker.Items.Cast<object>()));

            // Clicking Close months asks first, naming the range; Cancel locks nothing.
            var closeMonths = picker == null ? null : ButtonNamed("Close months");
            // Stops when the picker or the button is missing, since every later step needs both;
            // the check above has already failed.
            if (closeMonths == null)
            {
                return;
            }
            // May is selected before the press, so the question names April to May.
            picker.SelectedIndex = 1;
            Press(closeMonths);
            Check("clicking Close months asks the second question on screen, naming the range, with Lock and Cancel",
                HasText(Screen(), "Lock April 2025 to May 2025? This cannot be undone.")
                && ButtonNamed("Lock") != null && ButtonNamed("Cancel") != null
                && books.GetLockedPeriods("PCP").Count == 0, "");
            var cancel = ButtonNamed("Cancel");
            if (cancel != null)
            {
                Press(cancel);
            }
            Check("Cancel locks nothing, says so, and takes the question away",
                books.GetLockedPeriods("PCP").Count == 0 && HasText(Screen(), "Nothing was closed.")
                && ButtonNamed("Lock") == null, "");

            // Lock: through the ask, the months are closed, the panel says to what, and Settings says so when reopened,
            // offering only what comes after.
            Picker().SelectedIndex = 1;
            // The picker is read again before this press, because the screen is redrawn after
            // Cancel.
            Press(ButtonNamed("Close months"));
            var lockButton = ButtonNamed("Lock");
            if (lockButton != null)
            {
                Press(lockButton);
            }
            Check("Lock closes April and May, and the panel says Closed to 2025-05-31",
                books.GetLockedPeriods("PCP").SequenceEqual(new[] { "2025-04", "2025-05" })
                && HasText(Screen(), "Closed to 2025-05-31."),
                string.Join(", ", books.GetLockedPeriods("PCP")));
            // Routing to Settings again rebuilds it from the books, showing that the close
            // persisted rather than lingering in the old view.
            window.RouteTo(Section.Settings);
            Check("...which Settings still says when it is opened again, offering only June",
                HasText(Screen(), "Closed to 2025-05-31.") && Picker() is { Items: { Count: 1 } }, "");

            // The Journals screen's side: dating into a closed month is the engine's refusal in words, through Post itself.
            window.RouteToTab(Section.Journals, "New journal");
            // Without a live entry there is nothing to post, so the run records a failure and
            // stops.
            var entry = window.LiveEntry;
            if (entry == null)
            {
                Check("the Journals screen has a live entry", false, "");
                return;
            }
            // The date is typed as text, as on screen. The 15th of May falls in the month that was
            // just closed.
            entry.PostingDateText = "2025-05-15";
            entry.DocNo = "JV-CLOSED";
            entry.Description = "Dated into a closed month";
            entry.Lines[0].AccountCode = ThrowawayDebit;
            entry.Lines[0].PropertyId = "__OVERHEAD__";
            // Debit and credit are both 250.00, so the entry balances and only its date can cause
            // a refusal.
            entry.Lines[0].DebitText = "250.00";
            entry.CommitLine();
            entry.Lines[1].AccountCode = "4100";
            entry.Lines[1].PropertyId = "__OVERHEAD__";
            entry.Lines[1].CreditText = "250.00";
            // The tab is routed to again before Post is looked up, so the button found belongs to
            // the screen as it is now drawn.
            window.RouteToTab(Section.Journals, "New journal");
            // The count is taken before the press, so the check can show that nothing reached the
            // ledger.
            int postedBefore = books.GetAllPostedLines().Count;
            var post = VisualAll<Button>(Screen()).FirstOrDefault(b => NameOf(b) == "Post");
            if (post != null)
            {
                Press(post);
            }
            // The detail shows the entry's PostError, so the actual refusal text appears when the
            // check fails.
            Check("pressing Post on a journal dated in May shows the closed-month refusal in words and posts nothing",
                post != null && books.GetAllPostedLines().Count == postedBefore
                && HasText(Screen(), "May 2025 is a closed period") && HasText(Screen(), "June 2025 or later"),
                entry.PostError ?? "no refusal");

            // Unallocated money: a pooled receipt is left unallocated, then Settings is asked about locking June.
            // The ask still comes, and it names the amount that stays unallocated.
            new PostingEngine(books).Post(new JournalDraft("RCT-POOL", new DateOnly(2025, 6, 5), new DateOnly(2025, 6, 5), "manual", null,
                "Receipt into the pooled bank, not yet allocated",
                new[]
                {
                    new LineDraft("PCP", "1100", "__UNALLOCATED__", new Fils(125_000), Fils.Zero, "pooled"),
                    new LineDraft("PCP", ThrowawayDebit, "PCP-01", Fils.Zero, new Fils(125_000), "pooled"),
                }));
            // The receipt is dated 5 June, still open, and sits in account 1100 under the
            // unallocated property.
            window.RouteTo(Section.Settings);
            // Only June is left on offer, so index 0 chooses June.
            Picker().SelectedIndex = 0;
            Press(ButtonNamed("Close months"));
            // The check expects the 125,000 fils receipt to read as 1,250.00 on screen.
            Check("with 1,250.00 unallocated, Close months still asks, and the question on screen names the amount and that it stays",
                HasText(Screen(), "Lock June 2025? This cannot be undone.")
                && HasText(Screen(), "1,250.00 of pooled bank money is in the Unallocated bucket")
                && HasText(Screen(), "It stays unallocated after the close")
                && ButtonNamed("Lock") != null, "");
            var lockJune = ButtonNamed("Lock");
            if (lockJune != null)
            {
                Press(lockJune);
            }
            // After Lock, three months are closed and the unallocated balance is still exactly the
            // 125,000 fils receipt.
            Check("...and Lock closes June, the panel saying so and naming the 1,250.00 that stays unallocated",
                books.GetLockedPeriods("PCP").SequenceEqual(new[] { "2025-04", "2025-05", "2025-06" })
                && HasText(Screen(), "June 2025 is closed.")
                && HasText(Screen(), "1,250.00 of pooled bank money is in the Unallocated bucket")
                && books.UnallocatedBalance("PCP") == new Fils(125_000),
                string.Join(", ", books.GetLockedPeriods("PCP")));
        }
        finally
        {
            if (books != null)
            {
                books.Dispose();
            }
        }
    }

    /// <summary>
    /// Checks that a lease ending on an odd month-end is listed exactly to its last day, and how
    /// each history tab chooses its opening window when nothing falls within the last three months.
    /// </summary>
    private static void LeaseEndsAndOpeningWindows(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("The D-237(g) self-test's findings, the model half:");
        var b = Path.Combine(dir, "d237-selftest");
        Directory.CreateDirectory(b);
        var books = BooksFile.Create(Path.Combine(b, "month-end.books"), ScalePass);
        // The criteria narrow the query to this lease's id and ask for every row. The out total is
        // not used.
        bool Listed(DateOnly from)
        {
            var total = default(Fils);
            return books.QueryLeases("PCP", new HistoryCriteria(from, null, null, null, null, "L-ME-31", null, 0, int.MaxValue), out total)
                .Rows.Any(t => t.Id == "L-ME-31");
        }
        try
        {
            DemoBooks.SeedDemoBooks(books);
            var start = new DateOnly(2025, 1, 31);
            // A single one-month segment starting on 31 January.
            var lease = new LeaseMaster("L-ME-31", "PCP", "PCP-01", "Month End Tenant", "CommercialStandard", start,
                new[] { new LeaseSegment(1, new Fils(100_000)) });
            books.AddLease(lease);
            // The end date comes from ReMasters.ToLease. The listing checks below need the query
            // to agree with that end.
            var end = ReMasters.ToLease(lease).EndDate;
            Check($"a lease starting 31 January for one month ends where Lease.EndDate says ({end:yyyy-MM-dd})",
                end == new DateOnly(2025, 2, 27), $"{end}");
            // Listed from the day after the end must be false, and listed from the end itself must
            // be true, so the query stops on the end date exactly.
            Check("...the Leases window from the day after its end does not list it (SQLite's month arithmetic would)",
                !Listed(end.AddDays(1)), "");
            Check("...and the window from its last day does",
                Listed(end), "");
            // CheckTwelve adds its lease to the same books.
            Check("control: a twelve-month lease from 31 March ends on 30 March of the next year, in both, and is listed to that day only",
                CheckTwelve(books), "");

            // The as-of date lies well past the books' latest journal, so the Journals tab has to
            // fall back to the three months before that journal.
            var asOf = new DateOnly(2026, 10, 17);
            var journals = new HistoryFilterVm(HistoryTab.Journals, asOf, "yyyy-MM-dd");
            // Building fills in the filter's Applied, FromText, LatestRecord and InForceText,
            // which the checks below read.
            var built = SurfaceData.BuildJournals(books, "PCP", journals);
            // Going back three months from the latest journal of 30 June 2025 gives a start of 30
            // March 2025.
            Check("Journals on books whose latest entry is 2025-06-30, opened at 2026-10-17, opens on the three months to that entry",
                built.Rows.Count > 0 && journals.Applied == new HistoryCriteria(new DateOnly(2025, 3, 30)) && journals.FromText == "2025-03-30"
                    && journals.IsOpeningWindow,
                $"{built.Rows.Count} rows from {journals.Applied.From}");
            Check("...and says why, in words",
                journals.InForceText == "Nothing in the last three months, so the three months to the latest journal, 30 June 2025: dated from 30 March 2025 on.",
                journals.InForceText);
            // Each tab gets its own filter, so each falls back from its own latest record.
            var sales = new HistoryFilterVm(HistoryTab.Sales, asOf, "yyyy-MM-dd");
            var pdc = new HistoryFilterVm(HistoryTab.Pdc, asOf, "yyyy-MM-dd");
            var leases = new HistoryFilterVm(HistoryTab.Leases, asOf, "yyyy-MM-dd");
            int salesRows = MoneyPath.BuildSales(books, "PCP", "1200", "2210", asOf, sales).Rows.Count;
            int pdcRows = SurfaceData.BuildPdcRegister(books, "PCP", pdc).Rows.Count;
            int leaseRows = SurfaceData.BuildLeases(books, "PCP", leases).Rows.Count;
            // Sales falls back from 1 May 2025 and the PDC register from 1 October 2025, each its
            // own latest.
            Check("...as do Sales and the PDC register, each from its own latest record",
                salesRows > 0 && pdcRows > 0
                    && sales.LatestRecord == new DateOnly(2025, 5, 1) && pdc.LatestRecord == new DateOnly(2025, 10, 1),
                $"sales {salesRows} to {sales.LatestRecord}, pdc {pdcRows} to {pdc.LatestRecord}");
            // A null LatestRecord means Leases did not fall back, because a lease still runs
            // within its last three months.
            Check("...while Leases, whose last three months still hold a running lease, stays on them",
                leaseRows > 0 && leases.LatestRecord == null, leases.InForceText);
            // By 2035 every term has ended, so Leases must fall back to the end of its latest
            // term.
            var later = new HistoryFilterVm(HistoryTab.Leases, new DateOnly(2035, 1, 1), "yyyy-MM-dd");
            int laterRows = SurfaceData.BuildLeases(books, "PCP", later).Rows.Count;
            Check("...and opened years after every term has ended, Leases falls back to the end of the latest term",
                laterRows > 0 && later.LatestRecord != null
                    && later.InForceText.StartsWith("Nothing in the last three months, so the three months to the end of the latest lease term, ", System.StringComparison.Ordinal),
                $"{laterRows}: {later.InForceText}");
            // Reset returns the filter to today's window. The rebuild must fall back again and
            // return rows.
            journals.Reset();
            SurfaceData.BuildJournals(books, "PCP", journals);
            Check("Last three months goes back to today's window and falls back again",
                journals.LatestRecord != null && journals.Total > 0, $"{journals.Total}");
            // Applying a party makes the filter the user's own choice. A filter that matches
            // nothing keeps its criteria and is not treated as an opening window.
            journals.Party = "nobody of this name";
            journals.Apply();
            SurfaceData.BuildJournals(books, "PCP", journals);
            Check("a filter the user applied that matches nothing is left as applied, never moved",
                journals.Total == 0 && journals.Applied.Party == "nobody of this name" && !journals.IsOpeningWindow,
                journals.InForceText);
            // At 30 June 2025 the journals fall within the last three months, so no fallback
            // happens and the usual wording is shown.
            var recent = new HistoryFilterVm(HistoryTab.Journals, new DateOnly(2025, 6, 30), "yyyy-MM-dd");
            SurfaceData.BuildJournals(books, "PCP", recent);
            Check("control: books with entries in the last three months open on them, with the usual words",
                recent.LatestRecord == null && recent.InForceText.StartsWith("Filter in force, the last three months: ", System.StringComparison.Ordinal),
                recent.InForceText);
        }
        finally
        {
            // Disposal runs even when a check throws partway.
            if (books != null)
            {
                books.Dispose();
            }
        }
    }

    /// <summary>A lease whose only segment is twelve months: the control that it ends the day before its anniversary and is listed to that day only.</summary>
    private static bool CheckTwelve(BooksFile books)
    {
        // The start date is 31 March and the only segment is twelve months, so the expected end is
        // 30 March 2026.
        var lease = new LeaseMaster("L-ME-12", "PCP", "PCP-01", "Month End Tenant", "CommercialStandard", new DateOnly(2025, 3, 31),
            new[] { new LeaseSegment(12, new Fils(100_000)) });
        books.AddLease(lease);
        var end = ReMasters.ToLease(lease).EndDate;
        bool ReportsThisOne(DateOnly from)
        {
            var total = default(Fils);
            return books.QueryLeases("PCP", new HistoryCriteria(from, null, null, null, null, "L-ME-12", null, 0, int.MaxValue), out total)
                .Rows.Any(t => t.Id == "L-ME-12");
        }
        // All three must hold: the expected end, listed from that day, and not listed from the day
        // after.
        return end == new DateOnly(2026, 3, 30) && ReportsThisOne(end) && !ReportsThisOne(end.AddDays(1));
    }
}
