namespace GardeLia.Shell;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

/// <summary>
/// Keeps the focused field, its caret and selection, and whether its list is open
/// across a rebuild of the screen holding it.
/// </summary>
/// <remarks>
/// A field is found again by its automation name and by how many fields of that
/// name come before it.
/// </remarks>
internal sealed record FieldFocus(string Name, int Occurrence, int Caret, int SelectionLength, bool ListOpen)
{
    /// <summary>Records which field under root has focus, where its caret is and whether its list is open.</summary>
    /// <remarks>
    /// Walks the logical tree, and the visual one where template parts have no logical parent.
    /// </remarks>
    internal static FieldFocus? Capture(DependencyObject? root, DependencyObject scope)
    {
        if (root is null) return null;
        // Keyboard focus is tried first; when the window lacks it, the focus remembered by scope
        // is used instead.
        TextBox? focused = Keyboard.FocusedElement as TextBox ?? FocusManager.GetFocusedElement(scope) as TextBox;
        if (focused is null || !IsWithin(focused, root)) return null;
        string name = AutomationProperties.GetName(focused);
        // A box with no automation name cannot be found again after the rebuild, so nothing is
        // captured.
        if (string.IsNullOrEmpty(name)) return null;
        List<TextBox> called = Boxes(root).Where(b => AutomationProperties.GetName(b) == name).ToList();
        // The focused box is always among the boxes named like it, so IndexOf is not -1 in
        // practice; Max keeps the index at zero or above all the same.
        return new(name, Math.Max(0, called.IndexOf(focused)), focused.CaretIndex, focused.SelectionLength, Pickers.IsListOpen(focused));
    }

    /// <summary>Puts the field back and reopens the list over the rebuilt screen.</summary>
    /// <remarks>
    /// Returns null when the rebuilt screen has no such field, or the field cannot take
    /// input. The selection is clamped to the text the field now holds.
    /// </remarks>
    internal TextBox? RestoreInto(DependencyObject? root, DependencyObject scope)
    {
        if (root is null) return null;
        // Occurrence picks among same-named boxes in walk order, the same order Capture
        // counted them in.
        TextBox? box = Boxes(root).Where(b => AutomationProperties.GetName(b) == Name).ElementAtOrDefault(Occurrence);
        if (box is null || !box.IsEnabled || box.IsReadOnly) return null;
        // Once immediately, and again once layout has run, in case a relayout
        // cleared the first one.
        void Select()
        {
            int caret = Math.Min(Caret, box.Text.Length);
            // The selection length is clamped to what is left after the caret, so Select never
            // runs past the end of a shorter text.
            box.Select(caret, Math.Min(SelectionLength, box.Text.Length - caret));
        }
        Select();
        // Quiet keeps the focus change from acting as a user-made focus, so the restored selection
        // is not overwritten.
        using (FocusSelect.Quiet()) FocusManager.SetFocusedElement(scope, box);
        if (ListOpen) Pickers.ShowFor(box);
        box.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            // A box hidden by the time layout has run is left unfocused.
            if (!box.IsVisible) return;
            using (FocusSelect.Quiet()) box.Focus();
            Select();
        }));
        return box;
    }

    static bool IsWithin(DependencyObject d, DependencyObject root)
    {
        // The logical parent is tried first and the visual one only when there is none, so boxes
        // inside templates still count as within root.
        for (DependencyObject? p = d; p is not null; p = LogicalTreeHelper.GetParent(p) ?? (p is Visual ? VisualTreeHelper.GetParent(p) : null))
            if (ReferenceEquals(p, root)) return true;
        return false;
    }

    static IEnumerable<TextBox> Boxes(DependencyObject root)
    {
        // The walk does not go below a TextBox, so its template parts are never counted as extra
        // fields.
        if (root is TextBox tb) { yield return tb; yield break; }
        foreach (DependencyObject child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            foreach (TextBox box in Boxes(child)) yield return box;
        // Visual children with no logical parent come from templates and are reached only here.
        if (root is Visual)
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                if (LogicalTreeHelper.GetParent(child) is null)
                    foreach (TextBox box in Boxes(child)) yield return box;
            }
    }
}
