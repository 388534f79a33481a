using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using GardeLia.Kernel;

namespace GardeLia.Shell;

internal static partial class Gate
{
    // --------------------------------------------- The keyboard use of the rows

    /// <summary>(a): every Due, From and To cell of the lease schedule shows a
    /// calendar mark, and the cell's calendar opens from the mark and from the keyboard. (b): a
    /// cell is selected whole when the keyboard reaches it, and the spreadsheet keys move and
    /// edit as a spreadsheet's, in the lease schedule and in the journal form's lines grid.
    /// (c): Tab selects a field's whole text, a click into a text box selects nothing, and
    /// Ctrl+C copies. The keys go through the input manager, so what is checked is what the
    /// window does with them.</summary>
    private static void KeyboardInGridsAndFields(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("Keyboard use: grid calendars, spreadsheet keys, select on Tab, copy (D-237(a)-(c)):");
        string where = Path.Combine(dir, "d237-keyboard");
        Directory.CreateDirectory(where);
        string path = Path.Combine(where, "demo.books");
        // The books are disposed at the end of the method, after the finally block has closed the
        // window that uses them.
        using var books = BooksFile.Create(path, ScalePass);
        DemoBooks.SeedDemoBooks(books);

        MainWindow window = new(books, "PCP", ScalePass, new DateOnly(2025, 6, 30),
            Path.Combine(where, "settings-never-written.json"));
        Window? docked = null;
        // The snapshot is taken before anything in the gate copies, so the finally block can put
        // back what the user had on the clipboard.
        IDataObject? held = ClipboardSnapshot();
        try
        {
            OffScreen(window);
            window.RouteToTab(Section.Leases, "New lease");
            LeaseEntryVm? lease = window.LiveLeaseEntry;
            // An early return still runs the finally block, so the window closes and the clipboard
            // is restored.
            if (lease is null) { Check("D-237: the Leases screen carries the entry form", false, ""); return; }
            LeaseEntrySample.Type(lease);
            window.RouteToTab(Section.Leases, "New lease");
            Pixels();

            // --- (c): a box that takes the keyboard quietly selects nothing.
            TextBox? first = Box(window, "Lease");
            // Quiet keeps this focus change from selecting the text, so the control check can
            // expect a selection length of zero.
            using (FocusSelect.Quiet())
                first?.Focus();
            Check("(c) control: the window really holds keyboard focus, in the Lease field, with nothing "
                    + "selected", ReferenceEquals(Focused(), first)
                    && first.SelectionLength == 0, $"{Field(Focused())}: {Was(first)}");

            // --- (c): Tab reaches for the next field, which selects all of its text, and
            // so does the one after it.
            Send(Key.Tab);
            TextBox? next = Focused();
            Check("(c) Tab into the next field (Property) selects its whole text",
                Field(next) == "Property" && All(next), $"{Field(next)}: {Was(next)}");
            string? clip = Copied();
            Check("(c) ...so Ctrl+C copies the field's value", clip is not null && clip.Length > 0
                    && clip == next?.Text, $"clipboard \"{clip}\"");
            Send(Key.Tab);
            TextBox? again = Focused();
            Check("(c) ...and so does the field after it (Tenant)", Field(again) == "Tenant"
                    && All(again), $"{Field(again)}: {Was(again)}");

            // --- (c): a click into a field takes focus, and selects nothing.
            TextBox? clickedBox = Box(window, "Lease");
            if (clickedBox is not null)
            {
                Click(clickedBox);
                TextBox? clicked = Focused();
                Check("(c) a click into a field takes focus and selects nothing (the caret goes where "
                        + "clicked)", Field(clicked) == "Lease" && clicked!.SelectionLength == 0,
                    Was(clicked));
            }
            else
            {
                Check("(c) the lease form shows its Lease field", false, "");
            }

            // --- (c): a multi-line box no form built follows the same rule: one mechanism,
            // not one per field.
            TextBox one = new() { Text = "alpha" };
            TextBox two = new() { Text = "beta", AcceptsReturn = true };
            docked = new Window { Width = 300, Height = 200, Content = new StackPanel { Children = { one, two } } };
            OffScreen(docked);
            // Focus arrives quietly here too, so only the Tab is what selects the second box.
            using (FocusSelect.Quiet()) one.Focus();
            Send(Key.Tab);
            Check("(c) it is one mechanism for every box: a box no form built, multi-line, selects on Tab",
                ReferenceEquals(Focused(), two) && All(two), Was(two));
            docked.Close();
            // Cleared so the finally block does not close this window a second time.
            docked = null;

            // --- (a): every Due, From and To cell of the spreadsheet shows a calendar mark,
            // and each opens its cell's own calendar, named for it as the mark is.
            window.RouteTo(Section.Leases);
            Pixels();
            DependencyObject? page = window.RoutedContent;
            DataGrid? schedule = page is null ? null
                : VisualAll<DataGrid>(page).FirstOrDefault(g => g.ItemsSource is IEnumerable<PaymentEntryVm>);
            if (schedule is null) { Check("D-237: the lease form shows its payment schedule", false, ""); return; }
            schedule.UpdateLayout();
            var marks = VisualAll<SpreadsheetGrid.CellCalendarMark>(schedule);
            int rows = schedule.Items.Count;
            // Three marks per row, Due, From and To. For example, 6 rows need exactly 18 visible
            // marks.
            Check($"(a) every Due, From and To cell shows a calendar mark ({marks.Count} for {rows} rows)",
                rows >= 6 && marks.Count == 3 * rows && marks.All(m => m.IsVisible && m.ActualWidth > 0),
                $"{marks.Count} marks, {marks.Count(m => m.IsVisible)} visible");
            Check("(a) control: only those three columns carry one",
                marks.Select(Name).Distinct().Order().SequenceEqual(new[] { "Due", "From", "To" }),
                string.Join(", ", marks.Select(Name).Distinct()));
            // A mark must not be focusable, so Tab passes over it to the next cell.
            Check("(a) ...and every one is a named picker's mark, not a tab stop",
                marks.All(m => Pickers.IsMark(m) && !m.Focusable && NameOf(m).StartsWith("Open the calendar: "
                               , StringComparison.Ordinal)), "");

            SpreadsheetGrid.CellCalendarMark due = marks.First(m => Name(m) == "Due");
            DataGridCell dueCell = (DataGridCell)due.TemplatedParent;
            // Raising Click on the mark goes through the same handler a mouse click on it would
            // reach.
            due.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));   // the user's click on the mark
            Pixels();
            TextBox? dueBox = dueCell.Content as TextBox;
            Check("(a) a click on a Due cell's mark opens its calendar", dueBox is not null
                                                                         && Pickers.IsCalendarOpen(dueBox),
                "");
            if (dueBox is not null && Pickers.CalendarOf(dueBox) is { } dueCalendar)
                dueCalendar.SelectedDate = new DateTime(2026, 3, 20);   // the user's click on a day
            Pixels();
            Check("(a) ...and the day chosen is written into the cell, in the user's date order",
                dueBox is not null && !Pickers.IsCalendarOpen(dueBox)
                                    && dueBox.Text == lease.Show(new DateOnly(2026, 3, 20)),
                $"{dueBox?.Text ?? "no box"}");
            // Commit the row so this edit does not carry into the From cell steps below.
            schedule.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
            Pixels();

