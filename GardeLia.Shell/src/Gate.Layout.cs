using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GardeLia.Kernel;
using GardeLia.Shell;

namespace GardeLia.Shell;

internal static partial class Gate
{
    private static void ReportsExport(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("Reports can actually be exported from the screen:");
        string dataDir = Path.Combine(dir, "reports");
        using BooksFile books = BooksFile.Open(SampleBooks.Create(dataDir), "sample");
        Entity active = books.GetEntities().Single();
        MainWindow window = new(books, active.Id, "sample");

        // A catalogue row with no runner is one the Reports screen offers
        // and then breaks; a runner the catalogue does not name is one a
        // user can never reach. Neither set should have an element the
        // other lacks, or the screen and the exporter have drifted.
        List<string> catalogued = MoneyPath.BuildReports(uaeStatutory: true).Rows.Select(r => r.Name).ToList();
        List<string> runners = ReportRunner.All.Select(r => r.Name).ToList();
        Check($"every report the catalogue offers has a runner ({catalogued.Count} offered)",
            catalogued.All(runners.Contains), string.Join(", ", catalogued.Except(runners)));
        Check($"and every runner is offered on the screen ({runners.Count} runners)",
            runners.All(catalogued.Contains), string.Join(", ", runners.Except(catalogued)));

        // The export action exists on the Reports surface.
        window.RouteTo(Section.Reports);
        Check("the Reports screen carries the export action (the button exists only when wired)",
            window.RoutedContent is { } reportsContent && HasText(Measured(reportsContent), "Export the selected report"), "");

        int written = 0;
        foreach (ReportSpec spec in ReportRunner.All)
        {
            string dest = Path.Combine(dataDir, "out", spec.Name.Replace(' ', '-'));
            IReadOnlyList<string> files;
            try
            {
                files = window.RouteToExportAndRun(spec.Name, dest);
            }
            catch (Exception e)
            {
                // One report that throws is recorded as failed and the loop goes on, so the count
                // below still covers every runner.
                Check($"{spec.Name} exports", false, e.GetType().Name + ": " + e.Message);
                continue;
            }
            // Inspected, not assumed: a runner that fails reports its problem
            // on the card rather than as an exception, so a returned path is
            // not success -- the card is read as well.
            string? problem = window.ExportState?.Problem;
            // A one-file report must produce exactly one CSV; any other report must produce at
            // least one XLSX, one PDF and one CSV. A report with a problem on its card, or with no
            // files, fails either way.
            bool ok = problem is null && files.Count > 0
                && (spec.OneFile ? files.Count == 1 && files[0].EndsWith(".csv", StringComparison.OrdinalIgnoreCase)
                                 : files.Any(f => f.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
                                    && files.Any(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                                    && files.Any(f => f.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)));
            if (ok)
            {
                written++;
            }
            Check($"{spec.Name} writes its tiers from the screen ({files.Count} files)", ok, problem ?? string.Join(", ", files));

            // A PDF that lost its content is the worst way a tier can fail: the
            // file exists, so a check of file names alone stays green while the
            // landlord is handed paper with nothing on it.
            foreach (string pdf in files.Where(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)))
            {
                // Returned paths are combined with the destination; Path.Combine leaves an
                // absolute path unchanged, so both relative and absolute names work.
                long size = new FileInfo(Path.Combine(dest, pdf)).Length;
                // A PDF of 1024 bytes or less is taken to have lost its content.
                Check($"  its PDF has content", size > 1024, $"{size} bytes");
            }
        }
        // The written count rises only for reports that passed the tier check, so a single failure
        // keeps this red.
        Check($"every report exports from the screen ({written}/{ReportRunner.All.Count})",
            written == ReportRunner.All.Count, $"{written}");

        // ...and the money a landlord actually has is in it, not just the
        // statements: the receipts are classified, so net movement ties to the
        // cash the books hold.
        Kernel.CashFlow cf = ReportRunner.CashFlowOf(books, active.Id,
            new DateOnly(2000, 1, 1), new DateOnly(2100, 12, 31));
        Check("the sample books' cash flow ties to their bank accounts, and cash moved",
            cf.Ties && !cf.ActualCashMovement.IsZero,
            $"net {cf.NetMovement}, actual {cf.ActualCashMovement}, unclassified [{string.Join(",", cf.UnclassifiedAccounts)}]");

        // Every workbook names the company of the book actually open.
        ReportsNameTheCompany(dataDir, active.NameEn);

        // A date that is not a date, and a period that runs backwards, are
        // refused by name and write nothing.
        string dest2 = Path.Combine(dataDir, "refused");
        window.RouteToExportAndRun("VAT 201 workings", dest2);
        ExportDialogVm? dialog = window.ExportState;
        // The export dialog reached by this run is reused, and its From date is replaced with text
        // that cannot be a date.
        dialog!.FromText = "2025-13-45";
        Directory.CreateDirectory(dest2);
        // Files are counted before the run so that "nothing is written" is measured against what
        // was there already.
        int before = Directory.GetFiles(dest2).Length;
        bool refused = !dialog.Run(books, active.Id);
        Check("a date that is not a date is refused, and nothing is written",
            refused && dialog.Problem is not null && Directory.GetFiles(dest2).Length == before, dialog.Problem ?? "it ran anyway");
        dialog.FromText = "2025-06-30"; dialog.ToText = "2025-01-01";
        // The refusal must come back as a false result with a problem that names the cause; an
        // exception here would escape the whole check.
        Check("a period that ends before it starts is refused by name, not by exception", !dialog.Run(books, active.Id) && dialog.Problem?.Contains("before it starts") == true, dialog.Problem ?? "it ran anyway");
    }

