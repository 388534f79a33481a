using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using Key = System.Windows.Input.Key;

namespace GardeLia.Shell;

// Spreadsheet keys for a DataGrid's edit box, and date columns whose cells carry a calendar mark.
internal static class SpreadsheetGrid
{
    // Per grid: whether the arrows belong to the text, and what the cell held when editing began.
    private static readonly ConditionalWeakTable<DataGrid, State> States = [];

    private sealed class State
    {
        // Set when the edit was entered with F2 or the mouse: the arrows then move the caret
        // instead of leaving the cell.
        public bool InText;
        public string Original = "";
    }

    private static readonly DependencyProperty DateColumnProperty =
        DependencyProperty.RegisterAttached(
            "SpreadsheetDateColumn", typeof(bool), typeof(SpreadsheetGrid),
            new(false));

    internal static bool InText(DataGrid grid) =>
        States.TryGetValue(grid, out var s) && s.InText;

    internal static void Attach(DataGrid grid, Action<int, int>? moveTo = null)
    {
        // GetValue reuses one State per grid, so the handlers added below share it; each call adds
        // another set of handlers.
        var s = States.GetValue(grid, _ => new State());

        // Original is empty when the cell's display content is not a TextBlock, so Escape then
        // empties the box.
        grid.BeginningEdit += (_, e) =>
            s.Original = e.Column.GetCellContent(e.Row) is TextBlock t ? t.Text : "";

        // An edit begun with F2 or a click hands the arrows to the text; F2 also puts the
        // caret at the end.
        grid.PreparingCellForEdit += (_, e) =>
        {
            var byF2 = e.EditingEventArgs is KeyEventArgs key && key.Key == Key.F2;
            // An edit begun by typing leaves InText false, so arrows commit and move on at once.
            s.InText = byF2 || e.EditingEventArgs is MouseButtonEventArgs;
            if (byF2 && e.EditingElement is TextBox box)
                box.Select(box.Text.Length, 0);
        };

        // An open calendar keeps the cell in edit.
        grid.CellEditEnding += (_, e) =>
        {
            // Cancelling here stops the commit a focus move into the calendar would otherwise
            // cause.
            if (e.EditingElement is TextBox text && Pickers.IsCalendarOpen(text))
                e.Cancel = true;
        };

        // A click inside the edit box hands the arrows to the text.
        grid.PreviewMouseLeftButtonDown += (_, e) =>
        {
            var box = Editing(grid);
            // Within walks the visual and logical trees, so clicks on parts inside the box's
            // template count too.
            if (box is not null && e.OriginalSource is DependencyObject source && Within(source, box))
                s.InText = true;
        };

        grid.PreviewKeyDown += (_, e) =>
        {
            // Alt makes the press a system key, so Alt+Down arrives as SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            var keys = Keyboard.Modifiers;

            // Alt+Down and F4 open the calendar of a date cell that is not being edited.
            var calendarKey = key == Key.Down && keys == ModifierKeys.Alt
                           || key == Key.F4 && keys == ModifierKeys.None;

            var box = Editing(grid);
            if (box is null)
            {
                // Outside an edit only the calendar keys are looked at; every other key goes to
                // the grid unchanged.
                if (!calendarKey) return;

                var current = grid.CurrentCell;
                if (current.Column is not { } on || !IsDateColumn(on)) return;
                // CellOf gives null when the row has no container, so a current cell scrolled out
                // of view does not open.
                if (CellOf(grid, grid.CurrentCell) is not { } on_cell) return;

                OpenDateCell(grid, on_cell);
                e.Handled = true;
                return;
            }

            // While a list or calendar is open its keys are its own; chords are left alone.
            if (Pickers.IsListOpen(box) || Pickers.IsCalendarOpen(box) || keys != ModifierKeys.None) return;

            switch (key)
            {
                // When the text still equals the original, Escape falls through and is not handled
                // here, so the grid's own Escape handling applies.
                case Key.Escape when box.Text != s.Original:
                    // Escape puts back what the cell held when editing began and stays in the cell.
                    box.Text = s.Original;
                    box.SelectAll();
                    // After Escape the arrows go back to leaving the cell, as for an edit entered
                    // by typing.
                    s.InText = false;
                    e.Handled = true;
                    return;

                case Key.Up or Key.Down or Key.Left or Key.Right:
                    if (s.InText)
                    {
                        // In the text, Left and Right move the caret; Up and Down do nothing.
                        if (key is Key.Up or Key.Down) e.Handled = true;
                        return;
                    }
                    e.Handled = true;
                    Move(grid, s, key, moveTo);
                    return;

                case Key.F2: // hands the arrows to the text
                    s.InText = true;
                    box.Select(box.Text.Length, 0);
                    e.Handled = true;
                    return;
            }
        };
    }