            // --- (a): a cell that is only selected — the keyboard reached it, nothing was typed
            // into it — opens its calendar on F4.
            var fromColumn = schedule.Columns.First(c => c.Header as string == "From");
            DataGridCellInfo fromInfo = new(schedule.Items[2], fromColumn);
            schedule.CurrentCell = fromInfo;
            // Only the From cell stays selected, and it is not in edit, so F4 has to open the
            // calendar from selection alone.
            schedule.SelectedCells.Clear();
            schedule.SelectedCells.Add(fromInfo);
            schedule.UpdateLayout();
            DataGridCell? fromCell = SpreadsheetGrid.CellOf(schedule, fromInfo);
            if (fromCell is not null)
                Keyboard.Focus(fromCell);
            Send(Key.F4);
            Pixels();
            // The cell is looked up again, because opening the calendar can replace the cell's
            // content.
            TextBox? fromBox = SpreadsheetGrid.CellOf(schedule, fromInfo)?.Content as TextBox;
            Check("(a) Alt+Down (or F4) on a From cell that is only selected opens its calendar too",
                fromBox is not null && Pickers.IsCalendarOpen(fromBox), Field(fromBox));

            // --- (g): with that calendar open, the arrow keys move its day, Enter picks the day
            // it shows and Escape shuts it.
            if (fromBox is not null && Pickers.CalendarOf(fromBox) is { } fromCalendar)
            {
                string was = fromBox.Text;
                DateTime start = fromCalendar.SelectedDate ?? fromCalendar.DisplayDate;

                Send(Key.Right);
                Send(Key.Right);
                Send(Key.Down);
                Check("(g) arrows in the open calendar move the day and pick nothing: still open after "
                      + "three, the cell as it was", Pickers.IsCalendarOpen(fromBox)
                      && fromBox.Text == was, $"{fromBox.Text}, open {Pickers.IsCalendarOpen(fromBox)}");
                Send(Key.Enter);
                // Two Rights and one Down move the day 2 + 7 = 9 days on. For example, a start of
                // 1 March gives 10 March.
                Check("(g) ...and Enter picks the day they reached, two on and a week down, and shuts it",
                    !Pickers.IsCalendarOpen(fromBox)
                    && fromBox.Text == lease.Show(DateOnly.FromDateTime(start.AddDays(9))), fromBox.Text);

                Send(Key.F4);
                Send(Key.Left);
                Send(Key.Escape);
                // Left moved the shown day back, but Escape discards it, so the text still shows
                // the day Enter picked: start plus 9.
                Check("(g) ...and Escape shuts it with the cell left as it was", !Pickers.IsCalendarOpen(fromBox)
                      && fromBox.Text == lease.Show(DateOnly.FromDateTime(start.AddDays(9))), fromBox.Text);
            }