    private static void BackupOptionSaysWhatItDoes(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("The backup option says what it will do (the sitting's item 9):");
        SettingsVm settings = new();
        settings.Load(Path.Combine(dir, "backup-words.json"));
        HomeVm home = new() { EntityName = "Gate Holdings LLC", PeriodLabel = "as at 2025-06-30" };

        // ON, with the real defaults: what the backup WRITES is not what it
        // REMOVES, and the sentence must carry both halves.
        settings.SetBackupOnClose(true);
        settings.SetBackupRetention(7);
        // A null folder selects the default location, which the sentence must describe as beside
        // the books file.
        settings.SetBackupFolder(null);
        string sentence = AppSurfaces.BackupBehaviourSentence(settings);
        Check("it says the file is COPIED, and where to",
            sentence.Contains("copies", StringComparison.OrdinalIgnoreCase)
            && sentence.Contains("beside your books file", StringComparison.OrdinalIgnoreCase), sentence);
        Check("it says older backups are DELETED — the half that was missing",
            sentence.Contains("DELETES", StringComparison.Ordinal), sentence);
        // The retention of 7 set above must appear in the sentence, so a fixed number in the
        // wording would not pass.
        Check("...and it names the retention actually configured, not a number in the prose",
            sentence.Contains("newest 7", StringComparison.Ordinal), sentence);
        Check("it says a backup needs the same password, which is what makes it restorable",
            sentence.Contains("password", StringComparison.OrdinalIgnoreCase), sentence);

        settings.SetBackupOnClose(false);
        string off = AppSurfaces.BackupBehaviourSentence(settings);
        Check("with backups OFF it says nothing is copied and nothing is deleted",
            off.Contains("will not take backups", StringComparison.OrdinalIgnoreCase) && !off.Contains("DELETES", StringComparison.Ordinal), off);

        settings.SetBackupOnClose(true);
        settings.SetBackupFolder(@"D:\books-backups");
        Check("a configured folder is named rather than described",
            AppSurfaces.BackupBehaviourSentence(settings).Contains(@"D:\books-backups", StringComparison.Ordinal), "");
        // The folder is reset so the surface rendered next shows the default wording.
        settings.SetBackupFolder(null);

        // Rendering the surface checks that the sentence reaches the screen, not only that the
        // method returns it.
        FrameworkElement rendered = Measured(AppSurfaces.Settings(settings, home, null, null, null));
        Check("the sentence is rendered on the Settings surface, not just returned by a method",
            HasText(rendered, "DELETES"), "");
    }

