/*
 * Builds the backup-restore settings panel as a view that is redrawn from BackupRestoreVm, not
 * edited in place. Panel creates one framed host and a local Redraw that replaces the host's whole
 * child with a new tree from Draw. Draw reads the view model's choices, chosen backup,
 * confirmation, password need, problem and notice. Each button handler calls a view-model method
 * and then the redraw callback. Picking a backup and pressing restore calls Ask; if that leaves
 * confirmation text, the picker and restore button are disabled and a card offers Restore or
 * Cancel.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GardeLia.Shell;

// The surface that restores a saved backup. It is a panel of the settings region like any other:
// Surfaces.SectionFrame frames it, and it redraws itself after each answer. Choosing a backup,
// asking to restore it and confirming hand the work to BackupRestoreVm.

internal static class BackupRestoreSurface
{
    internal const string PanelTag = "backup-restore";

    // The panel the region hosts when the sidebar's backup-restore entry is pressed.
    internal static FrameworkElement Panel(BackupRestoreVm vm)
    {
        var host = Surfaces.SectionFrame(PanelTag);
        host.Margin = new Thickness(18, 0, 18, 12);
        // Redraw is a local function, so Draw can take it as a callback and hand it to button
        // handlers, which then rebuild this host without holding a reference to it.
        void Redraw()
        {
            // The picker and its buttons live in the section host, which a redraw rebuilds, so
            // the focused button is recorded first and put back after.
            var scope = FocusManager.GetFocusScope(host);
            // On the first call host.Child is null, so nothing is captured and took stays null;
            // later calls capture before the old tree is thrown away.
            var took = host.Child == null ? null : ButtonFocus.Capture(host.Child, scope);
            host.Child = Draw(vm, Redraw);
            took?.RestoreInto(host.Child, scope);
        }

        // The first draw fills the host before it is returned; after that only button handlers
        // redraw it.
        Redraw();
        return host;
    }

    private static FrameworkElement Draw(BackupRestoreVm vm, Action redraw)
    {
        var panel = new StackPanel();
        panel.Children.Add(Surfaces.Heading("Restore from a backup"));
        panel.Children.Add(Surfaces.Line(
            "Restoring puts a backup in place of the books you have open. The books as they are now "
            + "are not deleted: they are kept in the same folder, named with \"replaced\" and "
            + "today's date and time, and Open another opens them. Anything entered since the "
            + "backup was taken is in that copy, not in the restored books.", Colors.Transparent));
        var choices = vm.Choices;
        var chosen = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        chosen.Children.Add(new TextBlock
        {
            Text = "Backup to restore",
            FontFamily = Surfaces.Body,
            FontSize = 11,
            Foreground = Surfaces.InkSoftBrush
        });
        var pick = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 0) };
        var picker = Surfaces.Picker(260);
        picker.Margin = new Thickness(0, 0, 8, 0);
        AutomationProperties.SetName(picker, "Backup to restore");
        foreach (var choice in choices) picker.Items.Add(vm.ChoiceText(choice));
        // FindIndex gives -1 when vm.Chosen matches no choice's Item1 or when there are no
        // choices, which leaves the picker with nothing selected. This runs before the
        // SelectionChanged handler is attached, so the initial selection does not write back to
        // the view model.
        picker.SelectedIndex = choices.ToList().FindIndex(c => c.Item1 == vm.Chosen);
        // While a confirmation is pending, the picker is disabled so the chosen backup stays fixed
        // while the card is shown.
        picker.IsEnabled = vm.Confirmation == null;
        picker.SelectionChanged += (_, _) =>
        {
            // Selecting only updates vm.Chosen and does not redraw. The bounds check skips the -1
            // index that a cleared selection reports.
            if (picker.SelectedIndex >= 0 && picker.SelectedIndex < choices.Count)
                vm.Chosen = choices[picker.SelectedIndex].Item1;
        };
        pick.Children.Add(picker);
        var restore = AppSurfaces.Button("Restore this backup", false, () =>
        {
            vm.Ask();
            redraw();
        });
        // Restore is disabled when there is nothing to restore or when a confirmation is already
        // showing.
        restore.IsEnabled = choices.Count > 0 && vm.Confirmation == null;
        pick.Children.Add(restore);
        chosen.Children.Add(pick);
        if (choices.Count == 0)
            chosen.Children.Add(Surfaces.Line(
                "There is no backup of these books yet. One is taken each time the books close, if Settings says so.",
                Colors.Transparent));
        // The password field shows only when the view model asks for it and no confirmation is
        // pending. While the card is up the field disappears, but vm.BackupPassword keeps what was
        // typed.
        if (vm.NeedsBackupPassword && vm.Confirmation == null)
        {
            var password = new StackPanel { Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            password.Children.Add(new TextBlock
            {
                Text = "This backup's password",
                FontFamily = Surfaces.Body,
                FontSize = 11,
                Foreground = Surfaces.InkSoftBrush,
                Margin = new Thickness(0, 0, 0, 3),
                HorizontalAlignment = HorizontalAlignment.Left
            });
            var box = Surfaces.Dressed(new PasswordBox
            {
                Width = 320,
                FontFamily = Surfaces.Body,
                FontSize = 12.5,
                Padding = new Thickness(6, 4, 6, 4),
                HorizontalAlignment = HorizontalAlignment.Left,
                BorderBrush = Surfaces.RuleBrush
            });
            AutomationProperties.SetName(box, "This backup's password");
            // Each redraw builds a new box, so it is refilled from the view model; a null password
            // shows as empty.
            box.Password = vm.BackupPassword ?? "";
            // Every change is copied into the view model at once, which is how the typed password
            // survives redraws.
            box.PasswordChanged += (_, _) => vm.BackupPassword = box.Password;
            password.Children.Add(PasswordReveal.Wrap(box, null));
            password.Children.Add(Surfaces.Hint("The password these books had when this backup was taken", 460));
            chosen.Children.Add(password);
        }

        panel.Children.Add(chosen);
        // A non-null Confirmation is the question text that Ask left pending, and the card shows
        // it as the prompt.
        if (vm.Confirmation is { } confirmation)
        {
            var card = new Border
            {
                BorderBrush = Surfaces.RuleBrush,
                BorderThickness = new Thickness(1),
                Background = Surfaces.CardBrush,
                Padding = new Thickness(12),
                Margin = new Thickness(0, 10, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                MaxWidth = 720
            };
            var body = new StackPanel();
            var question = Surfaces.Line(confirmation, Colors.Transparent);
            question.FontFamily = Surfaces.BodySemiBold;
            body.Children.Add(question);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            var yes = AppSurfaces.Button("Restore", true, () =>
            {
                vm.Restore();
                redraw();
            });
            yes.Margin = new Thickness(0, 0, 8, 0);
            buttons.Children.Add(yes);
            buttons.Children.Add(AppSurfaces.SafeAnswer(AppSurfaces.Button("Cancel", false, () =>
            {
                vm.Cancel();
                redraw();
            })));
            body.Children.Add(buttons);
            card.Child = body;
            panel.Children.Add(card);
        }

        // Problem wins over Notice: when both are set, only the problem is shown.
        if (vm.Problem is { } problem)
        {
            var refusal = Surfaces.Refusal(problem);
            refusal.Margin = new Thickness(0, 8, 0, 0);
            panel.Children.Add(refusal);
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