    private static void Move(
        DataGrid grid, State s, Key key, Action<int, int>? moveTo)
    {
        if (grid.CurrentCell.Column is not { } column || grid.CurrentCell.Item is not { } item) return;
        var from = grid.Items.IndexOf(item);
        var at = grid.Columns.IndexOf(column);
        if (from < 0 || at < 0) return;

        var to = from;
        var across = at;
        switch (key)
        {
            case Key.Up: to = from - 1; break;
            case Key.Down: to = from + 1; break;
            case Key.Left: across = Typeable(grid, at, -1); break;
            case Key.Right: across = Typeable(grid, at, +1); break;
        }
        // Up on the first row or Down on the last goes nowhere, as does Left or Right with no
        // editable column on that side (Typeable gives -1); the edit then stays open.
        if (to < 0 || to >= grid.Items.Count || across < 0 || (to == from && across == at)) return;

        // The row is committed before moving, so the new cell's edit starts on a committed row;
        // InText is cleared so the arrows drive the grid again in the next cell.
        grid.CommitEdit(DataGridEditingUnit.Row, true);
        s.InText = false;

        // A caller-supplied moveTo takes over placing the caret, with the target row index and
        // column index; the grid's own selection and BeginEdit are then skipped.
        if (moveTo is not null)
        {
            moveTo(to, across);
            return;
        }

        var next = new DataGridCellInfo(grid.Items[to]!, grid.Columns[across]);
        grid.CurrentCell = next;
        grid.SelectedCells.Clear();
        grid.SelectedCells.Add(next);
        grid.ScrollIntoView(next.Item, next.Column);
        grid.BeginEdit();
    }

    // Sideways moves skip read-only columns.
    private static int Typeable(DataGrid grid, int from, int step)
    {
        // Starts one column past the current one and walks in the step's direction; the current
        // column is never returned.
        for (var i = from + step; i >= 0 && i < grid.Columns.Count; i += step)
            if (!grid.Columns[i].IsReadOnly) return i;
        return -1;
    }

    // The edit box this grid is editing: the keyboard's focused element if it is inside the
    // grid, else the focused element of the grid's focus scope.
    internal static TextBox? Editing(DataGrid grid)
    {
        // The keyboard focus is tried first; the focus scope's focused element covers the case
        // where keyboard focus has moved to, say, an open popup.
        if (Keyboard.FocusedElement is TextBox focused && Within(focused, grid)) return focused;

        return FocusManager.GetFocusedElement(FocusManager.GetFocusScope(grid)) is TextBox box && Within(box, grid)
            ? box
            : null;
    }

    private static bool Within(DependencyObject? d, DependencyObject root)
    {
        // Visual parents are preferred; a visual with no visual parent, or a non-visual element,
        // falls back to the logical parent, so content in popups still reaches the grid.
        for (var c = d; c is not null; c = c is Visual or Visual3D
            ? VisualTreeHelper.GetParent(c) ?? LogicalTreeHelper.GetParent(c)
            : LogicalTreeHelper.GetParent(c))
            if (ReferenceEquals(c, root)) return true;
        return false;
    }

    // --- date columns ---------------------------------------------------------------

    internal static bool IsDateColumn(DataGridColumn column) =>
        column.GetValue(DateColumnProperty) is true;

    /// <summary>
    /// Marks the column as a date column and gives its cells the grid's cell style with the
    /// template swapped for one that carries the calendar mark.
    /// </summary>
    internal static void DateColumn(DataGridColumn column)
    {
        column.SetValue(DateColumnProperty, true);

        // The style is the grid's shared cell style; its own Template setter is removed first so
        // only the date template applies.
        var style = Surfaces.GridCellStyle(editing: true, dates: true);
        var setter = style.Setters.OfType<Setter>().FirstOrDefault(s => s.Property == Control.TemplateProperty);
        if (setter is not null) style.Setters.Remove(setter);
        style.Setters.Add(new Setter(Control.TemplateProperty, DateCellTemplate()));

        column.CellStyle = style;
    }

