/*
 * Builds two lease-tab surfaces from view models and callbacks supplied by the caller.
 * ChargeCodePanel always constructs the charge-code list first: a note, a grid, a protection line
 * and add/edit/delete buttons. When the view model holds a code being edited, it pulls those
 * controls back out and lays down the edit page instead; otherwise it may add a kept note or a
 * refusal. CatchUpPanel shows a date box whose text feeds describe on every change and run on the
 * button, and writes any returned message into a status line. Neither panel keeps state of its own
 * beyond closures over the controls it made.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Automation;
using GardeLia.Kernel;
using GardeLia.RealEstate;

using static GardeLia.Shell.Surfaces;

namespace GardeLia.Shell;

/// <summary>The lease tab's charge-code page, with the list and the edit page it becomes, and the lease accounting run.</summary>
internal static partial class LeaseSurfaces
{
    /// <param name="problems">Problems found in the code being edited; the first is shown.</param>
    /// <param name="warnings">Warnings shown on the edit page above its message.</param>
    internal static FrameworkElement ChargeCodePanel(ChargeCodesVm vm, Action<string> onEdit, Action onNew, Action<string> onDelete, Func<bool> onSave, Action onCancel,
        IReadOnlyList<string> problems, IReadOnlyList<string> warnings, Action onChanged, Lookups? lookups = null)
    {
        var stack = Panel(new(18, 0, 18, 18));
        stack.Children.Add(Surfaces.TabHeading(ChargeCodesTitle));
        var list = Surfaces.Line(vm.Note, Colors.Transparent);
        stack.Children.Add(list);
        // The Arabic column is spread in only when vm.ArabicNames is set; otherwise the empty
        // array adds nothing, and every later column sits one position earlier.
        var grid = Surfaces.Grid(vm.Rows,
            [
                ("Charge", nameof(ChargeCodeRowVm.Label), false, false, false),
                .. vm.ArabicNames ? new[] { ("Arabic name", nameof(ChargeCodeRowVm.LabelAr), false, true, false) } : [],
                ("VAT treatment", nameof(ChargeCodeRowVm.Treatment), false, false, false),
                ("Posts to", nameof(ChargeCodeRowVm.Account), false, false, false),
                ("Defers", nameof(ChargeCodeRowVm.Defers), false, false, false),
                ("Origin", nameof(ChargeCodeRowVm.Origin), false, false, false),
            ], trimToNatural: true);
        grid.SelectionMode = DataGridSelectionMode.Single;
        grid.SelectionUnit = DataGridSelectionUnit.FullRow;
        stack.Children.Add(grid);
        var protection = Surfaces.Line("", Colors.Transparent);
        stack.Children.Add(protection);

        // Yields null when nothing is selected, which makes the edit and delete actions do
        // nothing.
        string? SelectedCode() => (grid.SelectedItem as ChargeCodeRowVm)?.Code;
        // Shows the selected row's protection text, but not for the code already open for editing;
        // in every other case the line is empty.
        grid.SelectionChanged += (_, _) => protection.Text = grid.SelectedItem is ChargeCodeRowVm row && row.Code != vm.Editing?.Code ? row.Protection : "";

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 8, 0, 0) };
        actions.Children.Add(AppSurfaces.Button("Add a charge code", false, onNew));
        var edit = AppSurfaces.Button("Edit the selected code", false, () => { if (SelectedCode() is { } code) { onEdit(code); } });
        var delete = AppSurfaces.Button("Delete the selected code", false, () => { if (SelectedCode() is { } code) { onDelete(code); } });
        actions.Children.Add(edit);
        actions.Children.Add(delete);
        stack.Children.Add(actions);

        void SelectionChanged()
        {
            edit.IsEnabled = grid.SelectedItem is ChargeCodeRowVm;       // dim what the current selection cannot use
            // Built-in rows can be edited but never deleted, so the delete button stays dim for
            // them.
            delete.IsEnabled = grid.SelectedItem is ChargeCodeRowVm { IsBuiltIn: false };
        }
        grid.SelectionChanged += (_, _) => SelectionChanged();
        // The selected line follows the code being edited, or clears when there is none.
        grid.SelectedItem = vm.Rows.FirstOrDefault(r => r.Code == vm.Editing?.Code);
        // Setting SelectedItem to null when it is already null raises no SelectionChanged, so this
        // call sets the buttons' first state explicitly.
        SelectionChanged();

        // The kept note appears only on the list view, never above the edit page.
        if (vm.Editing is null && vm.KeptNote is { } kept)
        {
            stack.Children.Add(Surfaces.Line(kept, Colors.Transparent));
        }

        var e = vm.Editing;
        if (e is not null)
        {
            // Editing replaces the list: the list controls were built first so the selection and
            // button setup above still run, and they come out of the panel here.
            stack.Children.Remove(list);
            stack.Children.Remove(grid);
            stack.Children.Remove(protection);
            stack.Children.Remove(actions);
            // Scroll the editing page into view when it draws, so a retained scroll offset does not land a person past it unseen.
            var editHeading = Surfaces.Heading(e.IsNew ? "New charge code" : "Charge code: " + (e.LabelEn.Trim().Length > 0 ? e.LabelEn.Trim() : e.Code));
            editHeading.Loaded += (_, _) => editHeading.BringIntoView();
            // The heading falls back to the code when the trimmed English label is empty, e.g.
            // label "  " with code parking gives "Charge code: parking"; a new code reads "New
            // charge code".
            stack.Children.Add(editHeading);
            if (e.IsBuiltIn)
            {
                stack.Children.Add(Surfaces.Line(
                    "This code ships with the product. Its labels are yours to change; its VAT treatment, its account and its deferral are fixed, because the posting rules address it by name and re-treating it would change what leases already filed have declared.",
                    tint: Surfaces.FlagTint));
            }
            var fields = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 4, 0, 6) };
            // The code field appears only when the edit model allows it; otherwise the key shows
            // only through the heading.
            if (e.CanEditCode) { fields.Children.Add(TextField("Code", nameof(ChargeCodeEditVm.Code), 160, hint: "A short key that never changes, e.g. parking")); }
            fields.Children.Add(TextField("Charge", nameof(ChargeCodeEditVm.LabelEn), 220, hint: "The name on invoices, e.g. Parking fee"));
            if (vm.ArabicNames) { fields.Children.Add(TextField("Arabic name", nameof(ChargeCodeEditVm.LabelAr), 200, true, rtl: true, hint: "The name on Arabic documents")); }
            // The VAT picker reads and writes e through closures rather than a binding, so it does
            // not depend on the DataContext set below.
            fields.Children.Add(EnumField<VatTreatment>("VAT treatment", () => e.Treatment, v => e.Treatment = v, 150, e.CanEditTreatment,
                e.CanEditTreatment ? "How the charge is taxed" : "Fixed on a built-in code"));
            // The hint is looked up once, while the page is built: the trimmed account code is
            // matched case-insensitively against the account lookup, so "4600 " finds account 4600
            // and shows its name. With no match or no lookups it shows the example text, and it
            // does not follow later typing.
            fields.Children.Add(TextField("Posts to", nameof(ChargeCodeEditVm.AccountCode), 130, e.CanEditAccount,
                pick: lookups is null ? null : box => Pickers.TypeAhead(box, lookups.Accounts),
                hint: lookups?.Accounts().FirstOrDefault(a => string.Equals(a.Code, e.AccountCode.Trim(), StringComparison.OrdinalIgnoreCase))?.Name
                    ?? "Account code or name, e.g. 4600"));
            // The text fields bind by property path, so their source is the edit model set here.
            fields.DataContext = e;
            stack.Children.Add(fields);
            var defers = new CheckBox
            {
                Content = "Billed for a period, so it defers and releases across the months a charge line covers", IsChecked = e.Defers,
                IsEnabled = e.CanEditDeferral, FontFamily = Surfaces.Body, FontSize = 12,
                Foreground = e.CanEditDeferral ? Surfaces.InkBrush : Surfaces.InkSoftBrush,
                Opacity = e.CanEditDeferral ? 1 : 0.55, Margin = new(0, 0, 0, 8),
            };
            // Each tick or untick writes straight to the edit model and tells the caller something
            // changed.
            defers.Checked += (_, _) => { e.Defers = true; onChanged(); };
            defers.Unchecked += (_, _) => { e.Defers = false; onChanged(); };
            stack.Children.Add(defers);

            foreach (var note in warnings) { stack.Children.Add(Surfaces.Line(note, Colors.Transparent)); }
            // An error from the view model outranks the problem list, and only the first problem
            // shows; with neither, the line stays empty and untinted but is still added.
            var failures = Surfaces.Line(vm.Error ?? (problems.Count > 0 ? problems[0] : ""), vm.Error is null && problems.Count == 0 ? Colors.Transparent : Surfaces.FlagTint);
            failures.FontFamily = Surfaces.BodySemiBold;
            stack.Children.Add(failures);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 6, 0, 0) };
            // The bool returned by onSave is dropped here.
            buttons.Children.Add(AppSurfaces.Button("Save this code", true, () => onSave()));
            buttons.Children.Add(AppSurfaces.Button("Back to charge codes", false, onCancel));
            stack.Children.Add(buttons);
        }
        else if (vm.Error is not null)
        {
            // An error outside editing shows as a refusal below the list.
            stack.Children.Add(Surfaces.Refusal(vm.Error));
        }

        return stack;
    }

    /// <summary>The lease accounting run's surface: the date it runs up to, and what the run said.</summary>
    internal static FrameworkElement CatchUpPanel(string dateText, string dateFormat, Func<string, string> describe,
        Func<string, string?> run, string? notice, Action? openQueue = null)
    {
        var stack = Panel(new(18, 6, 18, 6));
        stack.Children.Add(Surfaces.TabHeading("Run lease accounting"));
        // The line moves with the date, which a heading cannot.
        var what = Surfaces.Line(describe(dateText), Colors.Transparent);
        what.TextWrapping = TextWrapping.Wrap;
        what.MaxWidth = 900;
        what.HorizontalAlignment = HorizontalAlignment.Left;
        stack.Children.Add(what);
        // The date box and the button in one line, with the field's label above it.
        var upTo = Dressed(new TextBox { Width = 120, Height = FieldHeight, FontFamily = Body, FontSize = 12.5, Padding = new(6, 4, 6, 4),
            Margin = new(0, 3, 8, 0), VerticalContentAlignment = VerticalAlignment.Center, Text = dateText });
        // Names the box for assistive technology, since its visible label is a separate TextBlock.
        AutomationProperties.SetName(upTo, "Up to");
        var strip = new StackPanel { Margin = new(0, 8, 0, 0) };
        strip.Children.Add(new System.Windows.Controls.TextBlock { Text = "Up to", FontFamily = Body, FontSize = 11, Foreground = InkSoftBrush });
        var bar = new StackPanel { Orientation = Orientation.Horizontal };
        // The date box wraps upTo, and the format is read through a callback.
        bar.Children.Add(Pickers.DateBox(upTo, () => dateFormat));
        var status = Surfaces.Line(notice ?? "", Colors.Transparent);
        status.TextWrapping = TextWrapping.Wrap;
        status.MaxWidth = 900;
        status.HorizontalAlignment = HorizontalAlignment.Left;
        // The status line starts hidden when no notice came in, and semi-bold when one did.
        status.Visibility = string.IsNullOrEmpty(notice) ? Visibility.Collapsed : Visibility.Visible;
        if (!string.IsNullOrEmpty(notice)) { status.FontFamily = Surfaces.BodySemiBold; }
        // Each keystroke re-runs describe, so the explanation tracks even a half-typed date.
        upTo.TextChanged += (_, _) => what.Text = describe(upTo.Text);
        bar.Children.Add(AppSurfaces.Button("Run lease accounting", true, () =>
        {
            var message = run(upTo.Text);
            // A null result leaves the status line as it was, hidden or still showing the earlier
            // notice.
            if (message is null) { return; }
            status.Text = message;
            status.Foreground = EndpaperBrush;          // error or notice: the warm rule colour
            status.FontFamily = Surfaces.BodySemiBold;
            status.Visibility = Visibility.Visible;
        }));
        strip.Children.Add(bar);
        strip.Children.Add(Hint("Today is the usual date. A later date proposes postings dated in the future, and says so."));
        strip.Children.Add(status);
        // A result that filled the review queue offers the way there.
        if (openQueue is not null && LeaseCatchUpVm.WentToQueue(notice))
        {
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 6, 0, 0) };
            // The queue button depends only on the notice passed in when the panel was built; a
            // message from a later click does not add it.
            actions.Children.Add(AppSurfaces.Button("Open the review queue", false, openQueue));
            strip.Children.Add(actions);
        }
        stack.Children.Add(strip);
        return stack;
    }
}
