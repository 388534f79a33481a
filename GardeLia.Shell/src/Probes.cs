using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using GardeLia.Banking;
using GardeLia.Kernel;
using GardeLia.Rendering;
using GardeLia.RealEstate;

namespace GardeLia.Shell;

/// <summary>
/// Field probes that are run by hand on a workstation rather than on a build
/// agent; the Excel probe skips where Excel is not installed.
/// </summary>
internal static class Probes
{
    private static int _passed, _failed;

    private static void Check(string what, bool ok, string detail = "")
    {
        if (ok) { _passed++; Console.WriteLine("  PASS  " + what); return; }
        _failed++; Console.WriteLine("  FAIL  " + what + (detail.Length > 0 ? "  [" + detail + "]" : ""));
    }

    /// <summary>
    /// Lays out a large grid off-screen at 1280x720 and checks that only a bounded
    /// set of row containers is realised, that the first layout and scrolling stay
    /// inside their time budgets, that scrolling moves the realised window rather
    /// than growing it, and that the peak working set stays inside its budget.
    /// </summary>
    public static int Virtualization(int rowCount = 100_000)
    {
        // The counters are static and shared with ExcelLock, so each probe resets them before it
        // reports its own tally.
        _passed = _failed = 0;
        Console.WriteLine($"DataGrid virtualization at {rowCount:N0} rows (off-screen, no window):");

        var rows = new List<MoneyRowVm>(rowCount);
        // Dates cycle through one year (i % 365). Debits differ per row (100000 + i fils), so the
        // rows are not identical.
        for (int i = 0; i < rowCount; i++)
            rows.Add(new MoneyRowVm { Date = new DateOnly(2025, 1, 1).AddDays(i % 365).ToString("yyyy-MM-dd"), Doc = $"JV-{i:D6}", Description = "Rent invoice", Counterparty = "Cedar Goods FZE", Property = "PCP-01", Account = "1200", Debit = new Fils(100000 + i), Credit = Fils.Zero });

        var grid = Surfaces.Grid(rows,
            new[] { ("Date", "Date", false, false, false), ("Document", "Doc", false, false, false),
                    ("Description", "Description", false, false, false), ("Counterparty", "Counterparty", false, false, false),
                    ("Debit", "DebitText", true, false, true) });
        var host = new System.Windows.Controls.Border { Width = 1280, Height = 720 };
        host.Child = grid;

        var sw = System.Diagnostics.Stopwatch.StartNew();
        host.Measure(new System.Windows.Size(1280, 720));
        host.Arrange(new System.Windows.Rect(0, 0, 1280, 720));
        host.UpdateLayout();
        sw.Stop();
        var firstLayout = sw.ElapsedMilliseconds;

        // This walks every index through ContainerFromIndex, so its cost is linear in rowCount. It
        // runs after the first layout timer has stopped.
        int realised = RealisedRows(grid, rowCount);
        Check($"the grid actually laid out rows (not an empty measure): {realised} realised", realised > 0, $"{realised}");
        // A limit of 500 leaves room above one screen of rows at 720 px while still failing if
        // every row gets a container.
        Check($"realisation is BOUNDED, not one container per row: {realised} of {rowCount:N0}", realised > 0 && realised < 500, $"{realised}");
        Check($"first layout of {rowCount:N0} rows is inside the A7.2 2 s band: {firstLayout} ms", firstLayout < 2000, $"{firstLayout} ms");

        // Without a ScrollViewer the scroll checks cannot run, so the probe records one failure
        // instead and skips them.
        var viewer = FindScrollViewer(grid);
        if (viewer is null) Check("the grid exposes a ScrollViewer to scroll (probe prerequisite)", false, "not found");
        else
        {
            // Realised INDICES were recorded before and after, not just the count -
            // otherwise scrolling from row 0 to row 50 000 would pass while
            // containers accreted, because it lands on a not-empty set.
            var before = RealisedIndices(grid, rowCount);
            // Targets are vertical offsets and are passed as row counts. The sequence goes to the
            // middle, back to the top, then to the middle again. With 100 000 rows that is 50 000,
            // 0, 50 000.
            var times = new long[3]; var targets = new double[] { rowCount / 2.0, 0, rowCount / 2.0 };
            // Starts as the same set as before, so if no scroll sample is taken the overlap check
            // fails instead of passing.
            var after = before;
            for (int t = 0; t < times.Length; t++)
            {
                sw.Restart();
                viewer.ScrollToVerticalOffset(targets[t]);
                host.UpdateLayout();
                sw.Stop();
                times[t] = sw.ElapsedMilliseconds;
                // The realised indices are captured only after the first scroll, to the middle.
                // Later scrolls are timed only, so the window check compares row 0 against the
                // middle.
                if (t == 0) after = RealisedIndices(grid, rowCount);
            }
            // Every scroll is timed and the verdict is the median of the three
            // samples, so a single noisy reading cannot decide it. All samples are
            // printed so a real regression is still visible as a regression.
            var ordered = (long[])times.Clone(); Array.Sort(ordered); var far = ordered[1];
            Check($"scrolling to the middle re-layouts in {far} ms (median of {string.Join(", ", times)} ms)", far < 500, $"{far} ms, samples {string.Join("/", times)} ms");
            Check("scrolling MOVES the realised window rather than growing it (containers are recycled)",
                  after.Count > 0 && after.Count < 500 && !after.Overlaps(before), $"before {Describe(before)}, after {Describe(after)}");
            // -1 marks an empty set, and it can never pass the rowCount / 4 test.
            var minAfter = after.Count > 0 ? after.Min() : -1;
            // For 100 000 rows the lowest realised index must exceed 25 000, which shows the
            // window followed the scroll to the middle.
            Check("the realised window is near the scrolled position, so the right rows are shown", after.Count > 0 && minAfter > rowCount / 4, $"min index {minAfter}");
        }

        // Read the peak AFTER the layout so it reflects the whole run, not
        // the state before it.
        var peak = System.Diagnostics.Process.GetCurrentProcess().PeakWorkingSet64 / (1024 * 1024);
        Check($"peak working set stays inside the A7.2 1.5 GB budget: {peak} MB", peak < 1536, $"{peak} MB");

        Console.WriteLine();
        Console.WriteLine($"{_passed}/{_passed + _failed} virtualization checks passed");
        Console.WriteLine("  NOT measured here: perceived scroll smoothness under real input. That stays screen-gated.");
        // The exit code is 0 only when every check passed, so a caller can treat the probe like a
        // test run.
        return _failed == 0 ? 0 : 1;
    }

