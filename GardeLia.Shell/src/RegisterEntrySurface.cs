using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using GardeLia.Kernel;
using static GardeLia.Shell.Surfaces;

namespace GardeLia.Shell;

/// <summary>The register's entry answers, as a surface. There is one editor per field, chosen by
/// <see cref="RegisterField.Shape"/> and nothing else. Each field's name, whether it is optional and its
/// note sit together above the editor. The refusals that would turn the entry away are listed once, below
/// the fields.</summary>
internal static class RegisterEntrySurface
{
    /// <summary>The button's name for opening a form, so each form reads distinct.</summary>
    internal static string OpenLabel(RegisterForm form) => form switch
    {
        RegisterForm.Asset => "Add an asset",
        RegisterForm.Disposal => "Dispose of an asset",
        RegisterForm.Prepayment => "Add a prepayment",
        RegisterForm.Advance => "Record an advance",
        RegisterForm.Termination => "End a lease early",
        RegisterForm.Amendment => "Amend a lease",
        RegisterForm.OwnerCollection => "Rent collected for an owner",
        RegisterForm.ManagementFee => "Charge a management fee",
        RegisterForm.OwnerPayment => "Pay an owner",
        RegisterForm.Allocation => "Allocate pooled money",
        _ => "Apply an advance",
    };

    /// <summary>
    /// Builds the entry card top to bottom: title, intro, one row per field, the refusals, then the
    /// save and back buttons. The card is rebuilt from the view model each time it is drawn, so it
    /// holds no state of its own.
    /// </summary>
    internal static FrameworkElement Panel(RegisterEntryVm entry, Action onSave, Action onCancel)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        panel.Children.Add(new TextBlock
            { Text = entry.Title, FontFamily = Display, FontSize = 16, Foreground = InkBrush, Margin = new Thickness(0, 0, 0, 6) });
        panel.Children.Add(Note(entry.Intro, 11, new Thickness(0, 0, 0, 10)));
        for (var i = 0; i < entry.Fields.Count; i++)
        {
            var field = entry.Fields[i];
            var index = i; // the editor's closures keep a field's own slot — `for` reuses `i`
            var row = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            row.Children.Add(new TextBlock
                { Text = field.Label + (field.Required ? "" : "  (optional)"), FontFamily = Body, FontSize = 11, Foreground = InkSoftBrush });
            row.Children.Add(Note(field.Note, 10.5, new Thickness(0))); // the field's note, beside its name
            row.Children.Add(Editor(entry, index));
            panel.Children.Add(row);
        }

        foreach (var refusal in entry.Refusals)
            panel.Children.Add(Refusal(refusal));
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        buttons.Children.Add(ActionButton(entry.SaveLabel, true, onSave));
        buttons.Children.Add(ActionButton(entry.BackLabel, false, onCancel));
        panel.Children.Add(buttons);
        var card = new Border
            { Background = CardBrush, BorderBrush = RuleBrush, BorderThickness = new Thickness(1), Padding = new Thickness(16), Child = panel };
        // Brought into view when it is drawn, so an entry opened below the fold scrolls into sight.
        card.Loaded += (_, _) => card.BringIntoView();
        return card;
    }

    private static TextBlock Note(string text, double size, Thickness margin) => new()
    {
        Text = text, FontFamily = Body, FontSize = size, Foreground = InkSoftBrush,
        TextWrapping = TextWrapping.Wrap, MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Left, Margin = margin,
    };

    /// <summary>The editor a field's shape names. A choice gets a picker. Every other field gets a text
    /// box, with type-ahead where the field has a source and a date box for a date.</summary>
    private static FrameworkElement Editor(RegisterEntryVm entry, int index)
    {
        var field = entry.Fields[index];
        if (field.Shape == RegisterFieldShape.Choice)
        {
            var options = field.Choices ?? Array.Empty<LookupItem>();
            var picker = Picker(460);
            picker.HorizontalAlignment = HorizontalAlignment.Left;
            picker.Margin = new Thickness(0, 3, 0, 0);
            foreach (var option in options)
                picker.Items.Add(option.Shown);
            // The value already held is preselected; otherwise the first choice is shown.
            var preset = options.ToList().FindIndex(o => o.Code == entry.Values[index]);
            // With no choices, no index is set and the picker stays empty rather than failing on
            // index 0.
            if (options.Count > 0)
                picker.SelectedIndex = preset >= 0 ? preset : 0;
            picker.SelectionChanged += (_, _) =>
            {
                // SelectedIndex is -1 when the selection is cleared, and indexing options with it
                // would throw.
                if (picker.SelectedIndex >= 0)
                    entry.Set(index, options[picker.SelectedIndex].Code);
            };
            AutomationProperties.SetName(picker, field.Label);
            return picker;
        }

        var box = Dressed(new TextBox
        {
            Text = entry.Values[index], FontFamily = Body, FontSize = 12.5, Width = 460,
            Padding = new Thickness(9, 6, 9, 6), Margin = new Thickness(0, 3, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
        });
        box.TextChanged += (_, _) => entry.Set(index, box.Text);
        AutomationProperties.SetName(box, field.Label);
        if (field.Shape == RegisterFieldShape.Money)
            // Normalised to the money format on leave.
            box.LostFocus += (_, _) =>
            {
                // The trim check keeps an empty or blank box empty on leave instead of rewriting
                // it as a formatted amount, in case ParseAmount accepts blank text. Text that does
                // not parse is left as typed.
                if (JournalEntryVm.ParseAmount(box.Text) is { } amount && box.Text.Trim().Length > 0)
                    box.Text = JournalEntryVm.Money(amount);
            };
        // A field with a source gets type-ahead even when its shape is Date, so the source takes
        // precedence over the date box.
        var source = entry.SourceOf(index);
        if (source is not null)
            return Pickers.TypeAhead(box, source, entry.IsClosedPick(index));
        if (field.Shape == RegisterFieldShape.Date)
            return Pickers.DateBox(box, () => entry.DateFormat);
        return box;
    }
}
