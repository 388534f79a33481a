/*
 * Two screen checks drive a real main window in code and report each claim through Check. The
 * first tests the Backups settings card. BackupProbe stands in for the folder dialog: pick is what
 * the dialog returns, offered records the folder it was opened on, and Returned reloads the
 * settings file from disk to see what was actually saved. The second tests the Reports list with
 * generated keyboard and mouse input, letting the dispatcher go idle after each input so styles
 * and triggers have applied before selection, borders and labels are read. Each seeds a fresh
 * books file in its own subfolder of dir.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GardeLia.ContractScan;
using GardeLia.Kernel;
using GardeLia.RealEstate;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeLia.Shell;

internal static partial class Gate
{
    /// <summary>The disk test: the backup folder is chosen in the folder dialog on the card, and the
    /// type-in box beside it stays there for anybody who does type — real, driven through <see
    /// cref="MainWindow.BackupFolderChooser"/> so no dialog opens, and arranged on screen as the brief's
    /// sketch shows.</summary>
    private static void BackupFolderBrowse(string dir)
    {
        // Raises Click as a press would, then Settle lets the handlers and layout finish, so the
        // card read next reflects the press.
        void Press(System.Windows.Controls.Primitives.ButtonBase b)
        {
            b.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            Settle();
        }
        // The probe holds the state shared between this test and the window's chooser callback.
        var sut = new BackupProbe();
        Console.WriteLine();
        Console.WriteLine("Browse for the backup folder on the Windows screen (D-293):");
        var flat = Path.Combine(dir, "d293-backup-browse");
        Directory.CreateDirectory(flat);
        using var f = BooksFile.Create(Path.Combine(flat, "demo.books"), ScalePass);
        DemoBooks.SeedDemoBooks(f);
        sut.settingsPath = Path.Combine(flat, "settings.json");
        sut.pick = null;
        // A marker that Choose overwrites on every call, so a later null proves the dialog was
        // asked and given no current folder, rather than never asked.
        sut.offered = "never asked";
        // Wiring Choose as the chooser means no real dialog opens. The settings path is the same
        // file Returned reloads.
        sut.window = new MainWindow(f, "PCP", ScalePass, new DateOnly(2025, 6, 30), sut.settingsPath!)
        { BackupFolderChooser = sut.Choose };

        var card = sut.Card();
        var browse = BrowseButton(card);
        var box = BrowseInput(card);
        const string browseClaim = "the Backups card carries Browse…, in the button row under the backup folder box";
        // Browse must be the first child of a horizontal StackPanel that does not contain the box,
        // which places it in a button row of its own rather than beside the box.
        Check(browseClaim,
            browse is not null && box is not null && browse.Parent is System.Windows.Controls.StackPanel row
                && row.Orientation == System.Windows.Controls.Orientation.Horizontal && !row.IsAncestorOf(box)
                && ((System.Windows.Controls.Panel)row).Children.IndexOf(browse) == 0);
        // Every later check needs all three, so the test stops here without them.
        if (browse is null || box is null || card is null) return;
        // Both origins are in card coordinates. For example, a box at Y 40 and 28 tall with Browse
        // at Y 76 reports 8 below it. The left edges may differ by under 1 px.
        var box0 = box.TransformToAncestor(card).Transform(new Point(0, 0));
        var be0 = browse.TransformToAncestor(card).Transform(new Point(0, 0));
        Check($"...below the box, level with its left edge ({Math.Round(be0.Y - (box0.Y + box.ActualHeight), 1)} below it)",
            be0.Y >= box0.Y + box.ActualHeight && Math.Abs(be0.X - box0.X) < 1);
        const string browseHelp = "Choose the folder your backups go into. It is checked and saved as soon as you choose it; the next backup is taken there when you close your books.";
        Check("...and says what it does before the click, in a tooltip and to assistive technology",
            browse.ToolTip as string == browseHelp
            && AutomationProperties.GetHelpText(browse) == browseHelp);

        // Cancelling the dialog is a no-op: the dialog was asked, the setting keeps its words, and the
        // card neither announces a Saved nor a refusal.
        var before = sut.Returned();
        // A null pick plays a cancelled dialog.
        sut.pick = null; Press(browse);
        var inert = sut.offered is null && sut.Returned() == before
            && box.Text == (before ?? "") && !SavedShown(card) && RefusalLabel(card) is { Visibility: not Visibility.Visible };
        Check("cancelling the dialog changes nothing: the setting, the box, no Saved mark and no refusal", inert,
            $"offered {sut.offered ?? "null"}, stored {sut.Returned() ?? "null"}");
        // A folder the gate cannot write in: the refusal names the folder and the fix, and nothing is saved.
        var refused = Path.Combine(flat, "no-such-folder");
        sut.pick = refused; Press(browse);
        var stop = RefusalLabel(card);
        Check("a folder GardeLia cannot write in is refused on the card, naming the folder and the fix",
            stop is not null && stop.Visibility == Visibility.Visible && stop.Text.Contains(refused)
            && stop.Text.Contains("Choose a folder of your own"), stop?.Text ?? "no line");
        Check("...and the setting, and the box, are left as they were, with no Saved mark",
            sut.Returned() == before && box.Text == (before ?? "") && !SavedShown(card), sut.Returned() ?? "null");
        // A folder on the disk, given with the dialog's trailing separator: it is written, saved and
        // shown, and the refusal from before is gone.
        sut.chosen = Path.Combine(flat, "chosen backups");
        Directory.CreateDirectory(sut.chosen);
        // The separator is added to match what a dialog returns. The check below expects it
        // stripped before saving.
        sut.pick = sut.chosen + Path.DirectorySeparatorChar; Press(browse);
        Check("a folder chosen is written to the setting, without the dialog's trailing separator",
            sut.Returned() == sut.chosen, sut.Returned() ?? "null");
        Check("...shown in the box and on the card's value line, the card says Saved, and the refusal is gone",
            box.Text == sut.chosen && SavedShown(card)
            && RefusalLabel(card) is { Visibility: not Visibility.Visible }
            && VisualAll<System.Windows.Controls.TextBlock>(card).Any(sut.NamesChosen));
        // An empty folder shows that whatever the write check created was removed again.
        Check("...and the probe that checked it left nothing in the folder",
            Directory.GetFileSystemEntries(sut.chosen).Length == 0);
        // Rebuild the card, and Browse starts in the folder set, where the next backup will go.
        card = sut.Card();
        browse = BrowseButton(card);
        sut.pick = null; if (browse is not null) Press(browse);
        Check("the next Browse opens on the folder set now", sut.offered == sut.chosen, sut.offered ?? "null");
        // Once a folder is set, a refused pick must say the backups still go into the saved
        // folder.
        sut.pick = refused; if (browse is not null) Press(browse);
        Check("...and a refusal then says backups still go into it, the setting unchanged",
            (RefusalLabel(card)?.Text.Contains("still go into " + sut.chosen) ?? false)
            && sut.Returned() == sut.chosen, RefusalLabel(card)?.Text ?? "no line");
        sut.window.Close();
    }

    /// <summary>
    /// Test double for the window's folder chooser, plus helpers that find the Backups card and
    /// read back the saved setting.
    /// </summary>
    private sealed class BackupProbe
    {
        public string? offered;
        public string pick;
        public string settingsPath;
        public MainWindow window;
        public string chosen;
        /// <summary>
        /// Records the folder the window offered and answers with whatever pick holds. Null stands
        /// for a cancelled dialog.
        /// </summary>
        internal string Choose(string current) { this.offered = current; return this.pick; }
        /// <summary>
        /// A new SettingsVm is loaded on every call, so the result is the value on disk.
        /// </summary>
        internal string Returned() { SettingsVm vm = new(); vm.Load(this.settingsPath); return vm.Settings.BackupFolder; }
        /// <summary>
        /// Routes to Settings and settles, then returns the first Border tagged section-card whose
        /// CardValue text is Backups, or null if there is none.
        /// </summary>
        internal Border? Card() { this.window.RouteTo(Section.Settings); Gate.Settle(); return Gate.VisualAll<Border>(Gate.Measured(this.window.RoutedContent)).FirstOrDefault(b => b.Tag as string == "section-card" && Gate.CardValue(b)?.Text == "Backups"); }
        /// <summary>
        /// A Tag that is a string rules a TextBlock out, so only untagged text naming the folder,
        /// such as the value line, counts.
        /// </summary>
        internal bool NamesChosen(TextBlock t) { return t.Text?.Contains(this.chosen) == true && t is not { Tag: string }; }
    }

    /// The brief's fix, measured: a single click on a Reports list row selects that whole row, the
    /// cells draw no box (the cell style removes WPF's dotted focus rectangle and the caret's accent
    /// border both), and the only sign of where the keyboard is — an accent outline round the row
    /// holding it — is given by the keyboard and nothing else: Tab in from nothing chosen selects
    /// nothing and puts the outline on the first row; Down moves selection and outline together; and
    /// the Export button names the row chosen. Journals' list keeps its own cell style.
    private static void ReportsRowSelect(string dir)
    {
        // Invoking an empty action at ApplicationIdle returns only after all queued work of higher
        // priority has run, including input, layout and render.
        void Pump() => Dispatcher.CurrentDispatcher.Invoke(static () => { }, DispatcherPriority.ApplicationIdle);
        void Send(Key key)
        {
            // Without a focused element that has a presentation source, the key is silently not
            // sent.
            if (Keyboard.FocusedElement is not Visual v || PresentationSource.FromVisual(v) is not { } src) return;
            // Down and up go through InputManager as real input, so focus navigation and the
            // grid's own key handling both run.
            InputManager.Current.ProcessInput(new KeyEventArgs(Keyboard.PrimaryDevice, src, 0, key) { RoutedEvent = Keyboard.PreviewKeyDownEvent });
            InputManager.Current.ProcessInput(new KeyEventArgs(Keyboard.PrimaryDevice, src, 0, key) { RoutedEvent = Keyboard.PreviewKeyUpEvent });
            Pump();
        }
        void Click(UIElement on)
        {
            // Preview and bubbling down events come first, and focus is given only if the click
            // left none inside the element, as a real press would.
            foreach (var ev in new RoutedEvent[] { Mouse.PreviewMouseDownEvent, Mouse.MouseDownEvent })
                on.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left) { RoutedEvent = ev });
            if (!on.IsKeyboardFocusWithin) on.Focus();
            foreach (var ev in new RoutedEvent[] { Mouse.PreviewMouseUpEvent, Mouse.MouseUpEvent })
                on.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left) { RoutedEvent = ev });
            // Releases any mouse capture the down handlers took, so later input is not routed to
            // this cell.
            Mouse.Capture(null);
            Pump();
        }
        List<System.Windows.Controls.DataGridCell> CellsOf(System.Windows.Controls.DataGridRow r) =>
            VisualAll<System.Windows.Controls.DataGridCell>(r).ToList();

        Console.WriteLine();
        Console.WriteLine("Reports: a click picks the whole row, no box round a cell, the keyboard shown on the row (D-294):");
        var flat = Path.Combine(dir, "d294-reports-row");
        Directory.CreateDirectory(flat);
        using var f = BooksFile.Create(Path.Combine(flat, "demo.books"), ScalePass);
        DemoBooks.SeedDemoBooks(f);
        // The settings file is never written, so this window starts with default settings.
        var w = new MainWindow(f, "PCP", ScalePass, new DateOnly(2025, 6, 30), Path.Combine(flat, "settings-never-written.json"));
        try
        {
            OffScreen(w);
            // Every Reports tab's grid count: exactly one, the list on Available reports.
            var grids = new Dictionary<string, int>();
            // The null tab is stored as (untabbed). The check below expects exactly three entries.
            foreach (var tab in EachTab(w, Section.Reports))
            {
                Pump();
                grids[tab ?? "(untabbed)"] = VisualAll<System.Windows.Controls.DataGrid>(w.RoutedContent).Count();
            }
            Check("Reports holds one grid, the list on Available reports; Pin a figure to Home and Pinned to Home hold none",
                grids.GetValueOrDefault("Available reports") == 1 && grids.Count == 3 && grids.Where(g => g.Key != "Available reports").All(g => g.Value == 0),
                string.Join(", ", grids.Select(g => $"{g.Key} {g.Value}")));

            // Routing back, pumping and UpdateLayout make the grid generate its rows before RowFor
            // looks them up.
            w.RouteToTab(Section.Reports, "Available reports");
            Pump();
            w.UpdateLayout();
            var screen = w.RoutedContent;
            var grid = VisualAll<System.Windows.Controls.DataGrid>(screen).FirstOrDefault()!;
            // If the source is not a sequence of ReportRowVm, rows stays empty and Cash flow is
            // not found.
            var rows = (grid?.ItemsSource as IEnumerable<ReportRowVm>)?.ToList() ?? new List<ReportRowVm>();
            var cash = rows.FirstOrDefault(r => r.Name == "Cash flow")!;
            // A return inside the try still runs the finally block, which closes the window.
            if (grid is null || cash is null) { Check("Reports carries its list, Cash flow on it", false); return; }
            Check("the list selects one whole row at a time", grid.SelectionUnit == DataGridSelectionUnit.FullRow && grid.SelectionMode == DataGridSelectionMode.Single);

            var style = grid.CellStyle!;
            // True when the cell style sets FocusVisualStyle to null, removing the dotted
            // rectangle.
            var dotted = style.Setters.OfType<Setter>().Any(s => ReferenceEquals(s.Property, FrameworkElement.FocusVisualStyleProperty) && s.Value is null);
            // True when no cell trigger on IsKeyboardFocusWithin sets BorderBrush.
            var caret = !style.Triggers.OfType<Trigger>().Any(t => ReferenceEquals(t.Property, UIElement.IsKeyboardFocusWithinProperty)
                && t.Setters.OfType<Setter>().Any(s => ReferenceEquals(s.Property, Control.BorderBrushProperty)));
            Check("the list's cell style removes the cell box: no dotted focus rectangle, no accent caret border on the focused cell",
                dotted && caret, $"focus rectangle removed {dotted}, caret trigger removed {caret}");
            var rowStyle = grid.RowStyle!;
            // Both conditions are required, so the outline shows only while focus sits in the row
            // and Surfaces.KeyboardCue is set.
            Check("...and its row style shows the keyboard's place on the row: an accent outline while the row holds keyboard-given focus",
                rowStyle.Triggers.OfType<MultiTrigger>().Any(t =>
                    t.Conditions.Any(c => ReferenceEquals(c.Property, UIElement.IsKeyboardFocusWithinProperty))
                    && t.Conditions.Any(c => ReferenceEquals(c.Property, Surfaces.KeyboardCueProperty))
                    && t.Setters.OfType<Setter>().Any(s => ReferenceEquals(s.Property, Control.BorderBrushProperty) && IsAccent(s.Value as System.Windows.Media.Brush))));

            // Tab in from nothing chosen lands the keyboard on the first row and shows it; Down moves
            // it; and Export names the row.
            var shown = VisualAll<Control>(screen).ToList();
            // Focuses the last usable tab stop before the grid in visual order, so the next Tab
            // enters the grid with nothing selected. If none is found, nothing is focused.
            shown.Take(shown.IndexOf(grid)).LastOrDefault(c => c.Focusable && c.IsTabStop && c.IsEnabled && c.IsVisible && !grid.IsAncestorOf(c))?.Focus();
            Pump();
            var was = Keyboard.FocusedElement?.GetType().Name ?? "nothing";
            Send(Key.Tab);
            // RowFor looks for the row generated for this item.
            var row0 = RowFor(grid, rows[0]);
            Check("Tab into the list with nothing chosen puts the keyboard on its first row and the row shows it, in accent",
                grid.SelectedItem is null && row0 is not null && row0.IsKeyboardFocusWithin && IsAccent(row0.BorderBrush),
                $"from {was}, focused {Keyboard.FocusedElement?.GetType().Name}, row border {ColorName(row0?.BorderBrush)}");
            Check("...and no cell on that row is boxed", row0 is not null && CellsOf(row0).All(c => !IsAccent(c.BorderBrush)));

            // Cash flow's row is called row5 here and the next one row6.
            var row5 = RowFor(grid, cash)!;
            var cell = row5 is null ? null : CellsOf(row5).LastOrDefault(); // the Covers column
            if (row5 is null || cell is null) { Check("Cash flow's row and its Covers cell are drawn", false); return; }
            Click(cell);
            // Looked up after the click, so the label read is the one the selection produced.
            var name = VisualAll<Button>(screen).FirstOrDefault(b => LabelOf(b) is { } s && s.StartsWith("Export", StringComparison.Ordinal));
            Check("a click on Cash flow's Covers cell selects the whole row: the row and every cell on it selected, and only it",
                ReferenceEquals(grid.SelectedItem, cash) && grid.SelectedItems.Count == 1
                && row5.IsSelected && CellsOf(row5).All(c => c.IsSelected) && cell.IsKeyboardFocusWithin,
                $"selected {(grid.SelectedItem as ReportRowVm)?.Name ?? "none"}, cells {CellsOf(row5).Count(c => c.IsSelected)} of {CellsOf(row5).Count}");
            // Colours are compared rather than brush instances, so an equal brush built elsewhere
            // still passes.
            Check("...the whole row lights in the selection colour, the cell clicked the same as the rest",
                CellsOf(row5).All(c => c.Background is System.Windows.Media.SolidColorBrush b && Surfaces.SelectionBrush is System.Windows.Media.SolidColorBrush sel && b.Color == sel.Color));
            Check("...no box round the cell clicked: its border is the selection colour, not the accent, and it has no focus rectangle",
                !IsAccent(cell.BorderBrush) && cell.FocusVisualStyle is null, "cell border " + ColorName(cell.BorderBrush));
            // A row border the same colour as its background draws no visible outline.
            Check("...and no outline round the row after a click: the row's border is its own ground, not the accent",
                !IsAccent(row5.BorderBrush) && ColorName(row5.BorderBrush) == ColorName(row5.Background), "row border " + ColorName(row5.BorderBrush));
            Check("...the click is answered: the line under the list and the button name Cash flow",
                HasText(screen, "Selected: Cash flow") && name is not null && LabelOf(name) == "Export Cash flow", name is null ? "no button" : LabelOf(name));
            // The row must stay at 32 px, within half a pixel.
            Check("...the row stays its own height, the outline's room taken inside it (32 px)",
                Math.Abs(row5.ActualHeight - 32) < 0.5, $"{row5.ActualHeight:0.#} px");

            Send(Key.Down); // one row on
            // If Cash flow were the last row, row6 would be null and the check would fail.
            var next = rows.IndexOf(cash) + 1;
            var row6 = next < rows.Count ? RowFor(grid, rows[next]) : null;
            // Also requires Cash flow's row to lose both its selection and any outline.
            Check("Down from there selects the next whole row and shows the keyboard on it, in accent, no cell boxed",
                row6 is not null && row6.IsSelected && row6.IsKeyboardFocusWithin && IsAccent(row6.BorderBrush) && CellsOf(row6).All(c => !IsAccent(c.BorderBrush)) && !row5.IsSelected && !IsAccent(row5.BorderBrush),
                "selected " + ((grid.SelectedItem as ReportRowVm)?.Name ?? "none") + ", row border " + ColorName(row6?.BorderBrush));
            w.RouteTo(Section.Journals); Pump();
            var asks = VisualAll<System.Windows.Controls.DataGrid>(w.RoutedContent).FirstOrDefault()!;
            // Journals' cell style must still have its focus trigger, and its row style must have
            // no MultiTrigger at all.
            Check("other screens' lists are unchanged: Journals' cells keep the accent caret border, its rows no keyboard outline",
                asks is not null && asks.CellStyle!.Triggers.OfType<Trigger>().Any(t => ReferenceEquals(t.Property, UIElement.IsKeyboardFocusWithinProperty))
                && !asks.RowStyle!.Triggers.OfType<MultiTrigger>().Any());
        }
        finally { w.Close(); }
    }
}
