/*
 * Builds the contract-scan screen as a fresh WPF element tree from a ContractScanVm each time
 * Build is called, and keeps no state of its own. The view-model decides what appears. Before a
 * contract is read, the screen shows only the choose and sample buttons, any notice and any read
 * error. Once a contract is read, it also shows the extracted fields, anything flagged, the
 * property and lease-reference editors and any blockers. The proposal, cheques, charges, notes,
 * reviewer box and confirm button appear only when CanConfirm holds. User actions go back through
 * the passed callbacks, except the reviewer name, which is written straight into the view-model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using GardeLia.Kernel;
using SysColors = System.Windows.Media.Colors;

namespace GardeLia.Shell;

/// <summary>Scan contract. It never writes anything: choosing reads the text and lays what it found
/// here, and only confirming writes the lease, its charges and its cheques, and that only after the
/// person has said who reviewed it.</summary>
internal static class ContractScanSurface
{
    /// <summary>
    /// Lays everything on one padded StackPanel and then places that panel inside the frame from
    /// Surfaces.Shellframe. The order of the Add calls is the top-to-bottom order on screen.
    /// </summary>
    internal static FrameworkElement Build(ContractScanVm vm, HomeVm ctx, ShellVm nav, Action<Section> onNavigate,
        Action onChoose, Action<string> onProperty, Action<string> onLeaseId, Action onConfirm,
        Action onStartAgain, Action? onSample = null)
    {
        SurfaceTrace.Rendered(nameof(Build));
        // The shell is returned at the end only after the panel has been added to its content
        // area.
        var shell = Surfaces.Shellframe("Contract scan", ctx, nav, onNavigate, Section.ContractScan);
        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(Surfaces.Heading("Contract scan"));
        panel.Children.Add(Note(ContractScanVm.Intro, 12, new Thickness(0, 0, 0, 10)));

        // A notice is shown only while no contract is loaded. Once a contract is read, the read
        // line and tables take its place.
        if (vm.Notice is { } notice && !vm.HasContract)
            panel.Children.Add(Surfaces.Line(notice, SysColors.Transparent));

        var open = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 8) };
        // One button serves both states: with a contract it reads "Scan another contract" and
        // calls onStartAgain, and without one it calls onChoose.
        open.Children.Add(Surfaces.ActionButton(vm.HasContract ? "Scan another contract" : "Choose a contract PDF",
            !vm.HasContract, vm.HasContract ? onStartAgain : onChoose));
        // This condition is repeated for the explanatory note below, so the button and its note
        // appear or disappear together.
        if (!vm.HasContract && onSample is not null && ContractScanVm.HasSampleContract)
            open.Children.Add(Surfaces.ActionButton("Use the sample contract", false, onSample));
        panel.Children.Add(open);

        // The obvious route when there is no contract to hand. It reports an invented office lease and
        // still stops at the reviewer's name, so nothing is written that someone did not look at.
        if (!vm.HasContract && onSample is not null && ContractScanVm.HasSampleContract)
            panel.Children.Add(Note("No contract to hand? Use the sample contract: an invented office lease, "
                + "read on this computer exactly as yours would be. You still choose who reviewed it and confirm "
                + "before anything is written.", 11, new Thickness(0, 0, 0, 8)));

        // A read error is shown whether or not a contract is loaded.
        if (vm.ReadError is { } readError)
            panel.Children.Add(Surfaces.Refusal(readError));

        if (vm.HasContract)
        {
            panel.Children.Add(Note(vm.ReadLine, 11.5, new Thickness(0, 0, 0, 8)));

            panel.Children.Add(Part("What the contract says"));
            // Each field row becomes three cells (label, value, Sure) in columns of 170, 330 and
            // 70. No header is passed, so only the label column uses the body font.
            panel.Children.Add(Table(vm.FieldRows.Select(r => new[] { r.Label, r.Value, r.Sure }).ToList(), [170, 330, 70]));

            if (vm.FlagRows.Count > 0)
            {
                panel.Children.Add(Part("Noticed while reading"));
                foreach (var flag in vm.FlagRows)
                    panel.Children.Add(Note(flag, 11.5, new Thickness(0, 0, 0, 3)));
            }

            panel.Children.Add(Part("Where it goes"));
            panel.Children.Add(Field("Property", PropertyPicker(vm, onProperty)));
            // The lease reference is reported once, when focus leaves, not on every keystroke.
            panel.Children.Add(Field("Lease reference", Box(vm.LeaseId, "Lease reference", t => onLeaseId?.Invoke(t),
                commitOnLeave: true)));

            // Blockers are listed here, but whether the confirm section appears depends only on
            // vm.CanConfirm.
            foreach (var blocker in vm.Blockers)
                panel.Children.Add(Surfaces.Refusal(blocker));

            if (vm.CanConfirm)
            {
                // This whole section is built only when confirming is allowed. Otherwise only the
                // refusals in the else branch follow.
                panel.Children.Add(Part("What confirming adds"));
                foreach (var line in vm.ProposalLines)
                    panel.Children.Add(Note(line, 12, new Thickness(0, 0, 0, 2)));

                if (vm.ChequeRows.Count > 0)
                {
                    // A heading row is placed before the cheque rows, giving four columns of 120,
                    // 100, 110 and 220.
                    panel.Children.Add(Table(
                        new List<string[]> { new[] { "Cheque", "Due", "Amount", "Covers" } }
                            .Concat(vm.ChequeRows.Select(c => new[] { c.ChequeNo, c.Due, c.Amount, c.Covers })).ToList(),
                        [120, 100, 110, 220], header: true));
                }

                foreach (var charge in vm.ChargeLines)
                    panel.Children.Add(Note(charge, 11.5, new Thickness(0, 0, 0, 2)));

                // The heading is added only when there are notes. With none, the loop below adds
                // nothing.
                if (vm.Notes.Count > 0)
                    panel.Children.Add(Part("Notes for the reviewer"));
                // Notes use the full ink brush instead of the softer one from Note, so they stand
                // apart from the surrounding text.
                foreach (var note in vm.Notes)
                    panel.Children.Add(new TextBlock
                    {
                        Text = note, FontFamily = Surfaces.Body, FontSize = 11.5, Foreground = Surfaces.InkBrush,
                        TextWrapping = TextWrapping.Wrap, MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Left,
                        Margin = new Thickness(0, 0, 0, 3),
                    });

                // Each keystroke assigns vm.ReviewedBy directly, and no callback is called.
                panel.Children.Add(Field("Reviewed by", Box(vm.ReviewedBy, "Reviewed by", t => vm.ReviewedBy = t)));
                panel.Children.Add(Note(ContractScanVm.ConfirmSays, 11, new Thickness(0, 4, 0, 6)));

                // Refusals here sit between the reviewer box and the confirm button, so they show
                // just above the action they stop.
                foreach (var refusal in vm.Refusals)
                    panel.Children.Add(Surfaces.Refusal(refusal));

                var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
                actions.Children.Add(Surfaces.ActionButton("Confirm and add the lease", true, onConfirm));
                // The About link is added only when vm.CapReached is set, and only if a navigation
                // callback was given.
                if (vm.CapReached && onNavigate is not null)
                    actions.Children.Add(Surfaces.ActionButton("Go to About", false, () => onNavigate(Section.About)));
                panel.Children.Add(actions);
            }
            else
                foreach (var refusal in vm.Refusals)
                    panel.Children.Add(Surfaces.Refusal(refusal));
        }

        Surfaces.ContentOf(shell).Children.Add(panel);
        return shell;
    }

    /// <summary>
    /// A section heading in the display font at 15, with extra space above it to separate sections.
    /// </summary>
    private static TextBlock Part(string text) => new()
    {
        Text = text, FontFamily = Surfaces.Display, FontSize = 15, Foreground = Surfaces.InkBrush,
        Margin = new Thickness(0, 14, 0, 6),
    };

    /// <summary>
    /// Soft-ink wrapped text, capped at 640 wide and left-aligned. The caller sets its size and
    /// margin.
    /// </summary>
    private static TextBlock Note(string text, double size, Thickness margin) => new()
    {
        Text = text, FontFamily = Surfaces.Body, FontSize = size, Foreground = Surfaces.InkSoftBrush,
        TextWrapping = TextWrapping.Wrap, MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Left, Margin = margin,
    };

    /// <summary>
    /// Stacks a small label above its editor, with 8 of space below the pair.
    /// </summary>
    private static FrameworkElement Field(string label, FrameworkElement editor)
    {
        var row = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        row.Children.Add(new TextBlock { Text = label, FontFamily = Surfaces.Body, FontSize = 11, Foreground = Surfaces.InkSoftBrush });
        row.Children.Add(editor);
        return row;
    }

    /// <summary>A text box. <paramref name="commitOnLeave"/> reports the value once, when focus
    /// leaves, for the lease reference; a name is reported as it is typed.</summary>
    private static TextBox Box(string text, string name, Action<string> onText, bool commitOnLeave = false)
    {
        var box = Surfaces.Dressed(new TextBox
        {
            Text = text, FontFamily = Surfaces.Body, FontSize = 12.5, Width = 360, Padding = new Thickness(9, 6, 9, 6),
            Margin = new Thickness(0, 3, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
        });
        // The trimmed text is compared with the starting text. For a start of "L-12", leaving with
        // "L-12 " reports nothing, while "L-13" reports the untrimmed box text.
        if (commitOnLeave)
            box.LostFocus += (_, _) =>
            {
                if (box.Text.Trim() != text) onText(box.Text);
            };
        else
            box.TextChanged += (_, _) => onText(box.Text);
        // Gives screen readers a name, because the visible label is a separate TextBlock.
        AutomationProperties.SetName(box, name);
        return box;
    }

    private static ComboBox PropertyPicker(ContractScanVm vm, Action<string> onProperty)
    {
        // The options are read once, and the picker items are added in the same order. That is why
        // options[SelectedIndex] points to the shown entry.
        var options = vm.Properties();
        var picker = Surfaces.Picker(360);
        picker.HorizontalAlignment = HorizontalAlignment.Left;
        picker.Margin = new Thickness(0, 3, 0, 0);
        foreach (var o in options)
            picker.Items.Add($"{o.Code}  {o.Name}");
        // FindIndex returns -1 when no option matches vm.PropertyId, which leaves nothing
        // selected. This assignment happens before the handler is attached, so it never calls
        // onProperty.
        picker.SelectedIndex = options.ToList().FindIndex(o => o.Code == vm.PropertyId);
        picker.SelectionChanged += (_, _) =>
        {
            // The check skips the -1 state and skips re-reporting the property that is already
            // set.
            if (picker.SelectedIndex >= 0 && options[picker.SelectedIndex].Code != vm.PropertyId)
                onProperty?.Invoke(options[picker.SelectedIndex].Code);
        };
        AutomationProperties.SetName(picker, "Property");
        return picker;
    }

    /// <summary>Fixed-width rows. <paramref name="header"/> draws the first row as a heading (the cheque
    /// table) rather than as a field name (the field table).</summary>
    private static Grid Table(IReadOnlyList<string[]> rows, double[] widths, bool header = false)
    {
        // Columns take the given fixed widths, so cells wrap instead of widening the table.
        var grid = new Grid { Margin = new Thickness(0, 2, 0, 6), HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var width in widths)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
        for (var r = 0; r < rows.Count; r++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Cells beyond the number of widths are dropped, and short rows leave trailing columns
            // empty. For example, a four-cell row with three widths loses its fourth cell.
            for (var c = 0; c < rows[r].Length && c < widths.Length; c++)
            {
                var cell = new TextBlock
                {
                    Text = rows[r][c], FontSize = 12, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 10, 2),
                    FontFamily = c == 0 || (header && r == 0) ? Surfaces.Body : Surfaces.Figures,
                    Foreground = header && r == 0 ? Surfaces.InkSoftBrush : Surfaces.InkBrush,
                };
                Grid.SetRow(cell, r);
                Grid.SetColumn(cell, c);
                grid.Children.Add(cell);
            }
        }
        return grid;
    }
}
