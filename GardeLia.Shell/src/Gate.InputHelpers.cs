/*
 * Helpers that drive WPF views in checks without a real user: they find controls by their visible
 * label or automation name, raise click, key, text and mouse input directly, and wait on the
 * dispatcher so layout and bindings settle before results are read. Keyboard focus is the shared
 * state. Press(UIElement), or any other step that moves focus, must come before Press(Key),
 * Compose, Copy or Typed, because those act only on the focused element. A few members also build
 * lease fixtures or pick single records out of books and journals.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GardeLia.Banking;
using GardeLia.ContractScan;
using GardeLia.Kernel;
using GardeLia.RealEstate;

namespace GardeLia.Shell;

internal static partial class Gate
{










    /// <summary>
    /// Raising ClickEvent runs the Click handlers only; WPF executes a bound Command from OnClick,
    /// which this path skips, and IsEnabled is not checked.
    /// </summary>
    internal static void Click(ButtonBase b) => b.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

    /// <summary>Matched on the visible text, never by position or tab order.</summary>
    internal static Button Action(FrameworkElement root, string label)
        => VisualAll<Button>(root).FirstOrDefault(b => LabelOf(b) == label);

    internal static FrameworkElement Surface(FirstRunVm vm) => Measured(AppSurfaces.Wizard(vm));

    /// <summary>
    /// Returns null when no TextBox carries that automation name; the first match wins if several
    /// do.
    /// </summary>
    internal static TextBox Find(DependencyObject root, string name)
        => Descendants<TextBox>(root).FirstOrDefault(b => AutomationProperties.GetName(b) == name);

    internal static ComboBox Combo(DependencyObject root, string name)
        => Descendants<ComboBox>(root).FirstOrDefault(c => AutomationProperties.GetName(c) == name);





    /// <summary>
    /// Single throws unless exactly one line uses account code 2300.
    /// </summary>
    internal static LineDraft CostLeg(JournalDraft j)
        => j.Lines.Single(l => l.AccountCode == "2300");

    internal static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

    /// <summary>
    /// Falls back to an empty list when the box has no list or its ItemsSource is not an
    /// IReadOnlyList of LookupItem.
    /// </summary>
    internal static IReadOnlyList<LookupItem> Items(TextBox box) => Pickers.ListOf(box)?.ItemsSource as IReadOnlyList<LookupItem> ?? [];

    /// <summary>
    /// Passes only if CanSave is false and at least one single message contains every fragment in
    /// mustSay, matched by ordinal comparison. With no fragments, any message at all passes. On
    /// failure, all messages are reported joined by " | ".
    /// </summary>
    internal static void Refused(string what, Func<LeaseEntryVm> make, params string[] mustSay)
    {
        var vm = make();
        var said = vm.Problems().Select(p => p.Message).ToList();
        Check("refused: " + what + ", saying the fix",
            !vm.CanSave && said.Any(m => mustSay.All(s => m.Contains(s, StringComparison.Ordinal))),
            string.Join(" | ", said));
    }





    internal static void Tap(ButtonBase b) => b.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

    /// <summary>
    /// LastOrDefault picks the final match when several buttons share this label.
    /// </summary>
    internal static Button RunButton(FrameworkElement root)
        => VisualAll<Button>(root).LastOrDefault(b => LabelOf(b) == "Run lease accounting");





    /// <summary>
    /// Invoke blocks until this empty action runs at ApplicationIdle priority, so queued work at
    /// higher priorities, such as layout, rendering and binding, has finished first.
    /// </summary>
    internal static void Flush() => Dispatcher.CurrentDispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);

    internal static TextBox Typed()
    {
        // Focus changes queued by earlier input are applied before the focused element is read.
        Flush();
        return Keyboard.FocusedElement as TextBox;
    }

    internal static void Press(Key key)
    {
        var input = Keyboard.FocusedElement as Visual;
        var source = input is null ? null : PresentationSource.FromVisual(input);
        // Without a focused visual connected to a presentation source, the key is silently
        // dropped.
        if (source is null) return;
        // Down and up go through the input manager as preview events, with a timestamp of zero.
        InputManager.Current.ProcessInput(new KeyEventArgs(Keyboard.PrimaryDevice, source, 0, key)
        { RoutedEvent = Keyboard.PreviewKeyDownEvent });
        InputManager.Current.ProcessInput(new KeyEventArgs(Keyboard.PrimaryDevice, source, 0, key)
        { RoutedEvent = Keyboard.PreviewKeyUpEvent });
        Flush();
    }

    internal static void Compose(string text)
    {
        var focused = Keyboard.FocusedElement;
        // With nothing focused, the text is dropped.
        if (focused is null) return;
        TextCompositionManager.StartComposition(
            new TextComposition(InputManager.Current, focused, text));
        Flush();
    }

    internal static string Copy()
    {
        // Clearing first means an old clipboard value can't pass for the result when nothing is
        // focused or Copy does nothing.
        ClipboardWrite(() => System.Windows.Clipboard.Clear());
        if (Keyboard.FocusedElement is IInputElement focused)
            ApplicationCommands.Copy.Execute(null, focused);
        Flush();
        return ClipboardRead();
    }

    internal static void Press(UIElement on)
    {
        // Replays a left click in order: preview down, down, focus, preview up, up.
        on.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
        { RoutedEvent = Mouse.PreviewMouseDownEvent });
        on.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
        { RoutedEvent = Mouse.MouseDownEvent });
        // Focus is only set when it is not already inside the element, so a focused child keeps
        // it.
        if (!on.IsKeyboardFocusWithin) on.Focus();
        on.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
        { RoutedEvent = Mouse.PreviewMouseUpEvent });
        on.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
        { RoutedEvent = Mouse.MouseUpEvent });
        // Releases any capture a mouse-down handler took.
        Mouse.Capture(null);
        Flush();
    }

    internal static string NameOf(TextBox b) => b is null ? "none" : AutomationProperties.GetName(b);

    /// <summary>
    /// True only when non-empty text is wholly selected, e.g. "12" at 0+2; empty text gives false.
    /// </summary>
    internal static bool Covered(TextBox b)
        => b is not null && b.Text.Length > 0 && b.SelectionStart == 0 && b.SelectionLength == b.Text.Length;

    /// <summary>
    /// Produces text such as "12" selected 0+2, or "no box" for null.
    /// </summary>
    internal static string Desc(TextBox b) => b is null ? "no box" : $"\"{b.Text}\" selected {b.SelectionStart}+{b.SelectionLength}";



    /// <summary>The column this cell button was generated for.</summary>
    internal static string Header(Button m)
        => ((m.TemplatedParent as DataGridCell)?.Column)?.Header as string ?? "";





    internal static void ClickIfAny(Button b) => b?.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

    internal static void Tick(CheckBox box)
    {
        if (box is null) return;
        // Goes through the automation toggle pattern, as an accessibility client would. Each call
        // advances the check state once.
        if (new CheckBoxAutomationPeer(box).GetPattern(PatternInterface.Toggle) is not IToggleProvider toggle) return;
        toggle.Toggle();
    }



    internal static void Activate(ButtonBase b) => b.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));











    internal static Button Command(FrameworkElement root, string label)
        => VisualAll<Button>(root).FirstOrDefault(b => LabelOf(b) == label);

    /// <summary>
    /// Drops every line containing the marker. Splitting on '\n' leaves any '\r' on the kept lines.
    /// </summary>
    internal static string NoTimestamp(string s)
        => string.Join("\n", s.Split('\n').Where(l => !l.Contains("FAFv1.0.0")));

    internal static Button Invoice(FrameworkElement root, string label)
        => VisualAll<Button>(root).FirstOrDefault(b => LabelOf(b) == label);

    internal static TextBox Field(FrameworkElement root, string label)
        => VisualAll<TextBox>(root).FirstOrDefault(t => AutomationProperties.GetName(t) == label);





    internal static void Push(ButtonBase b) => b.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

    internal static Button Pick(FrameworkElement root, string label)
        => VisualAll<Button>(root).FirstOrDefault(b => LabelOf(b) == label);

    /// <summary>
    /// Starts on 2025-01-01 with two 12-month rent segments: the first at ScaleRows major units,
    /// the second at 12,000.
    /// </summary>
    internal static Lease Plan(string id) => new(id, "E1", "P-TOWER", "Tenant " + id, LeaseType.CommercialStandard,
        new DateOnly(2025, 1, 1),
        [new RentSegment(12, Fils.FromMajor(ScaleRows)), new RentSegment(12, Fils.FromMajor(12_000))]);

    internal static Button Choose(FrameworkElement root, string label)
        => VisualAll<Button>(root).FirstOrDefault(b => LabelOf(b) == label);

    internal static Button Labelled(FrameworkElement root, string label)
        => VisualAll<Button>(root).FirstOrDefault(b => LabelOf(b) == label);

    internal static Button Titled(FrameworkElement root, string label)
        => VisualAll<Button>(root).FirstOrDefault(b => LabelOf(b) == label);

    /// <summary>
    /// Throws unless exactly one entity has this id.
    /// </summary>
    internal static GardeLia.Kernel.Entity EntityOf(GardeLia.Kernel.BooksFile books, string id)
        => books.GetEntities().Single(e => e.Id == id);

    /// <summary>
    /// Counts only rates whose tax code is exactly "SR".
    /// </summary>
    internal static int StandardRates(GardeLia.Kernel.BooksFile books, string id)
        => books.GetTaxRates(id).Count(r => r.TaxCode == "SR");
}
