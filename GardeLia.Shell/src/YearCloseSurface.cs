/*
 * Builds the WPF panel for closing a financial year, reading all its state from a YearCloseVm.
 * Panel wraps a local Draw routine that swaps the framed host's child for a fresh DrawPanel
 * result. Every button runs its view-model action and then that routine. DrawPanel stacks the
 * year-end picker and Close button, then a Post/Cancel box while a confirmation is pending, then
 * either the problem or the notice.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace GardeLia.Shell;

/// <summary>
/// The year-end close surface, drawn beneath Year End's period-close panel.
/// WPF UI only; the logic is YearCloseVm.
/// </summary>
internal static class YearCloseSurface
{
    /// <summary>
    /// Passed to Surfaces.SectionFrame when the host is made, so every panel drawn here carries the
    /// same tag.
    /// </summary>
    internal const string PanelTag = "year-close";

    internal static FrameworkElement Panel(YearCloseVm vm)
    {
        // The posting moment is the only state here, so the draw rebuilds the whole
        // panel (title included) rather than patching it; keyboard focus is put back,
        // because the button that posted has been replaced.
        var host = Surfaces.SectionFrame(PanelTag);
        host.Margin = new Thickness(18, 0, 18, 12);
        void Draw()
        {
            var scope = FocusManager.GetFocusScope(host);
            // On the first draw the host has no child yet, so there is no focus to capture or
            // restore.
            var kept = host.Child is null ? null : ButtonFocus.Capture(host.Child, scope);
            host.Child = DrawPanel(vm, Draw);
            kept?.RestoreInto(host.Child, scope);
        }
        Draw();
        return host;
    }

    private static FrameworkElement DrawPanel(YearCloseVm vm, Action redraw)
    {
        var stack = new StackPanel();
        stack.Children.Add(Surfaces.Heading(YearCloseVm.Title));
        stack.Children.Add(Surfaces.Line(YearCloseVm.Explainer));
        var choices = vm.Choices;

        var row = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        row.Children.Add(new TextBlock { Text = YearCloseVm.PickLabel, FontFamily = Surfaces.Body, FontSize = 11, Foreground = Surfaces.InkSoftBrush });
        var rowButtons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 0) };
        var picker = Surfaces.Picker(260);
        picker.Margin = new Thickness(0, 0, 8, 0);
        AutomationProperties.SetName(picker, "Close the year ending");
        foreach (var c in choices) picker.Items.Add(vm.ChoiceText(c));
        // If Chosen is not among the listed month ends, IndexOf gives -1 and the picker starts
        // with nothing selected.
        picker.SelectedIndex = vm.Chosen is { } sel ? choices.ToList().IndexOf(sel) : -1;
        // The picker and Close stay disabled while a confirmation is showing, so the chosen year
        // cannot change between Ask and Post.
        picker.IsEnabled = choices.Count > 0 && vm.Confirmation is null;
        picker.SelectionChanged += (_, _) =>
        {
            // Guards against a -1 index from a cleared selection. Changing the pick only updates
            // Chosen; nothing is redrawn until a button is pressed.
            if (picker.SelectedIndex >= 0 && picker.SelectedIndex < choices.Count)
                vm.Chosen = choices[picker.SelectedIndex];
        };
        rowButtons.Children.Add(picker);
        var close = AppSurfaces.Button(YearCloseVm.CloseAction, primary: false, () => { vm.Ask(); redraw(); });
        close.IsEnabled = choices.Count > 0 && vm.Confirmation is null;
        rowButtons.Children.Add(close);
        row.Children.Add(rowButtons);
        // With no month ends to offer, the view model's reason shows under the disabled row.
        if (choices.Count == 0) row.Children.Add(Surfaces.Line(vm.NothingToChoose ?? ""));
        stack.Children.Add(row);

        if (vm.Confirmation is { } confirm)
        {
            var box = new Border
            {
                BorderBrush = Surfaces.RuleBrush,
                BorderThickness = new Thickness(1),
                Background = Surfaces.CardBrush,
                Padding = new Thickness(12),
                Margin = new Thickness(0, 10, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                MaxWidth = 720,
            };
            var inner = new StackPanel();
            var text = Surfaces.Line(confirm);
            text.FontFamily = Surfaces.BodySemiBold;
            inner.Children.Add(text);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            // Post rebuilds the draft inside the view model, so a refusal raised there appears as
            // the problem after the redraw.
            var post = AppSurfaces.Button(YearCloseVm.PostAction, primary: true, () => { vm.Post(); redraw(); });
            post.Margin = new Thickness(0, 0, 8, 0);
            buttons.Children.Add(post);
            buttons.Children.Add(AppSurfaces.SafeAnswer(AppSurfaces.Button(YearCloseVm.CancelAction, primary: false,
                () => { vm.Cancel(); redraw(); })));
            inner.Children.Add(buttons);
            box.Child = inner;
            stack.Children.Add(box);
        }

        // Problem wins over Notice: at most one of the two is shown, with Problem checked first.
        if (vm.Problem is { } problem)
        {
            var warn = Surfaces.Refusal(problem);
            warn.Margin = new Thickness(0, 8, 0, 0);
            stack.Children.Add(warn);
        }
        else if (vm.Notice is { } notice)
        {
            var note = Surfaces.Line(notice);
            note.FontFamily = Surfaces.BodySemiBold;
            note.Margin = new Thickness(0, 8, 0, 0);
            stack.Children.Add(note);
        }
        return stack;
    }
}