    /// <summary>
    /// Every control reachable, at the window a user actually has: every
    /// surface and every tab is laid out at the client size, and where its
    /// content is taller than the surface, the scroller must be able to
    /// travel all the way to it.
    /// </summary>
    private static void ContentIsReachable(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("Nothing is stranded off the bottom of the window:");
        using BooksFile books = BooksFile.Open(SampleBooks.Create(Path.Combine(dir, "reachable")), "sample");
        Entity active = books.GetEntities().Single();
        MainWindow window = new(books, active.Id, "sample");

        int overflowed = 0;
        foreach (Section section in ShellVm.AllSections.Select(s => s.Section))
        {
            // Every tab of a tabbed area, not just its first.
            foreach (string? tab in EachTab(window, section))
            {
                // Each pass routes to the section again, because the enumerator has just chosen
                // the tab and the content shown is the one to measure.
                window.RouteTo(section);
                if (window.RoutedContent is not Panel surface)
                {
                    continue;
                }

                Measure(surface);
                var children = surface.Children;
                // The scroller is expected to be the surface's last child; a surface laid out in
                // any other order fails this check even if it scrolls.
                if (children[children.Count - 1] is not ScrollViewer scroller
                    || scroller.Content is not Panel content)
                {
                    Check($"{section} keeps its content in a scroller", false, "no scroller");
                    continue;
                }

                // What the content NEEDS, beyond the page heading above it.
                double heading = surface.ActualHeight - ((FrameworkElement)surface.Children[0]).ActualHeight;
                double needed = content.ActualHeight - heading;
                // One pixel of slack absorbs layout rounding, so a surface that fits to within a
                // pixel is not counted as overflowing.
                if (needed <= 1)
                {
                    continue;
                }

                // A surface that overflows is not by itself a defect; one that
                // overflows with no way to reach what is past its edge is.
                overflowed++;
                Check($"{section} overflows by {needed:F0} px and ALL of it can be scrolled to " +
                        $"({scroller.ScrollableHeight:F0} px of travel)",
                    scroller.ScrollableHeight >= needed - 1, $"{scroller.ScrollableHeight:F0} of {needed:F0}");
            }
        }
        // Without this guard the loop above could pass with no surface overflowing and prove
        // nothing about the scrollers.
        Check($"at least one surface actually overflowed, so the check above ran ({overflowed})",
            overflowed > 0, $"{overflowed}");

        NoGridRunsOffTheRightEdge(window);
        NoHandBuiltRowRunsOffTheRightEdge(window);
        WheelReachesThePage(window);
        RealisationStaysBounded();
    }

    /// <summary>
    /// Asks of every grid the product lays out: is the grid wider than the
    /// space it is given? A grid whose columns want more width than that
    /// pushes its last columns off the page's right edge.
    /// </summary>
    private static void NoGridRunsOffTheRightEdge(MainWindow window)
    {
        // The content width a grid may take up.
        const double minimumContentWidth = 1074;

        int grids = 0;
        int tooWide = 0;
        string examples = "";
        foreach (Section section in ShellVm.AllSections.Select(s => s.Section))
        {
            foreach (string? tab in EachTab(window, section))
            {
                window.RouteTo(section);
                if (window.RoutedContent is not FrameworkElement surface)
                {
                    continue;
                }
                Measure(surface);
                var all = new List<DataGrid>();
                CollectGrids(surface, all);
                foreach (DataGrid grid in all)
                {
                    // A grid with no columns is not counted and not measured.
                    if (grid.Columns.Count == 0)
                    {
                        continue; // an ItemsControl that only looks like one
                    }
                    grids++;
                    double wanted = 0;
                    foreach (DataGridColumn column in grid.Columns)
                    {
                        // The sum of the laid-out column widths is compared with the width
                        // available for content, not with the window.
                        wanted += column.ActualWidth;
                    }
                    if (wanted > minimumContentWidth)
                    {
                        tooWide++;
                        if (examples.Length == 0)
                        {
                            examples = $"{section}: {wanted:F0} px of columns in {minimumContentWidth:F0} px";
                        }
                    }
                }
            }
        }
        Check($"there were grids to measure ({grids})", grids > 0, $"{grids}");
        Check($"no grid is wider than the window, so no column is pushed off the right edge " +
              $"({tooWide} of {grids} too wide)",
            tooWide == 0, examples);
    }

