/*
 * Drives the real main window, kept off screen, through one long run of checks, each reported
 * through Check, and many collect their problems in a list first so a single Check can report them
 * all. It first tests how FieldErrors.Short turns a field label into the short line shown under
 * it. It then opens one window over seeded demo books and sweeps every section and tab for a tab
 * strip pinned above the page's scroller, in a tall window and in a 400-high one. Still in that
 * window, it checks the mouse wheel over the strip and the date boxes on every report's export
 * page. A second window over lease books then covers the lease form's short lines, the reasons at
 * its foot and the hints that return once the fields are fixed.
 */
using System;
using System.Linq;
using GardeLia.Banking;
using GardeLia.Kernel;

namespace GardeLia.Shell;

internal static partial class Gate
{
    /// <summary>
    /// Windows run one after the other: the demo-books window is closed before the lease window
    /// opens, and every file either window writes lands in one subfolder of dir.
    /// </summary>
    private static void FrozenTabsDateBoxesAndFieldErrors(string dir)
    {
        // Raises Click on the button itself rather than simulating the mouse, then pumps so the
        // handlers' effects and the relayout have happened before the next read.
        static void Press(System.Windows.Controls.Primitives.ButtonBase b)
        {
            b.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            Pump();
        }

        // Counts ordinal, non-overlapping matches by restarting each search just past the last
        // hit: "abab" with "ab" finds 0, then 2, then nothing, giving 2.
        static int Times(string text, string part)
        {
            int n = 0;
            for (var i = text.IndexOf(part, System.StringComparison.Ordinal); i >= 0; i = text.IndexOf(part, i + part.Length, System.StringComparison.Ordinal)) n++;
            return n;
        }

        // The routed page read as the framed view whose name scope holds the screen's title.
        static System.Windows.FrameworkElement AsView(System.Windows.FrameworkElement page) => page;

        System.Console.WriteLine();
        System.Console.WriteLine("UAT 697 batch 3 on the Windows screen: frozen tabs, the short line under a field, the export's date box:");
        // Books and settings for both windows go here; CreateDirectory does nothing when the
        // folder already exists.
        var folder = System.IO.Path.Combine(dir, "uat697-batch3");
        System.IO.Directory.CreateDirectory(folder);

        // One derivation for both the master data form and the lease: a small field's short line is its own label, frozen.
        Check("4. the short line is derived from the field's label: Ends, Starts, Property, an abbreviation, no label",
            FieldErrors.Short("Ends") == "Check the end date" && FieldErrors.Short("Starts") == "Check the start date"
            && FieldErrors.Short("Property") == "Check the property" && FieldErrors.Short("VAT treatment") == "Check the VAT treatment"
            && FieldErrors.Short(null) == "Check this" && FieldErrors.Short("  ") == "Check this", "");
        // The 24-character bound and the no-newline rule are this check's own limits, applied to
        // every label the lease form uses.
        Check("4. ...and never runs long: a label too long for one line falls back to \"Check this\"",
            FieldErrors.Short("The account this charge posts its income to") == "Check this"
            && new[] { "Lease", "Property", "Tenant", "Type", "Starts", "Ends", "Renewal of", "Posts to" }
                .All(l => FieldErrors.Short(l).Length <= 24 && !FieldErrors.Short(l).Contains('\n')), "");

        using BooksFile file = BooksFile.Create(System.IO.Path.Combine(folder, "demo.books"), ScalePass);
        // Seeding gives every section content, so the pages have something to scroll and the
        // reports have something to export.
        DemoBooks.SeedDemoBooks(file);
        var window = new MainWindow(file, "PCP", ScalePass, new System.DateOnly(2025, 6, 30),
            System.IO.Path.Combine(folder, "settings-never-written.json"));
        try
        {
            OffScreen(window);

            // The frozen tab row: one row of tabs above the page's scroller, every section.
            var loose = new System.Collections.Generic.List<string>();
            // Counts each page visit that found a scroller, tabbed or not; the sweep's summary
            // demands at least 12.
            int rows = 0;
            // Routes to the section, lays it out and reads the host panel. The scroller must be
            // its last child, or the visit is recorded as "no page" and not counted. A page
            // without tabs is only checked for keeping its title out of the scroller. A page with
            // tabs needs a pinned strip holding the title, and the scroller must hold neither the
            // title nor any text equal to a tab label.
            void CheckRowSeen(NavItem n, string step)
            {
                window.RouteTo(n.Section);
                Pump();
                var content = Measured(window.RoutedContent);
                var scroller = content is System.Windows.Controls.Panel p && p.Children.Count > 0 ? p.Children[^1] as System.Windows.Controls.ScrollViewer : null;
                var row = content is System.Windows.Controls.Panel host ? PinnedTabs(host) : null;
                if (scroller == null) { loose.Add($"{step}, on {n.Label}: no page"); return; }
                // Counted before the tabless branch, so rows counts pages reached, not only pages
                // with a strip.
                rows++;
                if (!window.RoutedTabs.Any())
                {
                    // Pages without any tabs are checked narrower: only that the title is not inside the scroller.
                    if (AsView(content).FindName("screenTitle") is System.Windows.Controls.TextBlock only && VisualAll<System.Windows.Controls.TextBlock>(scroller).Any(t => ReferenceEquals(t, only)))
                        loose.Add($"{step}, on {n.Label}: its title sits inside the scroller");
                    return;
                }
                if (row == null) { loose.Add($"{step}, on {n.Label}: a page with tabs without a frozen tab row"); return; }
                var docked = AsView(content).FindName("screenTitle") as System.Windows.Controls.TextBlock;
                if (docked == null || !VisualAll<System.Windows.Controls.TextBlock>(row).Any(t => ReferenceEquals(t, docked)))
                    loose.Add($"{step}, on {n.Label}: its title is not in the header");
                // Any text block in the scroller whose text equals a tab label counts as a tab
                // left inside it, not only the tab buttons themselves.
                if (VisualAll<System.Windows.Controls.TextBlock>(scroller).Any(t => ReferenceEquals(t, docked) || window.RoutedTabs.Contains(t.Text)))
                    loose.Add($"{step}, on {n.Label}: its title and tabs are still inside the scroller");
            }
            // Each section is visited once per value EachTab yields, and that value names the step
            // in any problem recorded.
            foreach (var n in ShellVm.AllSections)
            foreach (var tab in EachTab(window, n.Section)) CheckRowSeen(n, tab);
            // Purchases with a bill open has the two-tab row too.
            window.RouteToNewBill();
            // Purchases shows its two tabs only while a bill is open, so it is routed here through
            // RouteToNewBill and left out of the per-section header loop below.
            CheckRowSeen(ShellVm.AllSections.First(s => s.Section == Section.Purchases), "Enter a supplier bill");
            Check("3. Purchases with a bill open has its tab row, so the sweep above read it",
                window.RoutedTabs.Count == 2 && window.RoutedContent is System.Windows.Controls.Panel h && PinnedTabs(h) != null,
                string.Join(" | ", window.RoutedTabs));
            // The bill is closed before moving on, so later plain routes to sections start from
            // the usual page.
            window.CloseBill();
            Check("3. on every screen the title is in the header and every tab row is docked above the scroller, none inside it",
                loose.Count == 0, string.Join("; ", loose));
            Check($"3. ...and the sweep met the tab rows it is about ({rows} of them, over every tab of every screen)", rows >= 12, $"{rows}");

            // The header follows the active tab: right titles and the right tabs, header structure unchanged.
            foreach (var s in ShellVm.TabbedSections.Where(s => s != Section.Purchases))
            {
                // For each tabbed section but Purchases: at least two tabs, the strip's button
                // labels equal RoutedTabs in the same order, and no tab-like button left inside
                // the scroller.
                window.RouteTo(s);
                Pump();
                var panel = (System.Windows.Controls.Panel)Measured(window.RoutedContent);
                var row = PinnedTabs(panel);
                var shown = row == null ? new System.Collections.Generic.List<string>() : VisualAll<System.Windows.Controls.Button>(row).Select(LabelOf).ToList();
                Check($"3. {s}: its tabs are the frozen strip's buttons, in order ({string.Join(" | ", window.RoutedTabs)})",
                    window.RoutedTabs.Count >= 2 && shown.SequenceEqual(window.RoutedTabs)
                    && !VisualAll<System.Windows.Controls.Button>((System.Windows.Controls.ScrollViewer)panel.Children[^1]).Any(Surfaces.IsTab), string.Join(" | ", shown));
            }
            // Master data's strip holds its kinds instead of tabs: the title text plus exactly one
            // button per entry in MasterDataVm.Kinds, with the title absent from the scroller.
            window.RouteTo(Section.MasterData);
            Pump();
            var masterHost = (System.Windows.Controls.Panel)Measured(window.RoutedContent);
            var masterRow = PinnedTabs(masterHost);
            Check("3. Master data: its title and its kinds row are in the frozen strip, the kinds as many as there are",
                masterRow is { } mr && VisualAll<System.Windows.Controls.TextBlock>(mr).Any(t => t.Text == "Master data") && VisualAll<System.Windows.Controls.Button>(mr).Count == MasterDataVm.Kinds.Count
                && !VisualAll<System.Windows.Controls.TextBlock>((System.Windows.Controls.ScrollViewer)masterHost.Children[^1]).Any(t => t.Text == "Master data"), "");

            // Keyboard-dense screen on a short window: open one from each section, scroll it to the end, and the
            // title and the tab row are still in view where they were.
            var measured = window.Height;
            // A 400-high window makes most pages overflow so they can be scrolled; the measured
            // height is put back only after the wheel check further down.
            window.Height = 400;
            window.UpdateLayout();
            var stayed = new System.Collections.Generic.List<string>();
            var wrong = new System.Collections.Generic.List<string>();
            // Master data is added to the tabbed sections because its kinds row is pinned the same
            // way; Purchases again needs an open bill to show its strip.
            foreach (Section s in ShellVm.TabbedSections.Append(Section.MasterData))
            {
                if (s == Section.Purchases) window.RouteToNewBill(); else window.RouteTo(s);
                Pump();
                if (window.RoutedContent is not System.Windows.Controls.Panel host2 || host2.Children[^1] is not System.Windows.Controls.ScrollViewer scroller) { wrong.Add($"{s}: no page"); continue; }
                host2.UpdateLayout();
                var bar = PinnedTabs(host2);
                if (bar == null) { wrong.Add($"{s}: no tab row"); continue; }
                // Pages that already fit are skipped without counting in stayed or wrong.
                if (scroller.ScrollableHeight <= 1) continue; // the whole page already in view on this window
                // Strip and header origins are read before and after scrolling to the very end,
                // and both must be unchanged. The strip must also have height and its bottom must
                // sit at or above the scroller's top, within half a pixel.
                var at0 = OriginIn(bar, host2);
                var head0 = OriginIn(host2.Children[0], host2);
                scroller.ScrollToVerticalOffset(scroller.ScrollableHeight);
                host2.UpdateLayout();
                var at1 = OriginIn(bar, host2);
                var head1 = OriginIn(host2.Children[0], host2);
                // Records only pages that really moved; the closing check needs Leases among them
                // and at least three in all.
                if (scroller.VerticalOffset > 1) stayed.Add(s.ToString());
                if (at0 == at1 && head0 == head1 && bar.ActualHeight > 0 && OriginIn(bar, host2).Y + bar.ActualHeight <= OriginIn(scroller, host2).Y + 0.5) continue;
                wrong.Add($"{s}: the strip at {at0} then {at1}, the page at {OriginIn(scroller, host2).Y:0}");
            }
            // The last Purchases visit left a bill open, so it is closed here.
            window.CloseBill();
            // The page scrolled under a fixed strip is the right page: the mouse wheel turns it from the frozen row too,
            // where there is no scrollable list whose own handling would do it.
            window.RouteTo(Section.Leases);
            Pump();
            if (window.RoutedContent is System.Windows.Controls.Panel leasesHost
                && leasesHost.Children[^1] is System.Windows.Controls.ScrollViewer leasesScroller
                && PinnedTabs(leasesHost) is { } leasesRow
                && VisualAll<System.Windows.Controls.Button>(leasesRow).FirstOrDefault() is { } strip)
            {
                leasesHost.UpdateLayout();
                var before = leasesScroller.VerticalOffset;
                // Three notches with a delta of -120, one wheel detent downward each. The
                // tunnelling preview is raised first, and the bubbling event only when the preview
                // went unhandled, following WPF's own tunnel-then-bubble order.
                for (int i = 0; i < 3; i++)
                {
                    var turn = new System.Windows.Input.MouseWheelEventArgs(System.Windows.Input.Mouse.PrimaryDevice, 0, -120)
                        { RoutedEvent = System.Windows.UIElement.PreviewMouseWheelEvent };
                    strip.RaiseEvent(turn);
                    if (!turn.Handled) strip.RaiseEvent(new System.Windows.Input.MouseWheelEventArgs(System.Windows.Input.Mouse.PrimaryDevice, 0, -120)
                        { RoutedEvent = System.Windows.UIElement.MouseWheelEvent });
                }
                leasesHost.UpdateLayout();
                // Passes only if the page could scroll at all and its offset grew from the value
                // read before the notches.
                Check("3. the wheel turned with the pointer on the frozen strip scrolls the page under it",
                    leasesScroller.ScrollableHeight > 1 && leasesScroller.VerticalOffset > before,
                    $"the page at {leasesScroller.VerticalOffset:0} from {before:0}, {leasesScroller.ScrollableHeight:0} to travel");
            }
            else Check("3. the Leases page and its strip are there for the wheel check", false, "");
            // Restores the measured height now that the short-window checks are done.
            window.Height = measured;
            window.UpdateLayout();
            Check($"3. scrolled to the end of the content in a short window, the title and the tab row are where they were ({string.Join(", ", stayed)})",
                wrong.Count == 0 && stayed.Contains("Leases") && stayed.Count >= 3, string.Join("; ", wrong));

            // The export dialog's date box under its label, left edges in line, a card wide, said once.
            var miswired = new System.Collections.Generic.List<string>();
            var stray = new System.Collections.Generic.List<string>();
            int atDate = 0, overAPeriod = 0, takesNoDate = 0;
            // Each report is put in a bucket: no input must draw no date box and no example line,
            // AsOf must draw one box, and any other input two.
            foreach (var spec in ReportRunner.All)
            {
                window.RouteToExport(spec.Name);
                Pump();
                var root = Measured(window.RoutedContent);
                var examples = VisualAll<System.Windows.Controls.TextBlock>(root).Where(t => Equals(t.Tag, "export-date-example")).ToList();
                var dates = VisualAll<System.Windows.Controls.TextBox>(root).Where(Pickers.HasCalendar).ToList();
                if (spec.Inputs == ReportInputs.None)
                {
                    takesNoDate++;
                    if (examples.Count != 0 || dates.Count != 0) stray.Add($"{spec.Name}: takes no date and draws {dates.Count} date boxes, {examples.Count} example lines");
                    continue;
                }
                if (spec.Inputs == ReportInputs.AsOf) atDate++; else overAPeriod++;
                var want = spec.Inputs == ReportInputs.AsOf ? 1 : 2;
                if (dates.Count != want) { miswired.Add($"{spec.Name}: {dates.Count} date boxes"); continue; }
                foreach (var box in dates)
                {
                    var name = System.Windows.Automation.AutomationProperties.GetName(box);
                    // The label is the text block whose text equals the box's automation name at
                    // font size 11, the size the export's labels are matched by.
                    var label = VisualAll<System.Windows.Controls.TextBlock>(root).FirstOrDefault(t => t.Text == name && t.FontSize == 11);
                    if (label == null) { miswired.Add($"{spec.Name}: no label over {name}"); continue; }
                    var at = OriginIn(label, root);
                    var under = OriginIn(box, root);
                    // The box's top may not sit more than half a pixel above the label's bottom,
                    // left edges may differ by at most 1, and the gap may be at most 12. Label at
                    // y 40 and 15 high ends at 55: a box at 58 passes, one at 70 fails.
                    if (under.Y < at.Y + label.ActualHeight - 0.5 || Math.Abs(under.X - at.X) > 1 || under.Y - (at.Y + label.ActualHeight) > 12)
                        miswired.Add($"{spec.Name}: {name} has its label at {at.X:0},{at.Y:0} and its box at {under.X:0},{under.Y:0}");
                }
                if (examples.Count != 1) { stray.Add($"{spec.Name}: {examples.Count} example lines"); continue; }
                var example = examples[0];
                // The card is the example's grandparent stack panel. Its width counts only when it
                // sits directly in a Border; otherwise width is NaN and the width test fails,
                // since any comparison with NaN is false.
                var card = (example.Parent as System.Windows.Controls.StackPanel)?.Parent as System.Windows.Controls.StackPanel;
                var width = card?.Parent is System.Windows.Controls.Border ? card.ActualWidth : double.NaN;
                var boxesBottom = dates.Max(x => OriginIn(x, root).Y + x.ActualHeight);
                // The example must fit one line, match the card's width within 1, start below the
                // lowest date box, and read exactly what DateExample gives for the current date
                // format.
                if (!FitsOneLine(example) || !(Math.Abs(example.ActualWidth - width) <= 1) || OriginIn(example, root).Y < boxesBottom - 0.5 || example.Text != ExportDialogVm.DateExample(window.ExportState.DateFormat))
                    stray.Add($"{spec.Name}: the example is {example.ActualWidth:0} wide in a card {width:0} wide, {example.ActualHeight:0} high, at y {OriginIn(example, root).Y:0} under boxes ending {boxesBottom:0}");
            }
            Check($"7. every report's export: each date box directly under its label, left edges in line ({atDate} as at a date, {overAPeriod} over a period)",
                miswired.Count == 0 && atDate >= 1 && overAPeriod >= 1, string.Join("; ", miswired));
            // The bucket counts must add up to every report, so no spec went uncounted.
            Check($"7. ...the example line said once, on one line, the card's width, under the boxes; none where a report takes no date ({takesNoDate})",
                stray.Count == 0 && atDate + overAPeriod + takesNoDate == ReportRunner.All.Count, string.Join("; ", stray));
            // Trial balance is checked on its own; its label is matched by text alone, without the
            // font-size filter.
            window.RouteToExport("Trial balance");
            Pump();
            var tbRoot = Measured(window.RoutedContent);
            var tbDate = VisualAll<System.Windows.Controls.TextBox>(tbRoot).FirstOrDefault(Pickers.HasCalendar);
            var tbName = tbDate is null ? null : System.Windows.Automation.AutomationProperties.GetName(tbDate);
            var tbLabel = tbName is null ? null : VisualAll<System.Windows.Controls.TextBlock>(tbRoot).FirstOrDefault(t => t.Text == tbName);
            Check("7. the Trial balance export, where it was found: the date box starts at its label's left edge, just below it",
                tbDate is not null && tbLabel is not null && Math.Abs(OriginIn(tbDate, tbRoot).X - OriginIn(tbLabel, tbRoot).X) <= 1 && OriginIn(tbDate, tbRoot).Y >= OriginIn(tbLabel, tbRoot).Y + tbLabel.ActualHeight - 0.5,
                tbDate is not null && tbLabel is not null ? $"label x {OriginIn(tbLabel, tbRoot).X:0}, box x {OriginIn(tbDate, tbRoot).X:0}" : "no date box or label");
        }
        finally
        {
            // Closed even when a check throws; the using declaration then disposes the demo books
            // file.
            window.Close();
        }

        // The lease draft's lines: short under a wrong field, the full reason once at the form's foot, the hint back when the field is fixed.
        using BooksFile books = LeaseBooks(folder, "lease.books");
        // The lease window gets its own books, pass phrase, working date and settings file, apart
        // from the first window.
        var leases = new MainWindow(books, "E1", "gate-pass-phrase", new System.DateOnly(2026, 4, 30),
            System.IO.Path.Combine(folder, "settings-lease.json"));
        try
        {
            OffScreen(leases);
            // LiveLeaseEntry is the draft the New lease tab edits; setting its fields and calling
            // RefreshLeases makes the form redraw its validation.
            leases.RouteToTab(Section.Leases, "New lease");
            var eng = leases.LiveLeaseEntry;
            // The header is filled in validly, then two fields are broken: a property code that
            // does not exist and a day-month order that cannot parse.
            Header(eng, "L-SHORT", "2026-01-01", "2026-12-31");
            eng.PropertyId = "NOPE-1"; eng.EndDateText = "31-31-2026";
            leases.RefreshLeases();
            var prop = FindByName("Property");
            var ends = FindByName("Ends");
            // The expected texts are what FieldErrors.Short gives for the labels Property and
            // Ends, as tested at the start.
            Check("4. two wrong fields: under each a short line in the error ink, Check the property and Check the end date",
                prop is not null && prop.Text == "Check the property" && ends is not null && ends.Text == "Check the end date"
                && IsEndpaperInk(prop) && IsEndpaperInk(ends), $"{prop?.Text} / {ends?.Text}");
            Check("4. ...each drawn on ONE line, whole, no wider than its field (the reason itself wrapped there into a column)",
                prop is not null && ends is not null && OneLine(prop, "Property") && OneLine(ends, "Ends"),
                prop is null || ends is null ? "no line" : $"Property {prop.ActualWidth:0} x {prop.ActualHeight:0}, Ends {ends.ActualWidth:0} x {ends.ActualHeight:0}");
            // The full reason moves into the short line's tooltip; only its opening sentence is
            // compared.
            Check("4. ...and pointing at the short line shows its reason", (prop as System.Windows.Controls.TextBlock)?.ToolTip as string is { } graded
                && graded.StartsWith("There is no property NOPE-1.", System.StringComparison.Ordinal), "");
            var result = FindAllByText("There is no property NOPE-1.");
            // Both reasons must be in one and the same text block, each once within it, placed
            // below the Ends line and above the save button.
            Check("4. the form says each full reason exactly once, both on the one line at its foot, under the fields and above Save",
                result.Count == 1 && FindAllByText("\"31-31-2026\" is not a date.").Count == 1
                && ReferenceEquals(result[0], FindAllByText("\"31-31-2026\" is not a date.")[0])
                && Times(result[0].Text, "There is no property NOPE-1.") == 1 && Times(result[0].Text, "\"31-31-2026\" is not a date.") == 1
                && ends is not null && FindSave() is { } saveButton
                && OriginIn(result[0], FormOuter()).Y > OriginIn(ends, FormOuter()).Y
                && OriginIn(result[0], FormOuter()).Y < OriginIn(saveButton, FormOuter()).Y,
                result.Count == 0 ? "the reason is nowhere on the form" : $"{result.Count} lines say it: {result[0].Text}");
            // Any non-empty error-ink text narrower than 200 must fit one line, which catches a
            // reason wrapped into a thin column.
            Check("4. ...and no line in the error ink narrower than 200 runs past one line, anywhere on the form",
                FindForm() is { } lf && VisualAll<System.Windows.Controls.TextBlock>(lf).Where(t => IsEndpaperInk(t) && t.Text.Length > 0 && t.ActualWidth < 200).All(FitsOneLine), "");
            // A refused save must not repeat the reasons nor take the short lines away from their
            // fields.
            if (FindSave() is { } go) Press(go);
            Check("4. after a refused save the form still says each reason once, at its foot, and the fields keep their short lines",
                FindAllByText("There is no property NOPE-1.").Count == 1 && FindAllByText("\"31-31-2026\" is not a date.").Count == 1
                && FindByName("Property") is { } p1 && p1.Text == "Check the property"
                && FindByName("Ends") is { } e1 && e1.Text == "Check the end date",
                $"{FindAllByText("There is no property NOPE-1.").Count} and {FindAllByText("\"31-31-2026\" is not a date.").Count}");

            // Fixed, each field gets its hint back wrapping, and the form forgets it wrote anything.
            eng = leases.LiveLeaseEntry;
            // Both fields are fixed and four payments added, each three months after the last: i =
            // 2 starts six months in, with reference SH3.
            eng.PropertyId = "P-TOWER"; eng.EndDateText = "2026-12-31";
            for (int i = 0; i < 4; i++) Pay(eng, i, "Commercial rent", new System.DateOnly(2026, 1, 1).AddMonths(3 * i).ToString("yyyy-MM-dd"), $"SH{i + 1}", "31500");
            leases.RefreshLeases();
            // A fixed field's line returns to its hint: wrapping again, not in the error ink, and
            // with no tooltip left over.
            Check("4. fixed, each line is its field's hint again, wrapping as a hint does",
                FindByName("Property") is { } hp && hp.Text == "Its code or name" && hp.TextWrapping == System.Windows.TextWrapping.Wrap && !IsEndpaperInk(hp) && hp.ToolTip is null
                && FindByName("Ends") is { } he && he.TextWrapping == System.Windows.TextWrapping.Wrap && !IsEndpaperInk(he) && he.Text.StartsWith("Last day", System.StringComparison.Ordinal),
                $"{FindByName("Property")?.Text} / {FindByName("Ends")?.Text}");
            // A new Property record is saved with nothing entered, so Save must be refused with at
            // least one reason.
            leases.RouteToNewMasterEntry(MasterKind.Property);
            if (VisualAll<System.Windows.Controls.Button>(FormOuter()).FirstOrDefault(b => LabelOf(b) == "Save") is { } go2) Press(go2);
            var reasons = VisualAll<System.Windows.Controls.TextBlock>(FormOuter()).Where(t => IsEndpaperInk(t) && t.Text.Length > 0).ToList();
            // Reasons must be distinct, and each either 200 or more wide or drawn on one line.
            Check($"4. a master record refused on Save: each reason once, none of them a narrow column ({reasons.Count})",
                reasons.Count >= 1 && reasons.Select(t => t.Text).Distinct().Count() == reasons.Count && reasons.All(t => t.ActualWidth >= 200 || FitsOneLine(t)),
                string.Join(" | ", reasons.Select(t => t.Text)));
        }
        finally
        {
            // Closed even if a check throws; the using declaration then disposes the lease books.
            leases.Close();
        }

