/*
 * Drives the main window in code to check two behaviours, recording each outcome through Check.
 * OneTabPerSection seeds demo books and routes to each tabbed section. It presses tab buttons by
 * raising their Click event, then compares the visible TextBlock texts and the buttons' item
 * status before and after each press. It then checks the ledger-first opening, the lease-run tab
 * and the screens meant to stay untabbed. CancelSetupScreen starts the setup wizard on each step,
 * compares where Cancel setup sits with where Open another sits on a books window, and walks the
 * ask, decline, confirm, failed-creation and existing-destination paths, checking after each that
 * the working folder holds no leftover file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using GardeLia.Kernel;
namespace GardeLia.Shell
{
    internal static partial class Gate
    {
        private static void OneTabPerSection(string dir)
        {
            // Invoking an empty action at ApplicationIdle returns only after the dispatcher has
            // run all work queued at higher priorities, such as layout, binding and rendering, so
            // the tree read next reflects the last route or press.
            void Pump() => Dispatcher.CurrentDispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
            // Raising ClickEvent runs the button's Click handlers directly, without a mouse and
            // without the window having to be shown.
            void Press(ButtonBase b) => b.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            // A tab button counts as chosen when its automation ItemStatus is exactly "Selected";
            // the checks read this rather than any visual styling.
            static bool Selected(Button b) => AutomationProperties.GetItemStatus(b) == "Selected";
            // Only buttons sitting directly in a WrapPanel and labelled with one of the current
            // tab titles count as the tab bar, so a same-named action button elsewhere on the page
            // is not taken for a tab.
            static List<Button> Bar(FrameworkElement root, IReadOnlyList<string> titles) => [.. VisualAll<Button>(root).Where(b => titles.Contains(LabelOf(b)) && b.Parent is WrapPanel)];
            // Collects the distinct non-blank texts of every TextBlock under root; comparing two
            // such sets shows whether the page's contents changed, ignoring order and repeats.
            static HashSet<string> Texts(FrameworkElement root) { var set = new HashSet<string>(); foreach (var text in VisualAll<TextBlock>(root).Select(t => t.Text).Where(t => !string.IsNullOrWhiteSpace(t))) set.Add(text); return set; }
            // Every tabbed screen shows one tab per section. Demo books opened on 2025-06-30.
            Console.WriteLine();
            Console.WriteLine("One tab per section on the Windows screen (D-291):");
            var tabsDir = Path.Combine(dir, "d291-tabs");
            Directory.CreateDirectory(tabsDir);
            // The using declaration keeps the books file open until the method returns, after
            // every screen below has been checked against it.
            using var file = BooksFile.Create(Path.Combine(tabsDir, "demo.books"), ScalePass);
            DemoBooks.SeedDemoBooks(file);
            // Opens the main window over the seeded books for entity "PCP", with its settings path
            // kept inside this method's own folder.
            var window = new MainWindow(file, "PCP", ScalePass, new DateOnly(2025, 6, 30), Path.Combine(tabsDir, "settings-never-written.json"));
            // Each read of the routed content pumps the dispatcher first, so it reflects the
            // latest route or press, and then returns it through Measured.
            FrameworkElement Routed() { Pump(); return Measured(window.RoutedContent!); }
            // Set equality means a section that gains or loses tabs without updating TabbedScreens
            // fails here, before the per-screen checks run.
            Check("the six screens Garnevan named are the tabbed ones, and no other",
                ShellVm.TabbedSections.SetEquals(TabbedScreens.Select(s => s.Item1)), string.Join(", ", ShellVm.TabbedSections));
            // Each entry pairs a tabbed section with the title its first tab must carry.
            foreach (var (tabbed, first) in TabbedScreens)
            {
                window.RouteTo(tabbed);
                // Purchases opens on its list alone; entering a bill adds a tab of its own beside it.
                if (tabbed == Section.Purchases)
                {
                    // Before any bill is started, Purchases has no tab titles at all, and the
                    // Enter a bill button must be on its page.
                    Check("Purchases with no bill being entered is its list alone, no bar of one tab, Enter a bill on it",
                        window.RoutedTabs.Count == 0 && VisualAll<Button>(Routed()).Any(b => LabelOf(b) == "Enter a bill"));
                    var enter = VisualAll<Button>(Routed()).FirstOrDefault(b => LabelOf(b) == "Enter a bill");
                    // A missing button skips the press; the checks record the problem instead of
                    // an exception being thrown.
                    if (enter is not null) Press(enter);
                    Check("...Enter a bill opens its form on a tab of its own beside Bills received, that tab chosen",
                        window.RoutedTabs.SequenceEqual([first, "Enter a supplier bill"])
                        && window.ChosenTab(tabbed) == "Enter a supplier bill" && window.LiveBill is not null,
                        string.Join(" | ", window.RoutedTabs));
                    // Routing back to the first tab leaves the bill form open as a second tab, so
                    // the shared checks below see two tabs for Purchases, with the first chosen
                    // explicitly.
                    window.RouteToTab(tabbed, first);
                }
                var screen = Routed();
                // The titles are copied once, so every later bar lookup and count in this section
                // compares against the same list while presses change the page.
                var titlesNow = window.RoutedTabs.ToList();
                Console.WriteLine($"  {tabbed}: {string.Join(" | ", titlesNow)}");
                var bar = Bar(screen, titlesNow);
                // Needs at least two titles, none repeated, one bar button per title, and all of
                // those buttons sharing a single parent panel.
                Check($"{tabbed} shows one tab per section, each a button of its own in one bar", titlesNow.Count >= 2
                    && titlesNow.Distinct().Count() == titlesNow.Count && bar.Count == titlesNow.Count
                    && bar.Select(b => b.Parent).Distinct().Count() == 1, string.Join(" | ", titlesNow));
                var firstHead = tabbed == Section.Purchases
                    ? $"{tabbed}, its bill open, shows {first} first, chosen and said to be"
                    : $"{tabbed} opens on its first tab, {first}, chosen and said to be";
                // For most sections ChosenTab is still null because no tab has been picked yet;
                // Purchases was explicitly routed back to its first tab, so there it must name
                // that tab. In both cases exactly one bar button carries Selected status, and it
                // is the first.
                Check(firstHead,
                    titlesNow.FirstOrDefault() == first
                        && (tabbed == Section.Purchases ? window.ChosenTab(tabbed) == first : window.ChosenTab(tabbed) is null)
                        && bar.Count(Selected) == 1
                        && bar.FirstOrDefault(Selected) is { } chosenFirst && LabelOf(chosenFirst) == first, "");
                // The first tab's texts form the baseline that every other tab is compared with
                // and that the final press must restore.
                var baseline = Texts(screen);
                var every = new List<string>();
                foreach (var title in titlesNow.Skip(1))
                {
                    // The bar is looked up again from freshly routed content on each pass, because
                    // the previous press may have replaced the buttons.
                    var selection = Bar(Routed(), titlesNow).FirstOrDefault(b => LabelOf(b) == title);
                    if (selection is not null) Press(selection);
                    var showing = Routed();
                    var texts = Texts(showing);
                    var selected = Bar(showing, titlesNow);
                    // A tab counts only when the window reports it chosen, the bar still has one
                    // button per title, the Selected button carries this title, and the page both
                    // gained texts absent from the baseline and lost some baseline texts. With
                    // four titles the loop visits three, and all three must land in every.
                    if (window.ChosenTab(tabbed) == title && selected.Count == titlesNow.Count
                        && selected.Single(Selected) is { } chosen && LabelOf(chosen) == title
                        && texts.Except(baseline).Any() && baseline.Except(texts).Any()) every.Add(title);
                }
                Check($"{tabbed}: clicking each other tab shows that section's contents in place of the first's, the tab marked chosen", every.Count == titlesNow.Count - 1, $"shown {every.Count} of {titlesNow.Count - 1}");
                var back = Bar(Routed(), titlesNow).FirstOrDefault(b => LabelOf(b) == first);
                if (back is not null) Press(back);
                // Set equality means the first tab shows exactly the same distinct texts as
                // before, no more and no fewer.
                Check($"{tabbed}: the first tab's button brings its contents back as they were", Texts(Routed()).SetEquals(baseline));
            }
            // The ledger-first opening: from another tab it returns Leases to its
            // first tab with the lease open, and the pane starts inside the client area.
            var leaseVm = LeaseReviewVm.Build(file, "PCP", "L-MARINA-07");
            // Starting from the New lease tab means the opening has to switch tabs, rather than
            // finding Leases already on its first.
            window.RouteToTab(Section.Leases, "New lease");
            window.OpenLedgerFirst();
            Pump();
            var opened = Routed();
            Check("ledger-first (D-287(c)): from another tab, the opening returns Leases to its first tab with the lease open there",
                window.ChosenTab(Section.Leases) is null && window.RoutedTabs.FirstOrDefault() == "Leases"
                    && window.ReviewPane is { } pane && pane.IsDescendantOf(opened)
                    && HasText(opened, leaseVm.StraightLineNote) && HasText(opened, leaseVm.CashReceivedNote));
            // The pane is measured within the last ScrollViewer among the routed panel's direct
            // children; if the content is not a panel, has no review pane or has no such viewer, a
            // failing check is recorded instead.
            if (window.RoutedContent is Panel openedPanel && window.ReviewPane is { } carried
                && openedPanel.Children.OfType<ScrollViewer>().LastOrDefault() is { } viewer)
            {
                // Laying the panel out at the fixed client size gives the viewer a real viewport
                // height; the second UpdateLayout applies the offset that BringIntoView requested,
                // which takes effect only in a layout pass.
                openedPanel.Measure(new Size(ClientW, ClientH));
                openedPanel.Arrange(new Rect(0, 0, ClientW, ClientH));
                openedPanel.UpdateLayout();
                carried.BringIntoView();
                openedPanel.UpdateLayout();
                // Mapping the pane's top-left corner into the viewer's coordinates gives its top
                // relative to the visible area; a value from -1, allowing for rounding, up to but
                // not including the viewport height means the pane starts on screen.
                var shownAt = carried.TransformToAncestor(viewer).Transform(new Point(0, 0)).Y;
                Check("ledger-first (D-287(c)): scrolled into view, the schedule's pane starts inside the page's visible height",
                    shownAt >= -1 && shownAt < viewer.ViewportHeight, $"pane top {shownAt:0} in a viewport {viewer.ViewportHeight:0} high, offset {viewer.VerticalOffset:0}");
            }
            else Check("ledger-first (D-287(c)): the Leases page and the opened pane are there to scroll", false);
            window.RouteToTab(Section.Leases, "Run lease accounting");
            var lrScreen = Routed();
            var lrHead = "Run lease accounting (D-233) is a Leases tab of its own, its date box and run button on it";
            // Exactly two buttons with that label are expected: the tab itself and the run button
            // the tab holds.
            Check(lrHead, window.RoutedTabs.Contains("Run lease accounting") && VisualAll<Button>(lrScreen).Count(b => LabelOf(b) == "Run lease accounting") is 2
                && VisualAll<TextBox>(lrScreen).Any(b => AutomationProperties.GetName(b) == "Up to"));
            window.RouteToTab(Section.Leases, "Leases");
            Check("End a lease early and Amend a lease (D-247) stay under the list, on Leases' first tab", VisualAll<Button>(Routed()).Any(b => LabelOf(b) == "End a lease early") && VisualAll<Button>(Routed()).Any(b => LabelOf(b) == "Amend a lease"));
            window.RouteTo(Section.MonthlyRuns);
            var mrHead = "Monthly runs (D-247(d)) stays one screen, untabbed, its run on it";
            // Monthly runs must have no tabs but still carry the same run button and its
            // explanatory paragraph, matched word for word.
            Check(mrHead, window.RoutedTabs.Count == 0 && VisualAll<Button>(Routed()).Any(b => LabelOf(b) == "Run lease accounting")
                && HasText(Routed(), "Everything that falls due month by month is proposed from here: each rent cheque's invoice once its date has come, each month's rent recognition and straight-lining, charge releases, and each ended month of depreciation, amortisation and prepayment release. Leases and the registers on Properties say what is owed; this runs them forward. Leases has the same button for the same run."));
            window.RouteTo(Section.ContractScan);
            Check("Contract scan (D-248) stays one screen, untabbed, Use the sample contract (D-287(a)) on it", window.RoutedTabs.Count == 0 && VisualAll<Button>(Routed()).Any(b => LabelOf(b) == "Use the sample contract"));
            window.RouteTo(Section.PdcRegister);
            Check("the PDC register stays one screen, untabbed, cheque clearance (D-287(d)) under it", window.RoutedTabs.Count == 0 && HasText(Routed(), "Cheque clearance"));
        }

        private static void CancelSetupScreen(string dir)
        {
            void Pump() => Dispatcher.CurrentDispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
            // Reads the header bar by position: the routed root must be a panel whose first child
            // is a Border wrapping a panel, and any other shape throws an invalid cast.
            Panel Bar(FrameworkElement r) => (Panel)((Border)((Panel)r).Children[0]).Child;
            // Labels keep the order in which CollectButtons gathers them, so the SequenceEqual
            // comparisons below check order as well as contents.
            static List<string> Labels(DependencyObject root) { var buttons = new List<ButtonBase>(); CollectButtons(root, buttons); return [.. buttons.Select(LabelOf)]; }
            // Lists only file names directly in the folder, not in subfolders; an empty list is
            // how these checks tell that nothing was written.
            static List<string> Left(string path) => [.. Directory.EnumerateFiles(path).Select(Path.GetFileName).OfType<string>()];
            FrameworkElement Routed(MainWindow w) { Pump(); return Measured(w.RoutedContent!); }
            // Returns the gap between the right edge of the chrome action slot and the right edge
            // of the header bar, rounded to one decimal so insets from two windows can be compared
            // with ==. A 1200-wide bar whose actions end at x 1176.04 gives 24.0.
            double Inset(FrameworkElement root)
            {
                var actions = Surfaces.ChromeActionsOf((Panel)root);
                var headerBar = (Border)((Panel)root).Children[0];
                var right = actions.TransformToAncestor(headerBar).Transform(new Point(actions.ActualWidth, 0)).X;
                return Math.Round(headerBar.ActualWidth - right, 1);
            }
            // Every step holding both an answered question and a known place, so each
            // request below rebuilds a screen that says what would be lost.
            FirstRunVm Answered() => new()
            {
                Step = WizardStep.Opening, EntityId = "PCP", NameEn = "Pearl Crescent Properties LLC",
                Trn = "100000000000003", Password = "goodpass1", PasswordConfirm = "goodpass1",
            };
            // Cancel setup sits in the wizard's header on every step and abandons
            // setup without a file, asking before anything is lost.
            Console.WriteLine();
            Console.WriteLine("Cancel setup on the Windows screen (D-292):");
            var cancelDir = Path.Combine(dir, "d292-cancel-setup");
            Directory.CreateDirectory(cancelDir);
            var cancelSettings = Path.Combine(cancelDir, "settings-never-written.json");
            // Opened with only a settings path, the window starts without books;
            // DestinationChooser always answers a path inside the folder, so any file creation
            // would show up in the folder checks.
            var setupWin = new MainWindow(cancelSettings) { DestinationChooser = _ => Path.Combine(cancelDir, "never.books") };
            var wizardSteps = new[] { WizardStep.Welcome, WizardStep.Entity, WizardStep.Tax, WizardStep.Properties, WizardStep.Opening, WizardStep.Security };
            var offered = new List<WizardStep>();
            var foundAnother = new List<WizardStep>();
            // Each step starts on an otherwise empty model and counts only if the header's action
            // slot holds that one button and sits in the header bar itself. Any button anywhere on
            // the page whose label begins "Open another" is recorded separately.
            foreach (var step in wizardSteps)
            {
                setupWin.StartWizardWith(new FirstRunVm { Step = step });
                var s = Routed(setupWin);
                var header = Surfaces.ChromeActionsOf((Panel)s);
                if (Labels(header).SequenceEqual(["Cancel setup"]) && Bar(s).Children.Contains(header)) offered.Add(step);
                if (Labels(s).Any(l => l.StartsWith("Open another", StringComparison.Ordinal))) foundAnother.Add(step);
            }
            Check($"Cancel setup shows in the wizard's header, alone in its action slot, on every step ({offered.Count} of {wizardSteps.Length})",
                offered.Count == wizardSteps.Length, string.Join(", ", wizardSteps.Except(offered)));
            Check("...and Open another does not show anywhere in the wizard", foundAnother.Count == 0, string.Join(", ", foundAnother));
            // Open another's place is measured on a books window over demo books, which
            // are then cleared away so the folder starts empty again.
            var demoPath = Path.Combine(cancelDir, "demo.books");
            double openAnotherInset;
            // The using block disposes the demo books before the cleanup below deletes them.
            using (var demo = BooksFile.Create(demoPath, ScalePass))
            {
                DemoBooks.SeedDemoBooks(demo);
                var booksWin = new MainWindow(demo, "PCP", ScalePass, new DateOnly(2025, 6, 30), cancelSettings);
                booksWin.RouteTo(Section.Journals);
                openAnotherInset = Inset(Routed(booksWin));
                booksWin.Close();
            }
            // Sidecars, then subfolders, then every remaining file, the demo books included, are
            // deleted, so the later empty-folder checks start from nothing.
            foreach (var sidecar in BooksFile.SidecarPaths(demoPath))
                if (File.Exists(sidecar)) File.Delete(sidecar);
            foreach (var sub in Directory.EnumerateDirectories(cancelDir))
                Directory.Delete(sub, true);
            foreach (var leftover in Directory.EnumerateFiles(cancelDir))
                File.Delete(leftover);
            setupWin.StartWizardWith(new FirstRunVm { Step = WizardStep.Entity });
            var cancelInset = Inset(Routed(setupWin));
            // Passes only when both rounded insets are exactly equal and positive, so an action
            // slot flush with the bar's edge fails.
            Check($"...at the place Open another sits: {cancelInset} in from the bar's right edge, as Open another is ({openAnotherInset})",
                cancelInset == openAnotherInset && cancelInset > 0, "");
            // mid is filled to the Opening step with one property and two opening lines of 50000
            // fils each on opposite sides, so the question must count 1 property and 2 opening
            // balances.
            var mid = Answered();
            mid.Properties.Add(new PropertySeed("P1", "Marina Tower", "Dubai", 'R'));
            mid.Opening.Add(new OpeningLine("1100", new GardeLia.Kernel.Fils(50000), GardeLia.Kernel.Fils.Zero));
            mid.Opening.Add(new OpeningLine("2100", GardeLia.Kernel.Fils.Zero, new GardeLia.Kernel.Fils(50000)));
            setupWin.StartWizardWith(mid);
            // ClickByText's result records whether a Cancel setup button was found and pressed.
            var cancelPressed = ClickByText(setupWin, "Cancel setup");
            var asking = Routed(setupWin);
            var asked = Surfaces.ChromeActionsOf((Panel)asking);
            // The question is the first text in the header's action slot, or empty if there is
            // none, so a missing question fails the content check rather than throwing.
            var question = VisualAll<TextBlock>(asked).Select(t => t.Text).FirstOrDefault() ?? "";
            Check("pressing Cancel setup asks once, in the header: Discard setup or Keep going, and the wizard stays on screen",
                cancelPressed && Labels(asked).SequenceEqual(["Discard setup", "Keep going"]) && setupWin.LiveWizard == mid
                && HasText(asking, "Setting up your books"), string.Join(", ", Labels(asked)));
            Check("...and the question names what is lost: the company's answers, its tax number, the property and the opening balances",
                question == mid.CancelQuestion() && question.Contains("Pearl Crescent Properties LLC") && question.Contains("tax registration number")
                && question.Contains("1 property") && question.Contains("2 opening balances") && question.Contains("No books file has been made yet"), question);
            // Even an untouched model must produce a question that starts with this fixed
            // sentence.
            Check("...with nothing typed yet, it still says what goes: the answers given",
                new FirstRunVm().CancelQuestion().StartsWith("This discards the answers you have given and takes you to the start screen", StringComparison.Ordinal));
            // Declined: nothing closes, nothing is discarded, and the question is
            // gone — Cancel setup is back alone in the header.
            var declined = ClickByText(setupWin, "Keep going");
            var back = Routed(setupWin);
            // Comparing LiveWizard with mid confirms the window kept the same model rather than
            // starting over, and the empty folder confirms that declining wrote nothing, settings
            // included.
            Check("declining (Keep going) leaves the wizard on the same step, the answers untouched, and Cancel setup back in the header",
                declined && setupWin.LiveWizard == mid && mid.Step == WizardStep.Opening && mid.NameEn == "Pearl Crescent Properties LLC"
                && mid.Trn == "100000000000003" && mid.Properties.Count == 1 && mid.Opening.Count == 2 && mid.Password == "goodpass1"
                && Labels(Surfaces.ChromeActionsOf((Panel)back)).SequenceEqual(["Cancel setup"])
                && Left(cancelDir).Count == 0, string.Join(", ", Left(cancelDir)));
            // Confirmed: back to the start screen, said plainly to be a cancellation.
            ClickByText(setupWin, "Cancel setup");
            var confirmed = ClickByText(setupWin, "Discard setup");
            var cancelled = Routed(setupWin);
            Check("confirming (Discard setup) returns to the start screen, saying setup was cancelled and nothing was made",
                confirmed && setupWin.LiveWizard is null && HasText(cancelled, "Welcome to GardeLia")
                && HasText(cancelled, "Setup was cancelled. Your answers were discarded and no books file was made. Choose an option below to start again.")
                && !HasText(cancelled, "Setting up your books"), "");
            Check("...with no books file on disk and nothing half-written: the folder holds no file at all, settings included",
                Left(cancelDir).Count == 0, string.Join(", ", Left(cancelDir)));
            setupWin.Close();
            // A creation that fails: Back to the questions must reopen the last question,
            // and Cancel setup must still leave nothing behind.
            var reserved = new MainWindow(cancelSettings) { DestinationChooser = _ => Path.Combine(cancelDir, "Broken Co.books") };
            // failTier starts at Security with a single opening line; Create my books must be
            // refused, and refused captures that before the wizard is sent back.
            var failTier = new FirstRunVm { Step = WizardStep.Security, EntityId = "BRK", NameEn = "Broken Co", VatRegistered = false, Password = "correct-horse-7", PasswordConfirm = "correct-horse-7" };
            failTier.Opening.Add(new OpeningLine("9999", new GardeLia.Kernel.Fils(10000), GardeLia.Kernel.Fils.Zero));
            reserved.StartWizardWith(failTier);
            ClickByText(reserved, "Create my books");
            var refused = HasText(Routed(reserved), "Your books could not be created");
            // The wizard was at Security, so Back to the questions reopens
            // at Security with Create my books.
            ClickByText(reserved, "Back to the questions");
            var reopened = Routed(reserved);
            Check("D-300: after a failed Create, Back to the questions shows the last question (Security) with Create my books, not the ready step",
                refused && reserved.LiveWizard?.Step == WizardStep.Security && HasText(reopened, "Create my books") && !HasText(reopened, "Your books are ready"),
                $"step {reserved.LiveWizard?.Step}");
            // ...and Cancel setup in the header, confirmed, leaves no file or sidecar
            // and returns to the start screen.
            var failOffered = Labels(Surfaces.ChromeActionsOf((Panel)reopened)).SequenceEqual(["Cancel setup"]);
            ClickByText(reserved, "Cancel setup");
            ClickByText(reserved, "Discard setup");
            var failEmpty = Routed(reserved);
            // An empty folder here means the failed creation left neither a books file nor a
            // sidecar once setup was discarded.
            Check("after a creation that failed part-way, Back to the questions offers Cancel setup, and Discard leaves no file or sidecar",
                refused && failOffered && reserved.LiveWizard is null && HasText(failEmpty, "Welcome to GardeLia") && Left(cancelDir).Count == 0,
                $"refused {refused}, offered {failOffered}, left {string.Join(", ", Left(cancelDir))}");
            reserved.Close();
            // ...and an existing file at the destination the user chose is theirs:
            // Cancel setup leaves it alone.
            var occupied = Path.Combine(cancelDir, "Existing.books");
            File.WriteAllText(occupied, "not books, and not ours");
            var capFirst = new MainWindow(cancelSettings);
            var capDestined = Answered();
            capDestined.SetDestination(occupied, GardeLia.Kernel.BooksLocations.Classify(occupied));
            capFirst.StartWizardWith(capDestined);
            ClickByText(capFirst, "Cancel setup");
            ClickByText(capFirst, "Discard setup");
            // The folder must list only the pre-existing file, so neither a books file nor
            // settings were added beside it.
            Check("CONTROL: a file already at the destination the user chose is left as it was by Cancel setup",
                File.Exists(occupied) && File.ReadAllText(occupied) == "not books, and not ours" && Left(cancelDir).SequenceEqual(["Existing.books"]),
                string.Join(", ", Left(cancelDir)));
            capFirst.Close();
            // Deleting the placed file leaves the folder empty again.
            File.Delete(occupied);
        }
    }
}
