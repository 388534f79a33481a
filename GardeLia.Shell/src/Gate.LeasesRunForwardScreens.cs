/*
 * Drives the lease run screen through one scripted pass against seeded demo books in a scratch
 * folder. It counts the postings due by a fixed date and checks Home's prompt, then checks the
 * Leases tab's wording before and after the Up to box is edited. It presses Run and checks that
 * the review queue grew by exactly that count, follows the offered link, reruns, and finally feeds
 * an unreadable date. Every step shares one window and one set of books, so the order matters:
 * later checks rely on what earlier presses filed.
 */
using System.Linq;
using GardeLia.Kernel;

namespace GardeLia.Shell;

internal static partial class Gate
{
    // A first load says what is due and that nothing has run; pressing runs it,
    // and what fell due is PROPOSED for the review queue, by kind.

    private static void LeasesRunForwardScreens(string dir)
    {
        string lb = System.IO.Path.Combine(dir, "d232-screens");
        System.IO.Directory.CreateDirectory(lb);

        // Raises the click as a routed event on the button itself, so its handlers run in place
        // without any real input.
        void Press(System.Windows.Controls.Primitives.ButtonBase b)
            => b.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));

        // The try/finally disposes these books even when a check or a press throws.
        BooksFile books = BooksFile.Create(System.IO.Path.Combine(lb, "demo.books"), ScalePass);
        try
        {
            DemoBooks.SeedDemoBooks(books);
            // The same cutoff goes to the window and to Behind, so the count and the screen
            // describe one date, shown in the box as 2025-06-30.
            System.DateOnly over = new(2025, 6, 30);
            MainWindow w = new(books, "PCP", ScalePass, over, System.IO.Path.Combine(lb, "settings-never-written.json"));
            // Each call measures whatever the window routes to now, so it reads the screen as it
            // stands after a press or a route change.
            System.Windows.FrameworkElement Routed() => Measured(w.RoutedContent);

            // This count must be above zero for the first check. It is also the exact growth the
            // queue must show after the press, for example 3 due means before + 3.
            int behind = LeaseCatchUpVm.Behind(books, "PCP", over);
            w.RouteTo(Section.Home);
            Check("on screen: Home says how many lease postings have fallen due and are not yet proposed",
                behind > 0 && HasText(Routed(), LeaseCatchUpVm.BehindLine(behind)), $"{behind} behind");

            w.RouteToTab(Section.Leases, "Run lease accounting");
            System.Windows.FrameworkElement p = Routed();
            System.Windows.Controls.TextBox? on = VisualAll<System.Windows.Controls.TextBox>(p)
                .FirstOrDefault(t => System.Windows.Automation.AutomationProperties.GetName(t) == "Up to");
            Check("Leases offers Run lease accounting, with an Up to date holding the books' date",
                RunButton(p) is not null && on is not null && on.Text == "2025-06-30" && HasText(p, "Run lease accounting"),
                on?.Text ?? "no Up to box");
            Check("...and says BEFORE the click what it will do, that nothing posts, and that it has not run",
                HasText(p, "Proposes to the review queue everything your leases have fallen due for up to 2025-06-30")
                && HasText(p, "Not run on these books yet"), "");
            // With no box found, the wording checks are skipped; the check just above has already
            // failed.
            if (on is not null)
            {
                // A date a month past the cutoff should change the wording on screen.
                on.Text = "2025-07-31";
                Check("...and the words follow the date typed, saying a date after today proposes future postings",
                    HasText(p, "up to 2025-07-31") && HasText(p, "is after today"), "");
                // Restoring the cutoff keeps the run on 2025-06-30, so what it files matches
                // behind.
                on.Text = "2025-06-30";
            }

            // Taken just before the press, so the later check counts only what this press filed.
            int before = new ReviewQueue(books).PendingCount("PCP");
            var press = RunButton(p);
            if (press is not null) Press(press);

            // The expected text uses "posting" when behind is 1 and "postings" otherwise.
            System.Windows.FrameworkElement after = Routed();
            Check("clicking it files the " + behind + " postings for review and says so, by kind; nothing is posted",
                new ReviewQueue(books).PendingCount("PCP") == before + behind
                && HasText(after, $"{behind} posting{(behind == 1 ? "" : "s")} up to 2025-06-30 went to the review queue"),
                $"{new ReviewQueue(books).PendingCount("PCP") - before} filed");

            // The screen offers to OPEN the review queue.
            System.Windows.Controls.Button? open = VisualAll<System.Windows.Controls.Button>(after)
                .FirstOrDefault(b => LabelOf(b) == "Open the review queue");
            Check("[L11] ...and offers the way there: Open the review queue, under the outcome", open is not null, "");
            // Pressing it should route the window to the review queue, which the next check looks
            // for by "Prepared from".
            if (open is not null) Press(open);
            Check("[L11] ...which opens the review queue, holding what was filed",
                open is not null && w.RoutedContent is not null && HasText(Measured(w.RoutedContent), "Prepared from"), "");

            // Once everything due is filed, nothing up to the cutoff is left unproposed, so the
            // prompt should be gone.
            w.RouteTo(Section.Home);
            Check("...and Home's prompt is gone", !HasText(Routed(), "fallen due and not yet proposed"), "");

            // Running again with the same date must leave the queue at before + behind.
            w.RouteTo(Section.Leases);
            System.Windows.Controls.Button? again = RunButton(Routed());
            if (again is not null) Press(again);
            Check("clicking it again says nothing was due, and files nothing",
                HasText(Routed(), "Nothing was due up to 2025-06-30") && new ReviewQueue(books).PendingCount("PCP") == before + behind,
                "");

            System.Windows.FrameworkElement p2 = Routed();
            System.Windows.Controls.TextBox? on2 = VisualAll<System.Windows.Controls.TextBox>(p2)
                .FirstOrDefault(t => System.Windows.Automation.AutomationProperties.GetName(t) == "Up to");
            // The button is looked up only when the box exists; if either is missing, the else
            // branch records a failure instead of skipping.
            System.Windows.Controls.Button? press2 = on2 is not null ? RunButton(p2) : null;
            if (on2 is not null && press2 is not null)
            {
                on2.Text = "next week";
                Press(press2);
                Check("a date that does not read is refused under the button, saying how to write it",
                    HasText(p2, "\"next week\" is not a date"), "");
                // Exactly one TextBlock may carry the refusal. The failure detail counts the
                // shorter phrase to show where any duplicates came from.
                Check("[L12] ...once: the line above the button asks for the date and does not refuse it as well",
                    VisualAll<System.Windows.Controls.TextBlock>(p2).Count(
                        t => (t.Text ?? "").Contains("\"next week\" is not a date", System.StringComparison.Ordinal)) == 1,
                    $"{VisualAll<System.Windows.Controls.TextBlock>(p2).Count(t => (t.Text ?? "").Contains("is not a date", System.StringComparison.Ordinal))} times");
            }
            else Check("a date that does not read is refused under the button, saying how to write it", false, "no box or button");
        }
        finally { books?.Dispose(); }
    }

    /// <summary>
    /// Doubles a millisecond budget when GITHUB_ACTIONS is "true", so 150 becomes 300; any other
    /// value leaves it unchanged.
    /// </summary>
    private static double Band(double ms)
        => System.Environment.GetEnvironmentVariable("GITHUB_ACTIONS") == "true" ? ms * 2d : ms;
}