            if (fromBox is not null && Pickers.CalendarOf(fromBox) is { } aprilBack)
                aprilBack.SelectedDate = (aprilBack.SelectedDate ?? DateTime.Today).AddDays(1);   // the user's click on a day
            schedule.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
            Pixels();
            schedule.CurrentCell = new DataGridCellInfo(schedule.Items[0],
                schedule.Columns.First(c => c.Header as string == "Amount"));
            schedule.BeginEdit();
            TextBox? amount = Focused();
            // InText false means the cell is selected whole, not in caret-level text editing.
            Check("(b) a cell reached from the keyboard is selected whole, ready to be typed over",
                At(schedule) == (0, "Amount") && All(amount)
                && !SpreadsheetGrid.InText(schedule), Was(amount));

            string? pay = Copied();
            Check("(c) ...and Ctrl+C on it copies its value", pay is not null && pay.Length > 0
                    && pay == amount?.Text, $"clipboard \"{pay}\"");

            Type("31500");                          // a character replaces the selection
            Check("(b) typing enters the cell, replacing its value", Focused()?.Text == "31500", Focused()?.Text ?? "");
            Send(Key.Right);                        // Right commits it, and moves right
            // The typed "31500" comes back through the view model formatted as "31,500.00", which
            // proves the value was committed and not just typed.
            Check("(b) Right commits the typing and moves to the next cell (From)",
                At(schedule) == (0, "From") && lease.Payments[0].AmountText == "31,500.00",
                $"at {At(schedule)}, amount {lease.Payments[0].AmountText}");
            Check("(b) ...which is selected whole in its turn", All(Focused()), Was(Focused()));
            Send(Key.Down);
            Check("(b) Down moves to the row below", At(schedule) == (1, "From"), $"at {At(schedule)}");
            Send(Key.Left);
            Check("(b) Left moves to the cell before", At(schedule) == (1, "Amount"), $"at {At(schedule)}");
            // Up then Down should return to the same cell, row 1 Amount.
            Send(Key.Up); Send(Key.Down);
            Check("(b) Up and Down move by row", At(schedule) == (1, "Amount"), $"at {At(schedule)}");

            TextBox? amt = Focused();
            string amtWas = amt?.Text ?? "";
            Send(Key.F2);                           // F2 edits the text, not the cell
            Check("(b) F2 enters the text, the caret at its end", SpreadsheetGrid.InText(schedule)
                    && amt is not null && amt.SelectionLength == 0 && amt.CaretIndex == amtWas.Length, Was(amt));
            Send(Key.Left);
            Check("(b) ...where Left moves the caret, not the cell", At(schedule) == (1, "Amount")
                    && amt?.CaretIndex == amtWas.Length - 1, $"at {At(schedule)}, caret {amt?.CaretIndex}");
            Type("7");                              // and a character inserts into the text here
            Send(Key.Escape);
            // The 7 typed at the caret is thrown away, and the cell holds its old text again.
            Check("(b) Escape puts back what the cell held, selected, and leaves the text",
                Focused()?.Text == amtWas && All(Focused()) && !SpreadsheetGrid.InText(schedule)
                && At(schedule) == (1, "Amount"), $"{Was(Focused())}, was \"{amtWas}\"");

            // From Amount, the first Right reaches From, the second reaches To, and the third must
            // stay on To.
            Send(Key.Right); Send(Key.Right); Send(Key.Right);
            Check("(b) Right stops at the last typeable cell (To), not on the read-only VAT treatment",
                At(schedule) == (1, "To"), $"at {At(schedule)}");
            schedule.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
            Pixels();