    /// <summary>
    /// The same question asked of the hand-built rows: a horizontal row of
    /// controls with declared widths must fit the card it sits in, with the
    /// new-bill form open so its own rows are measured too. Every surface is
    /// also asked whether it wants more width than the window has.
    /// </summary>
    private static void NoHandBuiltRowRunsOffTheRightEdge(MainWindow window)
    {
        double maximumContentWidth = 1038;

        int rows = 0;
        int tooWide = 0;
        string examples = "";

        // The new-bill form is opened, with a line added, before the walk, so its rows exist to be
        // measured; it is closed only after both walks.
        window.RouteToNewBill();
        window.LiveBill?.AddLine();

        foreach (Section section in ShellVm.AllSections.Select(s => s.Section))
        foreach (string? tab in EachTab(window, section))
        {
            window.RouteTo(section);
            if (window.RoutedContent is not FrameworkElement surface)
            {
                continue;
            }
            Measure(surface);
            foreach (var panel in Descendants<StackPanel>(surface))
            {
                if (panel.Orientation != Orientation.Horizontal)
                {
                    continue;
                }
                // The children that DECLARE a width are the ones a row was
                // built to hold; the ones that have none are auto-sized.
                var declared = panel.Children.OfType<FrameworkElement>().Where(c => !double.IsNaN(c.Width)).ToList();
                // A row with fewer than three width-declaring children is not treated as a
                // hand-built row and is left out of both counts.
                if (declared.Count < 3)
                {
                    continue;
                }
                rows++;
                double wanted = panel.Children.OfType<FrameworkElement>().Sum(c =>
                    (double.IsNaN(c.Width) ? c.DesiredSize.Width : c.Width) + c.Margin.Left + c.Margin.Right);
                if (wanted > maximumContentWidth)
                {
                    tooWide++;
                    if (examples.Length == 0)
                    {
                        examples = $"{section}: a row of {wanted:F0} px in {maximumContentWidth:F0} px";
                    }
                }
            }
        }

        // A surface that wants more width than the window has leaves whatever
        // is past the right edge undrawn, and the window has no horizontal
        // scroller to reach it.
        int wideWindows = 0;
        string wideExamples = "";
        foreach (Section section in ShellVm.AllSections.Select(s => s.Section))
        {
            foreach (string? tab in EachTab(window, section))
            {
                window.RouteTo(section);
                if (window.RoutedContent is not FrameworkElement surface)
                {
                    continue;
                }
                // Infinite width lets the surface report the width it wants rather than the width
                // it is given; the height stays at the client height.
                surface.Measure(new System.Windows.Size(double.PositiveInfinity, ClientH));
                if (surface.DesiredSize.Width <= ClientW)
                {
                    continue;
                }
                wideWindows++;
                // Every overflowing surface is listed, separated by semicolons, each with the path
                // to its widest descendant so the culprit can be found.
                wideExamples += (wideWindows == 1 ? "" : "; ") +
                    $"{section}: {surface.DesiredSize.Width:F0} of {ClientW:F0}, via {WidestPath(surface)}";
            }
        }
        Check($"no surface wants more width than the window has, so nothing is reachable only by " +
              $"scrolling sideways ({wideWindows} of {ShellVm.AllSections.Count} overflow)",
            wideWindows == 0, wideExamples);

        window.CloseBill();

        Check($"there were hand-built rows to measure ({rows})", rows > 0, $"{rows}");
        // The row count must reach this floor, which holds only while the open bill form
        // contributes its rows.
        Check("...including the bill form's own rows, which are only there once it is open",
            rows >= 105, $"{rows}");
        Check($"no hand-built row is wider than the card it sits in, so no button is sliced by the " +
              $"right edge ({tooWide} of {rows} too wide)",
            tooWide == 0, examples);

        string WidestPath(FrameworkElement root)
        {
            var steps = new List<string>();
            DependencyObject current = root;
            // The walk stops after 40 levels even if the tree goes deeper, which bounds the length
            // of the path text.
            for (int depth = 0; depth < 40; depth++)
            {
                FrameworkElement? widest = null;
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(current); i++)
                {
                    if (VisualTreeHelper.GetChild(current, i) is FrameworkElement child
                        && (widest is null || child.DesiredSize.Width > widest.DesiredSize.Width))
                    {
                        widest = child;
                    }
                }
                if (widest is null)
                {
                    break;
                }
                current = widest;
                // TextBlock text is cut to 40 characters so one long label does not swamp the
                // message.
                string name = widest is TextBlock tb ? "TextBlock '" + (tb.Text.Length > 40 ? tb.Text[..40] : tb.Text) + "'" : widest.GetType().Name;
                steps.Add($"{name} {widest.DesiredSize.Width:F0}");
            }
            return string.Join(" > ", steps);
        }
    }

    private static void CollectGrids(DependencyObject root, List<DataGrid> into)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            // The search does not descend into a grid once it is found, so grids nested inside
            // another grid are not collected.
            if (child is DataGrid grid)
            {
                into.Add(grid);
            }
            else
            {
                CollectGrids(child, into);
            }
        }
    }

    /// <summary>
    /// DRIVES the wheel, rather than measuring whether a control exists:
    /// puts the wheel over a grid and checks that, once the grid has nothing
    /// left to scroll, the turn reaches the page. This is done on the Leases
    /// surface laid out shorter than its content.
    /// </summary>
    private static void WheelReachesThePage(MainWindow window)
    {
        window.RouteToTab(Section.Leases, "Leases");
        if (window.RoutedContent is not Panel surface)
        {
            Check("the Leases surface routed for the wheel check", false, "");
            return;
        }
        // A height of 360 is shorter than the Leases content, so the page has room to move and the
        // check below is not vacuous.
        surface.Measure(new System.Windows.Size(ClientW, 360));
        surface.Arrange(new Rect(0, 0, ClientW, 360));
        surface.UpdateLayout();

        var children = surface.Children;
        ScrollViewer? page = children[children.Count - 1] as ScrollViewer;
        DataGrid? grid = FirstOfType<DataGrid>(surface);
        ScrollViewer? gridScroller = grid is null ? null : FirstOfType<ScrollViewer>(grid);
        if (page is null || gridScroller is null)
        {
            Check("the wheel check found a page scroller and a grid scroller", false, "");
            return;
        }
        // If the page cannot scroll, the final check could never pass, so this separates "nothing
        // to scroll" from "the wheel never arrived".
        Check($"the page has somewhere to scroll, so the wheel check is not vacuous " +
              $"({page.ScrollableHeight:F0} px)", page.ScrollableHeight > 1, $"{page.ScrollableHeight:F0}");

        double before = page.VerticalOffset;
        // Twelve turns of -240 each push the inner grid past its end, so later turns can only move
        // the page if they are passed on.
        for (int i = 0; i < 12; i++)
        {
            var wheel = new System.Windows.Input.MouseWheelEventArgs(
                System.Windows.Input.Mouse.PrimaryDevice, 0, -240)
            { RoutedEvent = UIElement.PreviewMouseWheelEvent };
            gridScroller.RaiseEvent(wheel);
            // A handler that takes the preview stops the bubbling event, so the bubbling wheel is
            // raised only when the preview went unhandled, as it would during a real turn.
            if (!wheel.Handled)
            {
                gridScroller.RaiseEvent(new System.Windows.Input.MouseWheelEventArgs(
                    System.Windows.Input.Mouse.PrimaryDevice, 0, -240) { RoutedEvent = UIElement.MouseWheelEvent });
            }
            page.UpdateLayout();
        }
        Check($"a wheel turn over a grid reaches the page once the grid is exhausted " +
              $"(page moved {page.VerticalOffset - before:F0} px)",
            page.VerticalOffset > before, $"{page.VerticalOffset - before:F0} px");
    }

    /// <summary>
    /// Counts how many rows a grid has realised: a 20,000-row journals
    /// surface must realise a BOUNDED number of rows, not 20,000, and lay
    /// out within two seconds.
    /// </summary>
    private static void RealisationStaysBounded()
    {
        var vm = new JournalsVm();
        for (int i = 0; i < 20000; i++)
        {
            vm.Rows.Add(new JournalRowVm
            {
                Date = "2025-06-30", Doc = $"JV-{i:D6}", Source = "manual",
                Description = "Synthetic journal, realisation bound", Counterparty = "Tenant",
                Amount = "1,000.00", Lines = "2", PostedBy = "someone",
            });
        }
        // The count is set to match the rows, which were added one by one.
        vm.Count = 20000;
        var shell = new ShellVm { BooksOpen = true };
        shell.Navigate(Section.Journals);
        // The stopwatch covers building the surface and one layout pass, not filling the rows.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        FrameworkElement surface = AppSurfaces.Journals(vm, new HomeVm(), shell, null, null, "", null);
        Measure(surface);
        stopwatch.Stop();
        DataGrid? grid = FirstOfType<DataGrid>(surface);
        int realised = 0;
        if (grid is not null)
        {
            // Only rows with a generated container are counted, so an unrealised row adds nothing.
            for (int i = 0; i < grid.Items.Count; i++)
            {
                if (grid.ItemContainerGenerator.ContainerFromIndex(i) is not null)
                {
                    realised++;
                }
            }
        }
        Check($"a {20000:N0}-row journals surface realises a BOUNDED number of rows, not one per row " +
              $"({realised} realised)",
            realised > 0 && realised < 200, $"{realised} of {20000:N0}");
        Check($"and it lays out inside the A7.2 2 s band ({stopwatch.ElapsedMilliseconds} ms)",
            stopwatch.ElapsedMilliseconds < 2000, $"{stopwatch.ElapsedMilliseconds} ms");
    }

    private static FrameworkElement Measured(FrameworkElement el)
    {
        Measure(el);
        return el;
    }

    /// <summary>
    /// Every declared tab of <paramref name="section"/>, shown in turn; the
    /// tab that was chosen before is chosen again afterwards.
    ///
    /// A surface with no tabs is yielded once, as <c>null</c>.
    /// </summary>
    internal static IEnumerable<string?> EachTab(MainWindow window, Section section)
    {
        window.RouteTo(section);
        var tabs = window.RoutedTabs.ToList();
        if (tabs.Count == 0)
        {
            yield return null;
            yield break;
        }
        // The tab to go back to is read before any tab is chosen; if none was chosen, the first
        // tab is the one restored.
        string? was = window.ChosenTab(section) ?? tabs[0];
        foreach (string tab in tabs)
        {
            window.RouteToTab(section, tab);
            yield return tab;
        }
        // This runs only when the caller enumerates to the end; a caller that stops early leaves
        // the last tab it saw chosen.
        window.RouteToTab(section, was);
    }

    /// <summary>
    /// Every tab's root of <paramref name="section"/>, each measured; a
    /// surface with no tabs gives its one root.
    /// </summary>
    internal static List<FrameworkElement> EveryTab(MainWindow window, Section section)
    {
        window.RouteTo(section);
        var tabs = window.RoutedTabs.ToList();
        if (tabs.Count == 0)
        {
            // A surface with no tabs gives a list of exactly one root.
            return [Measured(window.RoutedContent)];
        }
        string was = window.ChosenTab(section) ?? tabs[0];
        var roots = new List<FrameworkElement>();
        foreach (string tab in tabs)
        {
            window.RouteToTab(section, tab);
            roots.Add(Measured(window.RoutedContent));
        }
        window.RouteToTab(section, was);
        return roots;
    }

    /// <summary>
    /// Is a user-visible text present anywhere under <paramref name="root"/>?
    ///
    /// This is how the Shell gate reads a screen -- the window's content is
    /// walked as a visual tree of TextBlocks, not pixels.
    /// </summary>
    internal static bool HasText(DependencyObject root, string text)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            // Matching is ordinal and finds the text as a substring of one TextBlock; text split
            // across several TextBlocks is not found.
            if (child is TextBlock tb && tb.Text.Contains(text, StringComparison.Ordinal))
            {
                return true;
            }
            if (HasText(child, text))
            {
                return true;
            }
        }
        return false;
    }

    private static void Measure(FrameworkElement el)
    {
        // Every measure uses the client size, so each result reflects the window a user actually
        // has.
        el.Measure(new System.Windows.Size(ClientW, ClientH));
        el.Arrange(new Rect(0, 0, ClientW, ClientH));
        el.UpdateLayout();
    }

    private static T? FirstOfType<T>(DependencyObject root) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is T match)
            {
                return match;
            }
            // The search is depth-first in child order, so the first match found can lie deeper
            // than a later sibling.
            T? deeper = FirstOfType<T>(child);
            if (deeper is not null)
            {
                return deeper;
            }
        }
        return null;
    }
}