    // ContainerFromIndex returns null for a row that has been virtualized away, so
    // the realised set is the indices that currently have a container.
    private static int RealisedRows(System.Windows.Controls.DataGrid grid, int count) => RealisedIndices(grid, count).Count;

    private static HashSet<int> RealisedIndices(System.Windows.Controls.DataGrid grid, int count)
    {
        var indices = new HashSet<int>(); var gen = grid.ItemContainerGenerator;
        for (int i = 0; i < count; i++)
            if (gen.ContainerFromIndex(i) is not null) indices.Add(i);
        return indices;
    }

    private static string Describe(HashSet<int> s) => s.Count == 0 ? "none" : $"{s.Min()}..{s.Max()} ({s.Count})";

    private static System.Windows.Controls.ScrollViewer? FindScrollViewer(System.Windows.DependencyObject root)
    {
        // This is a depth-first search that returns the first ScrollViewer found, which is
        // expected to be the grid's own scroller.
        for (int i = 0, n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i < n; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is System.Windows.Controls.ScrollViewer sv) return sv;
            var found = FindScrollViewer(child); if (found is not null) return found;
        }
        return null;
    }

    /// <summary>
    /// Failure is loud. Exports a trial balance, opens it in Excel, then
    /// exports again over it: the second export must either fail loudly and leave
    /// the open file intact, or succeed and leave a whole file.
    /// </summary>
    public static int ExcelLock()
    {
        _passed = _failed = 0;
        Console.WriteLine("Export with the target workbook open in Excel (B5.3 fail-loudly, B5.4 scope):");

        // A null result means no Excel COM registration, which is the signal to skip rather than
        // fail.
        var excelType = Type.GetTypeFromProgID("Excel.Application");
        if (excelType is null) { Console.WriteLine("  SKIP  Excel is not installed on this machine; this probe is local-only by design."); return 0; }

        // A fresh GUID-named folder keeps runs from colliding and lets cleanup delete the whole
        // tree.
        var dir = Path.Combine(Path.GetTempPath(), "gardelia-excel-probe-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "probe.books");
        object? excel = null; object? wbs = null; object? wb = null;
        // An Excel process that was already running before the probe is NOT this
        // probe's to close.
        var preExisting = Process.GetProcessesByName("EXCEL").Select(p => p.Id).ToHashSet();
        try
        {
            using var book = GardeLia.Kernel.BooksFile.Create(path, "probe-passphrase");
            book.AddEntity(new GardeLia.Kernel.Entity("E1", "Probe LLC", "شركة", "AED", null));
            book.AddProperty(new GardeLia.Kernel.Property("E1-P1", "E1", "Tower", "Dubai", 'C'));
            CoaTemplate.SeedInto(book, "E1");
            // The two lines balance at 50000 fils each, so the trial balance has a non-empty,
            // balanced body to export.
            new PostingEngine(book).Post(new JournalDraft("J1", new DateOnly(2025, 1, 1), new DateOnly(2025, 1, 1), "manual", null, "Entry", new[]
            {
                new LineDraft("E1", "1100", "E1-P1", new Fils(50000), Fils.Zero, "in"),
                new LineDraft("E1", "2500", "E1-P1", Fils.Zero, new Fils(50000), "out"),
            }));

            Exports.TrialBalance(book, "E1", dir);
            var output = Path.Combine(dir, "trial-balance.xlsx");
            Check("a first export writes the file", File.Exists(output));
            // The size is kept so a failed second export can be checked as leaving the file
            // byte-length unchanged.
            var sizeBefore = new FileInfo(output).Length;

            excel = Activator.CreateInstance(excelType)!;
            excelType.InvokeMember("Visible", System.Reflection.BindingFlags.SetProperty, null, excel, new object[] { false });
            wbs = excelType.InvokeMember("Workbooks", System.Reflection.BindingFlags.GetProperty, null, excel, null)!;
            // Opening the workbook makes Excel hold the output file while the second export runs.
            wb = wbs.GetType().InvokeMember("Open", System.Reflection.BindingFlags.InvokeMethod, null, wbs, new object[] { output })!;
            Check("the export is open in Excel (the situation a user is actually in)", true);

            Exception? thrown = null;
            try { Exports.TrialBalance(book, "E1", dir); }
            catch (Exception ex) { thrown = ex; }
            bool intact = false; long sizeAfter = -1;
            // Reading the size may itself throw while Excel holds the file; then sizeAfter stays
            // -1 and intact stays false.
            try { sizeAfter = new FileInfo(output).Length; intact = sizeAfter > 0; } catch { }

            if (thrown is not null)
            {
                Check($"exporting over a workbook Excel holds FAILS LOUDLY ({thrown.GetType().Name})", true);
                Check("...and the user's open file is left intact, not truncated", intact && sizeAfter == sizeBefore, $"{sizeBefore} -> {sizeAfter}");
            }
            else
            {
                Check("the export succeeded despite the lock, and the file is whole", intact && sizeAfter > 0, $"{sizeBefore} -> {sizeAfter}");
                Console.WriteLine("        note: no exception was raised. Excel's lock permitted the rewrite on this");
                Console.WriteLine("        machine; the file was verified whole rather than assumed.");
            }
        }
        finally
        {
            if (excel is not null)
            {
                try
                {
                    // Passing false closes without saving, so Excel does not write over the
                    // probe's file.
                    if (wb is not null) wb.GetType().InvokeMember("Close", System.Reflection.BindingFlags.InvokeMethod, null, wb, new object[] { false });
                    excelType.InvokeMember("Quit", System.Reflection.BindingFlags.InvokeMethod, null, excel, null);
                }
                catch { }
                // Every RCW this probe ever held is released, not just the
                // Application.
                foreach (var o in new[] { wb, wbs, excel })
                    if (o is not null) Marshal.FinalReleaseComObject(o);
                excel = wbs = wb = null;
                // Collecting twice with waits lets finalizers release remaining COM references
                // before the process scan below.
                GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect(); GC.WaitForPendingFinalizers();

                // Only a headless instance that was not running before the probe is
                // killed; one with a main window is left alone.
                foreach (var p in Process.GetProcessesByName("EXCEL"))
                {
                    try
                    {
                        // Any Excel running before the probe, or one with a visible window, is
                        // skipped. Only a headless instance that appeared during the probe is
                        // killed.
                        if (preExisting.Contains(p.Id) || p.MainWindowHandle != IntPtr.Zero) continue;
                        p.Kill();
                        Console.WriteLine($"        note: released a headless Excel instance this probe had started (pid {p.Id}).");
                    }
                    catch { /* already gone */ }
                }
            }
            // This runs whether or not Excel was started, so the temp folder goes even when setup
            // threw.
            try { Directory.Delete(dir, true); } catch { /* best effort */ }
        }

        Console.WriteLine();
        Console.WriteLine($"{_passed}/{_passed + _failed} Excel-lock checks passed");
        return _failed == 0 ? 0 : 1;
    }
}