    // The cell's content with room kept at the right, and the mark laid over that edge.
    private static ControlTemplate DateCellTemplate()
    {
        var cell = new ControlTemplate(typeof(DataGridCell));

        var grid = new FrameworkElementFactory(typeof(Grid));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(UIElement.SnapsToDevicePixelsProperty, true);

        var text = new FrameworkElementFactory(typeof(ContentPresenter));
        text.SetValue(FrameworkElement.VerticalAlignmentProperty,
            new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
        // The 20 right margin keeps text from running under the 24-wide mark, which also has a 1
        // right margin.
        text.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 20, 0));
        text.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
        border.AppendChild(text);

        grid.AppendChild(border);
        // Added after the border, so the mark draws on top of the cell's content.
        grid.AppendChild(new FrameworkElementFactory(typeof(CellCalendarMark)));

        cell.VisualTree = grid;
        return cell;
    }

    /// <summary>
    /// The calendar mark at the right edge of a date cell: a button whose click opens the
    /// cell's calendar, named for screen readers.
    /// </summary>
    internal sealed class CellCalendarMark : Button
    {
        public CellCalendarMark()
        {
            Width = 24;
            HorizontalAlignment = HorizontalAlignment.Right;
            VerticalAlignment = VerticalAlignment.Stretch;
            Margin = new(0, 1, 1, 1);
            // Not focusable and not a tab stop, so a click leaves keyboard focus where it was.
            Focusable = false;
            IsTabStop = false;
            Cursor = Cursors.Hand;
            Template = Pickers.MarkTemplate();

            // The column's header is added to the name once the mark is in its cell.
            ToolTip = "Open the calendar";
            SetValue(Pickers.MarkProperty, true);
            SetValue(Surfaces.ProductControlProperty, true);
            AutomationProperties.SetName(this, "Open the calendar");

            // A small outlined calendar.
            var calendar = new Path
            {
                Data = Geometry.Parse(
                    "M 0.5,2 H 11.5 V 11.5 H 0.5 Z M 0.5,5 H 11.5 " +
                    "M 3.5,0.5 V 3 M 8.5,0.5 V 3"),
                Stroke = Surfaces.InkSoftBrush,
                StrokeThickness = 1.2,
                SnapsToDevicePixels = true,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Content = calendar;

            // The grid is found by walking up from the cell the mark is templated into.
            Click += (_, e) =>
            {
                if (TemplatedParent is not DataGridCell cell) return;
                for (System.Windows.DependencyObject? p = cell;
                     p is not null;
                     p = System.Windows.Media.VisualTreeHelper.GetParent(p))
                    if (p is DataGrid g)
                    {
                        OpenDateCell(g, cell);
                        break;
                    }
                // Handled even when no grid was found, so the click never goes on to the cell.
                e.Handled = true;
            };
        }

        protected override void OnVisualParentChanged(DependencyObject oldParent)
        {
            base.OnVisualParentChanged(oldParent);
            // Runs as the mark is placed in its cell; a header that is not a non-empty string
            // keeps the plain name.
            if (TemplatedParent is DataGridCell cell && cell.Column is { } col
                && col.Header is string header && header.Length > 0)
                AutomationProperties.SetName(this, "Open the calendar: " + header);
        }
    }

    /// <summary>Puts the cell into edit if it is not, and opens the calendar of its edit box;
    /// used by Alt+Down, F4 and the mark.</summary>
    internal static bool OpenDateCell(DataGrid grid, DataGridCell cell)
    {
        if (!cell.IsEditing)
        {
            // DataContext is the row's item, so this names the same cell the grid will put into
            // edit.
            var target = new DataGridCellInfo(cell.DataContext, cell.Column);
            grid.CurrentCell = target;
            grid.SelectedCells.Clear();
            grid.SelectedCells.Add(target);
            grid.BeginEdit();
            // So that the edit box exists before it is looked for.
            grid.UpdateLayout();
        }

        // Content is read after the layout pass; false when the cell's content is not a TextBox or
        // the calendar did not open.
        return cell.Content is TextBox box && Pickers.OpenCalendarIn(box);
    }

    internal static DataGridCell? CellOf(DataGrid grid, DataGridCellInfo info)
    {
        if (info.Column is null) return null;
        // Null when the row is virtualised away or the column gives no cell content.
        return grid.ItemContainerGenerator.ContainerFromItem(info.Item) is not DataGridRow row
            ? null
            : info.Column.GetCellContent(row)?.Parent as DataGridCell;
    }
}