            // --- (b): the journal form's lines grid, from the keyboard: the commit-and-move
            // rows.
            window.RouteToTab(Section.Journals, "New journal");
            JournalEntryVm? journal = window.LiveEntry;
            if (journal is null) { Check("D-237: the journal form is open", false, ""); return; }
            while (journal.Lines.Count < 2) journal.AddBlankLine();
            window.RouteToTab(Section.Journals, "New journal");
            Pixels();
            DependencyObject? page2 = window.RoutedContent;
            DataGrid? lines = page2 is null ? null
                : VisualAll<DataGrid>(page2).FirstOrDefault(g => g.Columns.Any(c => c.Header as string == "Debit"));
            if (lines is null) { Check("D-237: the journal form shows its lines grid", false, ""); return; }
            lines.UpdateLayout();
            lines.CurrentCell = new DataGridCellInfo(lines.Items[0],
                lines.Columns.First(c => c.Header as string == "Debit"));
            lines.BeginEdit();
            Pixels();
            Type("8400");
            Send(Key.Right);
            // Focused must not be null, so the move leaves keyboard focus in the grid.
            Check("(b) in the journal, Right commits the Debit and moves the cursor to Credit",
                Cursor(journal) == (0, "Credit") && journal.Lines[0].DebitText == "8,400.00" && Focused() is not null,
                $"cursor {Cursor(journal)}, debit {journal.Lines[0].DebitText}");
            Send(Key.Down);
            Check("(b) ...and Down moves it to the next line", Cursor(journal) == (1, "Credit"), $"cursor {Cursor(journal)}");
            // Up returns to line 0, and two Lefts go from Credit through Debit to Description.
            Send(Key.Up); Send(Key.Left); Send(Key.Left);
            Check("(b) ...and Left twice to Description", Cursor(journal) == (0, "Description"),
                $"cursor {Cursor(journal)}");

