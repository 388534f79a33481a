using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace GardeLia.Shell;

/// <summary>
/// Keyboard focus on a command Button, kept across a screen refresh. It stores three things:
/// the Button's label stem, which of the Buttons sharing that stem held focus, and up to six
/// distinct stems of the Buttons before it, nearest first.
/// </summary>
internal sealed record ButtonFocus(string Stem, int Occurrence, IReadOnlyList<string> Before)
{
    /// <summary>
    /// Captures the Button that holds focus when it lies within the subtree rooted at root.
    /// Keyboard.FocusedElement is tried first and the scope's focused element after it.
    /// </summary>
    internal static ButtonFocus? Capture(DependencyObject? root, DependencyObject scope)
    {
        if (root == null)
            return null;

        // A Button outside root, or one with no readable label, yields no capture, so RestoreInto
        // never sees an empty stem.
        if ((Keyboard.FocusedElement as ButtonBase ??
             FocusManager.GetFocusedElement(scope) as ButtonBase) is not { } focused ||
            !IsWithin(focused, root) ||
            StemOf(focused) is not { Length: > 0 } stem)
            return null;

        // One logical-tree walk serves both the occurrence count and the preceding stems, so both
        // use the same order.
        var buttons = Buttons(root).ToList();
        // A stem shown twice before the focused Button counts once, and the focused stem itself is
        // left out, so Before holds only fallbacks that differ from Stem.
        return new ButtonFocus(stem,
            Math.Max(0, buttons.Where(b => StemOf(b) == stem).ToList().IndexOf(focused)),
            buttons.Take(Math.Max(0, buttons.IndexOf(focused)))
                .Reverse()
                .Select(StemOf)
                .OfType<string>()
                .Where(s => s != stem)
                .Distinct()
                .Take(6)
                .ToList());
    }

    /// <summary>
    /// Returns focus into root after a refresh. The search runs in this order:
    /// the Button with the same stem and occurrence, then the first enabled Button matching one
    /// of the preceding stems. A disabled match gives way to the nearest enabled, focusable
    /// sibling in its panel. Focus is only moved while it is not already inside root.
    /// </summary>
    internal ButtonBase? RestoreInto(DependencyObject? root, DependencyObject scope)
    {
        if (root == null)
            return null;

        bool Outside(DependencyObject? focused) => focused == null || !IsWithin(focused, root);

        // The exact stem and occurrence wins even when that Button is disabled; only the fallback
        // stems must be enabled.
        var target = Buttons(root).Where(b => StemOf(b) == Stem).ElementAtOrDefault(Occurrence) ??
                     Before.Select(s => Buttons(root).FirstOrDefault(b => StemOf(b) == s && b.IsEnabled))
                         .FirstOrDefault(b => b != null);
        if (target == null)
            return null;

        if (!target.IsEnabled)
        {
            // Only a Button whose logical parent is a Panel can fall back to a sibling; any other
            // disabled match gives null.
            var siblings = LogicalTreeHelper.GetParent(target) is Panel trailing
                ? trailing.Children.OfType<ButtonBase>().ToList()
                : new List<ButtonBase>();
            var at = siblings.IndexOf(target);
            // With siblings in panel order, a disabled Button at index 2 with enabled ones at 0
            // and 4 ties on a gap of 2, and the stable sort keeps the one at 0.
            target = siblings.Select((b, i) => (b, Gap: Math.Abs(i - at)))
                         .Where(x => x.b.IsEnabled && x.b.Focusable)
                         .OrderBy(x => x.Gap)
                         .Select(x => x.b)
                         .FirstOrDefault();
            if (target == null)
                return null;
        }

        // Setting the scope's focused element first means the scope already points at the target
        // when its keyboard focus comes back later.
        if (Outside(FocusManager.GetFocusedElement(scope) as DependencyObject))
            FocusManager.SetFocusedElement(scope, target);

        var chosen = target;
        // Keyboard focus waits for Loaded priority so the refreshed Buttons are laid out; the
        // check runs again because the user may have moved focus meanwhile.
        chosen.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (chosen.IsVisible && Outside(Keyboard.FocusedElement as DependencyObject))
                chosen.Focus();
        });
        return chosen;
    }

    /// <summary>The shared name or label of a command Button, trailing count dropped.</summary>
    internal static string? StemOf(ButtonBase b)
    {
        var name = AutomationProperties.GetName(b);
        if (string.IsNullOrEmpty(name))
            name = b.Content as string ??
                   (b.Content as TextBlock)?.Text;
        // A count suffix such as "Post (1,204)" is stripped to "Post", so a Button whose count
        // changes still matches.
        return string.IsNullOrEmpty(name) ? null : System.Text.RegularExpressions.Regex.Replace(name, @"\s*\(\d[\d,]*\)$", "");
    }

    private static bool IsWithin(DependencyObject d, DependencyObject root)
    {
        // The logical parent is tried first and the visual parent after it, so elements inside
        // templates still reach root.
        for (var p = d; p != null; p = LogicalTreeHelper.GetParent(p) ??
                                       (p is Visual visual ? VisualTreeHelper.GetParent(visual) : null))
            if (p == root)
                return true;

        return false;
    }

    /// <summary>
    /// Every Button of the subtree rooted at root, read from the logical tree.
    /// </summary>
    private static IEnumerable<ButtonBase> Buttons(DependencyObject root)
    {
        // The walk does not enter a Button, so Buttons nested inside one are never listed.
        if (root is ButtonBase button)
            yield return button;
        else
            foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            foreach (var found in Buttons(child))
                yield return found;
    }
}
