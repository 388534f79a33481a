using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GardeLia.Shell;

/// <summary>
/// The close-periods panel: pick the last month to close, then act only on the confirmation
/// the click itself produced. It redraws from the view model on every change, so the
/// confirmation can only say what a close right then would actually lock.
/// </summary>
internal static class PeriodCloseSurface
{
    /// <summary>The panel's tag, so the desk and tests find it in the tree.</summary>
    internal const string PanelTag = "period-close";

    internal static FrameworkElement Panel(PeriodCloseVm vm)
    {
        var host = Surfaces.SectionFrame(PanelTag);
        // The margin is set after SectionFrame returns, so it overrides whatever that frame sets.
        host.Margin = new Thickness(18, 0, 18, 12);
        Redraw();
        return host;

        // Every change rebuilds the whole child from the view model, so nothing on screen can
        // outlive the state it came from.
        void Redraw()
        {
            var scope = FocusManager.GetFocusScope(host);
            // Focus is captured before the old child is dropped and put back into the new one, so
            // keyboard users stay on the matching button after a redraw.
            var f = host.Child == null ? null : ButtonFocus.Capture(host.Child, scope);
            host.Child = Draw(vm, Redraw);
            f?.RestoreInto(host.Child, scope);
        }
    }

    static FrameworkElement Draw(PeriodCloseVm vm, System.Action redraw)
    {
        var panel = new StackPanel();
        panel.Children.Add(Surfaces.Heading(PeriodCloseVm.Title));

        // The whole state, in one sentence: which months are shut.
        var status = Surfaces.Line(vm.Status, Colors.Transparent);
        status.FontFamily = Surfaces.BodySemiBold;
        panel.Children.Add(status);
        panel.Children.Add(Surfaces.Line(PeriodCloseVm.Explainer, Colors.Transparent));

        var choices = vm.Choices;
        var pick = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        pick.Children.Add(new TextBlock
        {
            Text = PeriodCloseVm.PickLabel,
            FontFamily = Surfaces.Body,
            FontSize = 11,
            Foreground = Surfaces.InkSoftBrush,
        });
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 0) };
            var picker = Surfaces.Picker(260);
            picker.Margin = new Thickness(0, 0, 8, 0);
            AutomationProperties.SetName(picker, PeriodCloseVm.PickLabel); // The label above sits apart from the picker; name it for assistive tech.
            foreach (var e in choices)
                picker.Items.Add(vm.ChoiceText(e));
            // A pick that is no longer among the choices gives IndexOf -1, which leaves the picker
            // blank.
            picker.SelectedIndex = vm.Chosen is { } c ? choices.ToList().IndexOf(c) : -1;
            // The picker is who you are closing to; while a lock is asked the row waits.
            picker.IsEnabled = choices.Count > 0 && vm.Confirmation == null;
            // Changing the pick only sets Chosen and does not redraw; the confirmation is built
            // from Chosen only when Close is clicked.
            picker.SelectionChanged += (_, _) =>
            {
                // Guards against the -1 or out-of-range index the picker reports while its items
                // are being filled.
                if (picker.SelectedIndex >= 0 && picker.SelectedIndex < choices.Count)
                    vm.Chosen = choices[picker.SelectedIndex];
            };
            row.Children.Add(picker);

            var close = AppSurfaces.Button(PeriodCloseVm.CloseAction, false, () =>
            {
                vm.Ask();
                redraw();
            });
            // While a confirmation is showing, Close is disabled with the picker, so Lock or
            // Cancel must answer it first.
            close.IsEnabled = choices.Count > 0 && vm.Confirmation == null;
            row.Children.Add(close);
            pick.Children.Add(row);
        }
        if (choices.Count == 0)
            pick.Children.Add(Surfaces.Line("Every month that has ended is closed. The next one can close once it ends.", Colors.Transparent));
        panel.Children.Add(pick);

        // The question waits until the books say the close is safe, stated as the set of
        // months it would lock.
        if (vm.Confirmation is { } question)
        {
            var card = new Border
            {
                BorderBrush = Surfaces.RuleBrush,
                BorderThickness = new Thickness(1),
                Background = Surfaces.CardBrush,
                Padding = new Thickness(12),
                Margin = new Thickness(0, 10, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                MaxWidth = 720,
            };
            var body = new StackPanel();
            var questionLine = Surfaces.Line(question, Colors.Transparent);
            questionLine.FontFamily = Surfaces.BodySemiBold;
            body.Children.Add(questionLine);
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            // Lock asks the books again rather than trusting the question shown, so it only locks
            // what would close at that moment.
            var lockIt = AppSurfaces.Button(PeriodCloseVm.LockAction, true, () =>
            {
                vm.Lock();
                redraw();
            });
            lockIt.Margin = new Thickness(0, 0, 8, 0);
            actions.Children.Add(lockIt);
            // Cancel is wrapped as the safe answer, unlike Lock.
            actions.Children.Add(AppSurfaces.SafeAnswer(AppSurfaces.Button(PeriodCloseVm.CancelAction, false, () =>
            {
                vm.Cancel();
                redraw();
            })));
            body.Children.Add(actions);
            card.Child = body;
            panel.Children.Add(card);
        }

        // A refusal, or else a notice after a close: the two read differently, so closing a
        // month is never mistaken for nothing having happened.
        if (vm.Problem is { } problem)
        {
            var line = Surfaces.Refusal(problem);
            line.Margin = new Thickness(0, 8, 0, 0);
            panel.Children.Add(line);
        }
        else if (vm.Notice is { } notice)
        {
            var line = Surfaces.Line(notice, Colors.Transparent);
            line.FontFamily = Surfaces.BodySemiBold;
            line.Margin = new Thickness(0, 8, 0, 0);
            panel.Children.Add(line);
        }

        return panel;
    }
}