            // --- (b): Escape in a cell that is being typed puts back what the cell held, and
            // the line stays; only an Escape with nothing typed clears the line.
            int before = journal.Lines.Count;
            Type("Typed by mistake");               // replaces the Description, putting the cell in the edit
            Send(Key.Escape);                       // so this Escape puts the cell back
            Check("(b) Escape with something typed puts the cell back, and the line stays",
                Focused()?.Text == "" && journal.Lines.Count == before && journal.Lines[0].DebitText == "8,400.00",
                $"cell \"{Focused()?.Text}\", {journal.Lines.Count} lines, debit {journal.Lines[0].DebitText}");
            Send(Key.Escape);                       // nothing in it now: this is the branch that clears
            Check("(b) control: Escape with nothing typed still clears the line, as before",
                journal.Lines.Count < before || journal.Lines[0].DebitText == "",
                $"{journal.Lines.Count} lines, debit {journal.Lines[0].DebitText}");
        }
        finally
        {
            // Reached only when a check threw while the extra window was open.
            docked?.Close();
            window.Close();
            ClipboardRestore(held);
        }

        // A key pressed and released on the focused element, through the input manager.
        void Send(Key key)
        {
            // With no focused element inside a presentation source, the key is dropped, and the
            // check that follows fails.
            if (Keyboard.FocusedElement is not Visual focused
                || PresentationSource.FromVisual(focused) is not { } source)
                return;
            // ProcessInput raises the preview event and then the bubbling event, just as for a
            // real key, so window-level handlers see it first.
            InputManager.Current.ProcessInput(new KeyEventArgs(Keyboard.PrimaryDevice, source, 0, key)
                { RoutedEvent = Keyboard.PreviewKeyDownEvent });
            InputManager.Current.ProcessInput(new KeyEventArgs(Keyboard.PrimaryDevice, source, 0, key)
                { RoutedEvent = Keyboard.PreviewKeyUpEvent });
            // The dispatcher is pumped after each key so focus, layout and commits settle before
            // the next key or check.
            Pixels();
        }

        // The dispatcher is run down to idle, so the layout, focus moves and commits a key or a
        // click set off have landed and what is read next is what the window now draws.
        void Pixels() => Settle();

        // The text box holding the keyboard focus, in whichever window, or null when the focus is on anything else.
        TextBox Focused() => Keyboard.FocusedElement as TextBox;

        // The routed page's text box with this accessible name, or null when the page has none.
        TextBox Box(MainWindow on, string name)
        {
            var content = on.RoutedContent;
            if (content is null) return null;
            return Descendants<TextBox>(Measured(content))
                .FirstOrDefault(b => AutomationProperties.GetName(b) == name);
        }

        // Which field a box is, by its accessible name; "none" for no box.
        string Field(TextBox? box) => NameOf(box);

        // Whether the box's whole text is selected, as the keyboard's arrival selects it.
        bool All(TextBox? box) => Covered(box);

        // The box's text and its selection, for the failure line.
        string Was(TextBox? box) => Desc(box);

        // Ctrl+C on the focused element, and the text the clipboard then holds.
        string? Copied() => Copy();

        // Characters typed into the focused element, through a text composition as a keyboard's are.
        void Type(string text) => Compose(text);

        // The column of the cell a calendar mark sits in.
        string Name(SpreadsheetGrid.CellCalendarMark mark) => Header(mark);

        // The spreadsheet's current cell: its row, and its column's header.
        (int, string) At(DataGrid grid)
            => (grid.Items.IndexOf(grid.CurrentCell.Item), grid.CurrentCell.Column?.Header as string ?? "");

        // The journal form's own cursor: the line, and the column it is in.
        (int, string) Cursor(JournalEntryVm journal)
            => (journal.CursorRow, journal.CursorColumn.ToString());

        // A left click on the element: the button goes down, focus follows, the button comes up.
        void Click(UIElement on)
        {
            // The preview event comes before the bubbling event, the order the input system uses.
            foreach (RoutedEvent down in new[] { Mouse.PreviewMouseDownEvent, Mouse.MouseDownEvent })
                on.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
                    { RoutedEvent = down });
            // Focus is set only if no handler took it on mouse down, so a handler's own focus
            // choice stands.
            if (!on.IsKeyboardFocusWithin)
                on.Focus();
            foreach (RoutedEvent up in new[] { Mouse.PreviewMouseUpEvent, Mouse.MouseUpEvent })
                on.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
                    { RoutedEvent = up });
            // A text box can capture the mouse on mouse down. Releasing capture keeps later input
            // from being routed to it.
            Mouse.Capture(null);
            Pixels();
        }
    }

    /// <summary>Shows a window far off every screen, without activating it and without a
    /// taskbar button, so that it is measured and the keyboard manager delivers keys to
    /// it.</summary>
    private static void OffScreen(Window window)
    {
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        // -32000 places the window far outside any monitor while it is still shown and laid out.
        window.Left = -32000;
        window.Top = -32000;
        window.ShowInTaskbar = false;
        // The window is not activated, so it does not take the foreground from whatever the user
        // is doing.
        window.ShowActivated = false;
        window.Show();
        window.UpdateLayout();
    }

    /// <summary>A copy of the clipboard's contents, every format that can be read, so that
    /// the gate can put back what it found; null when the clipboard held nothing.</summary>
    private static IDataObject? ClipboardSnapshot()
    {
        IDataObject? copy = null;
        ClipboardWrite(() =>
        {
            IDataObject? held = Clipboard.GetDataObject();
            if (held is null) return;
            DataObject snapshot = new();
            // autoConvert false lists only the formats actually put there, so no converted
            // duplicates are stored.
            foreach (string format in held.GetFormats(autoConvert: false))
            {
                try
                {
                    // A format whose data cannot be read is skipped, and the rest are still kept.
                    if (held.GetData(format, autoConvert: false) is { } data) snapshot.SetData(format, data);
                }
                catch { /* a format that cannot be read is left out */ }
            }
            // An empty clipboard gives null, and restore then clears the clipboard.
            copy = snapshot;
        });
        return copy;
    }

    private static void ClipboardRestore(IDataObject? held) => ClipboardWrite(() =>
    {
        // A null snapshot means the clipboard held nothing, so it is left empty again.
        if (held is null) Clipboard.Clear();
        else Clipboard.SetDataObject(held, copy: true);
    });

    private static string? ClipboardRead()
    {
        string? text = null;
        // Reads text only, and null when the clipboard holds no text.
        ClipboardWrite(() => text = Clipboard.ContainsText() ? Clipboard.GetText() : null);
        return text;
    }

    /// <summary>Runs a clipboard action, trying again up to ten times while another window
    /// holds the clipboard.</summary>
    private static void ClipboardWrite(Action act)
    {
        // Up to 10 tries, 50 ms apart, so about half a second in all. If every try fails, the
        // action is skipped without an error.
        for (int attempt = 0; attempt < 10; attempt++)
        {
            try
            {
                act();
                return;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                Thread.Sleep(50);   // another window holds the clipboard: take it again in a moment
            }
        }
    }
}