        // The lease window's page, laid out, so positions and sizes on the form can be read off it.
        System.Windows.FrameworkElement FormOuter() => Measured(leases.RoutedContent);

        // The form itself: the scrolled page under the pinned strip; null when the page is not a framed screen.
        System.Windows.FrameworkElement? FindForm()
            => FormOuter() is System.Windows.Controls.Panel page && page.Children.Count > 0 ? page.Children[^1] as System.Windows.FrameworkElement : null;

        // Finds the lease form's save button by that text through FindButton; it is null when the
        // button is not there.
        System.Windows.Controls.Button? FindSave() => FindButton(FormOuter(), "Save this lease");

        // Every text block on the form whose text holds the words.
        System.Collections.Generic.List<System.Windows.Controls.TextBlock> FindAllByText(string words)
            => VisualAll<System.Windows.Controls.TextBlock>(FormOuter()).Where(t => t.Text.Contains(words, System.StringComparison.Ordinal)).ToList();

        // The line under the field of that name: the hint, or the short line that replaces it while the field is wrong.
        // It is the tagged text block in the field's own column, the nearest panel round the box that holds one.
        System.Windows.Controls.TextBlock? FindByName(string name)
        {
            // Walks up the visual tree from the named box, and the first panel with a child text
            // block tagged HintTag gives the line. The result is null when there is no box or no
            // such panel.
            var box = FindNamed<System.Windows.Controls.TextBox>(FormOuter(), name);
            for (System.Windows.DependencyObject? at = box; at is not null; at = System.Windows.Media.VisualTreeHelper.GetParent(at))
            {
                if (at is System.Windows.Controls.Panel column
                    && column.Children.OfType<System.Windows.Controls.TextBlock>().FirstOrDefault(t => Equals(t.Tag, LeaseSurfaces.HintTag)) is { } line)
                    return line;
            }
            return null;
        }

        // Drawn on one line, and the whole of its text no wider than the box of the field it stands under.
        bool OneLine(System.Windows.Controls.TextBlock line, string field)
        {
            // Measures the text with the line's own font, flow direction and DPI. It must fit one
            // line and be no wider than the field's box plus half a pixel, and a missing box
            // fails.
            var box = FindNamed<System.Windows.Controls.TextBox>(FormOuter(), field);
            var words = new System.Windows.Media.FormattedText(line.Text, System.Globalization.CultureInfo.CurrentUICulture, line.FlowDirection,
                new System.Windows.Media.Typeface(line.FontFamily, line.FontStyle, line.FontWeight, line.FontStretch), line.FontSize,
                line.Foreground, System.Windows.Media.VisualTreeHelper.GetDpi(line).PixelsPerDip);
            return FitsOneLine(line) && box is not null && words.WidthIncludingTrailingWhitespace <= box.ActualWidth + 0.5;
        }
    }
}
