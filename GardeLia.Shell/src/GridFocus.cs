using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace GardeLia.Shell;

/// <summary>
/// The DataGrid that held focus, kept across a screen refresh. It stores the grid's position
/// among the grids of the screen and its current row and column.
/// </summary>
internal sealed record GridFocus(int Grid, int Row, int Column)
{
    /// <summary>
    /// The grid that holds focus, with its index among the grids in tree order. Returns null
    /// when no grid holds focus. DataGrid.CurrentCell is the row and column a cursor key would
    /// act on.
    /// </summary>
    internal static GridFocus? Capture(DependencyObject? root, DependencyObject scope)
    {
        if (root == null)
            return null;

        // Any focused element counts, since focus usually sits on a cell or an editor inside the
        // grid, not on the grid itself.
        if ((Keyboard.FocusedElement ??
             FocusManager.GetFocusedElement(scope)) is not DependencyObject focused)
            return null;

        var grids = Grids(root).ToList();
        for (var i = 0; i < grids.Count; i++)
            if (grids[i] is { CurrentItem: { } } g && focused is Visual && g.IsAncestorOf(focused) && g.CurrentColumn is { } c)
                return new GridFocus(i, g.Items.IndexOf(g.CurrentItem), g.Columns.IndexOf(c));

        return null;
    }

    /// <summary>
    /// Restores the current cell of the recorded grid. Once layout has run, the cell is
    /// scrolled into view and focused, unless focus is already inside root. ScrollIntoView
    /// brings an off-screen row of the virtualised grid into being.
    /// </summary>
    internal void RestoreInto(DependencyObject? root, DependencyObject scope)
    {
        if (root == null)
            return;

        // The grid is found by index in tree order, so adding or removing a grid above it on the
        // screen moves the match to another grid.
        if (Grids(root).ElementAtOrDefault(Grid) is not { } grid)
            return;

        // Rows or columns may have shrunk since capture; an index that is now out of range leaves
        // the grid untouched.
        if (Row < 0 || Row >= grid.Items.Count || Column < 0 || Column >= grid.Columns.Count)
            return;

        var column = grid.Columns[Column];
        var item = grid.Items[Row];
        // CurrentCell is set at once even when focus is not moved later, so cursor keys act on the
        // restored cell.
        grid.CurrentCell = new DataGridCellInfo(item, column);
        grid.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (!grid.IsVisible ||
                Keyboard.FocusedElement is Visual at &&
                (root as Visual)?.IsAncestorOf(at) == true)
                return;

            grid.ScrollIntoView(item, column);
            // UpdateLayout makes the scrolled-in row's cell containers exist before CellOf looks
            // for the cell.
            grid.UpdateLayout();
            SpreadsheetGrid.CellOf(grid, grid.CurrentCell)?.Focus();
        });
    }

    /// <summary>
    /// Every DataGrid of the subtree rooted at root, read from the logical tree.
    /// </summary>
    private static IEnumerable<DataGrid> Grids(DependencyObject root)
    {
        if (root is DataGrid grid)
            yield return grid;
        else
            foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            foreach (var found in Grids(child))
                yield return found;
    }
}
