/*
 * Builds the custom-tile panel from a TilePinVm and the list of pinned tiles, wiring each control
 * back into the view model. Pickers and text boxes write straight into pin, but the figure list
 * and the date boxes are read from pin only while the panel is built, so a report change leaves
 * them as they were until the panel is built again. Picker changes call onChanged, and text edits
 * do not. Pin hands off to onPin, and each Unpin button passes its tile's Id to onUnpin. When
 * nothing is pinned the panel ends with a note instead of a list.
 */
namespace GardeLia.Shell;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using GardeLia.Kernel;

/// <summary>
/// Custom tiles: pin one figure from a report to Home, and list what is pinned.
///
/// Three controls. The report decides which figures are offered and whether a
/// period is needed; a report run through a period opens two date boxes. The
/// name is what the tile is called on Home. Pin and Unpin are the caller's.
/// </summary>
public static class TilePinSurface
{
    const double WReport = 190;
    const double WFigure = 190;
    const double WName = 190;
    const double WDate = 110;

    public static FrameworkElement Build(TilePinVm pin, IReadOnlyList<HomeTileVm> pinned,
        Action? onChanged = null, Action? onPin = null, Action<string>? onUnpin = null)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };
        stack.Children.Add(Surfaces.TabHeading("Pin a figure to Home"));
        stack.Children.Add(Surfaces.Line("A tile is one figure taken from a report. Four reports can produce one: the trial balance, the profit and loss, the balance sheet and the owner statement. The others above are registers or are run for a date you choose each time, so they do not.", Colors.Transparent));

        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };

        var reportPicker = Surfaces.Picker(WReport);
        foreach (var r in DashboardTiles.Reports) reportPicker.Items.Add(r);
        // SelectedItem is set before the handler is attached, so this first selection does not
        // call ReportChanged.
        reportPicker.SelectedItem = pin.Report;
        AutomationProperties.SetName(reportPicker, "Report the tile comes from");
        reportPicker.SelectionChanged += (_, _) =>
        {
            // Choosing the report already held does nothing. Otherwise ReportChanged may reset the
            // figure to the new report's first figure and clears the date texts when the new
            // report needs no period.
            if (reportPicker.SelectedItem is string r && r != pin.Report)
            {
                pin.ReportChanged(r);
                onChanged?.Invoke();
            }
        };
        row.Children.Add(Labelled("Report", reportPicker));

        var figurePicker = Surfaces.Picker(WFigure);
        // The list holds the figures of the report current at build time, so it changes only when
        // the panel is built again.
        foreach (var f in DashboardTiles.FiguresFor(pin.Report)) figurePicker.Items.Add(f.Label);
        // Find gives null for a figure code it does not know, which leaves the picker with nothing
        // selected.
        figurePicker.SelectedItem = DashboardTiles.Find(pin.Figure)?.Label;
        AutomationProperties.SetName(figurePicker, "Figure the report is reduced to");
        figurePicker.SelectionChanged += (_, _) =>
        {
            // The picker shows labels, so the choice is mapped back to a figure code through the
            // current report's figures. A label that is not found, or one naming the figure
            // already held, changes nothing.
            if (figurePicker.SelectedItem is string label &&
                DashboardTiles.FiguresFor(pin.Report).FirstOrDefault(x => x.Label == label) is { } spec &&
                spec.Figure != pin.Figure)
            {
                pin.Figure = spec.Figure;
                onChanged?.Invoke();
            }
        };
        row.Children.Add(Labelled("Figure", figurePicker));

        // Each keystroke sets pin.Name, which can change Refusal and CanPin without onChanged
        // being called.
        row.Children.Add(Labelled("Name on Home", Box(pin.Name, WName, "Name on Home", v => pin.Name = v)));

        if (pin.NeedsPeriod)
        {
            // The date format is passed as a function rather than a value, so DateBox reads
            // pin.DateFormat at the moment it needs it.
            row.Children.Add(Labelled("From", Pickers.DateBox(
                Box(pin.FromText, WDate, "Period start, yyyy-mm-dd", v => pin.FromText = v), () => pin.DateFormat)));
            row.Children.Add(Labelled("To", Pickers.DateBox(
                Box(pin.ToText, WDate, "Period end, yyyy-mm-dd", v => pin.ToText = v), () => pin.DateFormat)));
        }

        stack.Children.Add(row);

        if (pin.NeedsPeriod)
        {
            stack.Children.Add(Surfaces.Line("The owner statement runs through a period, so this tile keeps the period you give it and shows it on Home. It does not move forward on its own.", Colors.Transparent));
        }

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        var pinButton = Surfaces.ActionButton("Pin to Home", true, onPin);
        AutomationProperties.SetName(pinButton, "Pin to Home");
        actions.Children.Add(pinButton);
        stack.Children.Add(actions);

        // The problem line appears only when Problem is non-empty, shown in the flag tint.
        if (!string.IsNullOrEmpty(pin.Problem))
            stack.Children.Add(Surfaces.Line(pin.Problem, Surfaces.FlagTint));

        stack.Children.Add(Surfaces.TabHeading("Pinned to Home"));
        // With an empty list the method returns here, so nothing after the heading is added.
        if (pinned.Count == 0)
        {
            stack.Children.Add(Surfaces.Line("Nothing pinned yet. Home shows the four standard figures.", Colors.Transparent));
            return stack;
        }

        foreach (var t in pinned)
        {
            var item = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            item.Children.Add(new TextBlock
            {
                Text = $"{t.Name} — {t.CaptionText}",
                FontFamily = Surfaces.Body, FontSize = 12, Foreground = Surfaces.InkBrush,
                Width = 620,
                TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
            });
            // Each loop pass captures its own t, so every button unpins its own tile's Id. A null
            // onUnpin makes the click do nothing.
            var unpin = Surfaces.ActionButton("Unpin " + t.Name, false, () => onUnpin?.Invoke(t.Id));
            AutomationProperties.SetName(unpin, "Unpin " + t.Name);
            item.Children.Add(unpin);
            stack.Children.Add(item);
        }

        return stack;
    }

    /// <summary>The caption sits directly above its control.</summary>
    static FrameworkElement Labelled(string label, FrameworkElement control)
    {
        // The right margin of 10 spaces the labelled controls apart along the horizontal row.
        var stack = new StackPanel { Margin = new Thickness(0, 0, 10, 0) };
        var name = new TextBlock
        {
            Text = label,
            FontFamily = Surfaces.Body, FontSize = 11, Foreground = Surfaces.InkSoftBrush,
            Margin = new Thickness(0, 0, 0, 3)
        };
        stack.Children.Add(name);
        stack.Children.Add(control);
        return stack;
    }

    static TextBox Box(string value, double width, string automationName, Action<string> set)
    {
        var box = Surfaces.Dressed(new TextBox
        {
            Text = value,
            FontFamily = Surfaces.Body, FontSize = 12, Width = width,
            Padding = new Thickness(6, 4, 6, 4),
            Height = 30,
            VerticalAlignment = VerticalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
        });
        // Every text change passes the box's whole text to set, blank included.
        box.TextChanged += (_, _) => set(box.Text);
        AutomationProperties.SetName(box, automationName);
        return box;
    }
}
