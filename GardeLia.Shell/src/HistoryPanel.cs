using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GardeLia.Shell;
/// <summary>
/// The filter above a history tab and the pager below it, drawn the same on every tab so what a help screen
/// says about Show and Apply is true wherever the person is. One copy of these two panels is also what stops
/// the tabs drifting apart.
/// </summary>
internal static class HistoryPanel
{
    /// <summary>
    /// Marks the filter panel, so the panel can be told apart from the screen's other children by
    /// its tag.
    /// </summary>
    internal const string PanelTag = "history-filter";
    /// <summary>
    /// Marks the pager, so it can be found among the screen's children in the same way as the
    /// filter panel.
    /// </summary>
    internal const string PagerTag = "history-pager";

    internal const string ApplyAction = "Apply filter";
    internal const string ResetAction = "Last three months";
    internal const string ClearAction = "Clear filter";
    /// <summary>
    /// The wording of the pager buttons matches the page size of 200 used in Below; change both
    /// together.
    /// </summary>
    internal const string PreviousAction = "Previous 200";
    internal const string NextAction = "Next 200";

    /// <summary>
    /// True when there is nothing to list because the books hold no records at all, rather than because
    /// nothing matched. Both end as zero rows in the grid.
    /// </summary>
    internal static bool BooksEmpty(HistoryFilterVm? history, int rows) => rows == 0 && (history is null || history.BooksHoldNone);

    /// <summary>
    /// The criteria above the list. Enter in any field applies the filter, so a new filter does not need the
    /// mouse to reach the Apply button.
    /// </summary>
    internal static void Above(Panel body, HistoryFilterVm? history)
    {
        // A tab with no history model gets no filter row at all, not an empty one.
        if (history is null)
        {
            return;
        }

        var panel = new StackPanel { Tag = PanelTag, Margin = new Thickness(0, 4, 0, 8) };
        var fields = new WrapPanel { Orientation = Orientation.Horizontal };
        // Used only in the hints, so the wording reads as lower case even when the format string
        // mixes cases.
        var format = history.DateFormat.ToLowerInvariant();
        // The example hint shows the tab's own default From date in the tab's own format, so the
        // example always parses as typed.
        var example = history.DefaultFrom.ToString(history.DateFormat, CultureInfo.InvariantCulture);
        TextBox field(string label, string value, double width, Action<string> write, string hint, string example,
            bool date = false)
        {
            var text = new TextBox { Text = value, Width = width, FontFamily = Surfaces.Body, FontSize = 12, Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 3, 0, 0), VerticalContentAlignment = VerticalAlignment.Center, ToolTip = hint };
            var box = Surfaces.Dressed(text);
            AutomationProperties.SetName(box, $"{label} filter");
            AutomationProperties.SetHelpText(box, hint);
            // Every keystroke goes straight into the model, so Enter and Apply see the text as
            // typed even before the field loses focus.
            box.TextChanged += (_, _) => write(box.Text);
            box.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    // Marking Enter handled keeps it from reaching any default button or other
                    // handler as a second action.
                    e.Handled = true;
                    Apply();
                }
            };
            var over = new StackPanel { Margin = new Thickness(0, 0, 12, 6) };
            over.Children.Add(new TextBlock { Text = label, FontFamily = Surfaces.Body, FontSize = 11, Foreground = Surfaces.InkSoftBrush });
            // Date fields get a picker wrapped around the same box, so typing and picking write
            // through the same TextChanged handler.
            over.Children.Add(date ? Pickers.DateBox(box, () => history.DateFormat) : box);
            over.Children.Add(LeaseSurfaces.Hint(example, width));
            fields.Children.Add(over);
            return box;
        }

        field(history.DateLabel + " from", history.FromText, 130, t => history.FromText = t,
            $"The first date to list, as {format}. Empty lists from the start.", $"e.g. {example}; empty: from the start", date: true);
        field(history.DateLabel + " to", history.ToText, 130, t => history.ToText = t,
            $"The last date to list, as {format}. Empty lists everything after From, dated ahead or not.", "empty: no end, dated ahead too", date: true);
        if (history.OffersProperty)
        {
            field("Property", history.Property, 120, t => history.Property = t, "Any part of the property id.", "any part, e.g. PCP-01");
        }

        if (history.OffersParty)
        {
            field(history.PartyLabel, history.Party, 150, t => history.Party = t, $"Any part of the {history.PartyLabel.ToLowerInvariant()}.", "any part of the name");
        }

        if (history.OffersAccount)
        {
            field("Account", history.Account, 90, t => history.Account = t, "Any part of an account code on the entry.", "a code, e.g. 1200");
        }

        if (history.OffersDocument)
        {
            field(history.DocumentLabel, history.Document, 130, t => history.Document = t, $"Any part of the {history.DocumentLabel.ToLowerInvariant()}.", "any part of the number");
        }

        if (history.OffersStatus)
        {
            // The Status word means something different on each history tab, so the picker lists the tab's own
            // states.
            var picker = Surfaces.Picker(170);
            picker.Margin = new Thickness(0, 3, 0, 0);
            AutomationProperties.SetName(picker, "Status filter");
            foreach (var status in history.Statuses)
            {
                picker.Items.Add(status);
            }

            // If the saved status is not among the tab's states, FindIndex gives -1, and Max lands
            // the picker on the first entry instead of showing no selection.
            picker.SelectedIndex = Math.Max(0, history.Statuses.ToList().FindIndex(s => s.Value == history.Status));
            // A cleared selection writes an empty status rather than null.
            picker.SelectionChanged += (_, _) => history.Status = (picker.SelectedItem as HistoryStatus)?.Value ?? "";
            var statusPanel = new StackPanel { Margin = new Thickness(0, 0, 12, 6) };
            statusPanel.Children.Add(new TextBlock { Text = "Status", FontFamily = Surfaces.Body, FontSize = 11, Foreground = Surfaces.InkSoftBrush });
            statusPanel.Children.Add(picker);
            statusPanel.Children.Add(LeaseSurfaces.Hint("one state, or Any", 170));
            fields.Children.Add(statusPanel);
        }

        panel.Children.Add(fields);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
        var apply = AppSurfaces.Button(ApplyAction, true, Apply);
        apply.Margin = new Thickness(0, 0, 8, 0);
        AutomationProperties.SetHelpText(apply, "Lists only what matches every field filled in");
        actions.Children.Add(apply);
        // Reset only restores the fields, so Changed is raised here to redraw the tab with them.
        var reset = AppSurfaces.Button(ResetAction, false, () => { history.Reset(); history.Changed?.Invoke(); });
        reset.Margin = new Thickness(0, 0, 8, 0);
        AutomationProperties.SetHelpText(reset, "Back to how the tab opens: from three months ago, onwards");
        actions.Children.Add(reset);
        var clear = AppSurfaces.Button(ClearAction, false, history.Clear);
        AutomationProperties.SetHelpText(clear, "Empties every field and lists every record, 200 a page");
        actions.Children.Add(clear);
        panel.Children.Add(actions);

        // The only place the filter admits which criteria are actually in force, because the grid alone cannot
        // tell "no matches" from "nothing fits the dates you filled in".
        var inForce = Surfaces.Line(history.InForceText, Colors.Transparent);
        inForce.FontFamily = Surfaces.BodySemiBold;
        inForce.Margin = new Thickness(0, 8, 0, 0);
        panel.Children.Add(inForce);
        // A problem with the filter is shown under the in-force line, so both the criteria taken
        // and the refusal are visible together.
        if (history.Problem.Length > 0)
        {
            var refusal = Surfaces.Refusal(history.Problem);
            refusal.Margin = new Thickness(0, 4, 0, 0);
            panel.Children.Add(refusal);
        }

        body.Children.Add(panel);

        void Apply()
        {
            // Changed is raised only when Apply returns false, so a refused filter still redraws
            // to show its problem. A true result is left to the model to redraw.
            if (!history.Apply())
            {
                history.Changed?.Invoke();
            }
        }
    }

    /// <summary>
    /// Previous and Next under the list, with a line saying which records the screen is holding.
    /// </summary>
    /// <param name="body">The screen's column the pager is added to.</param>
    internal static void Below(Panel body, HistoryFilterVm? history, UIElement? list)
    {
        if (history is null)
        {
            return;
        }

        // The grid beneath may hold the previous page's rows, because it was drawn before this page was read.
        if (list is not null && history.Shown == 0)
        {
            list.Visibility = Visibility.Collapsed;
        }

        var pager = new StackPanel { Tag = PagerTag, Margin = new Thickness(0, 6, 0, 4) };
        if (history.EmptyText.Length > 0)
        {
            // Says why nothing is shown, which is not the same as "no rows were read".
            pager.Children.Add(Surfaces.Line(history.EmptyText, Colors.Transparent));
        }

        var controls = new StackPanel { Orientation = Orientation.Horizontal };
        var showing = new TextBlock
        {
            Text = history.ShowingText, FontFamily = Surfaces.BodySemiBold, FontSize = 12,
            Foreground = Surfaces.InkBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0),
        };
        controls.Children.Add(showing);

        var previous = AppSurfaces.Button(PreviousAction, false, history.Previous);
        // The buttons are disabled at either end rather than left to do nothing, so the first and
        // last pages are plain to see.
        previous.IsEnabled = history.HasPrevious;
        previous.Margin = new Thickness(0, 0, 8, 0);
        controls.Children.Add(previous);

        var next = AppSurfaces.Button(NextAction, false, history.Next);
        next.IsEnabled = history.HasNext;
        controls.Children.Add(next);

        pager.Children.Add(controls);

        // With more than 200 matches the list spans pages. Only then can the totals differ from
        // what the rows on screen add up to.
        if (history.Total > HistoryFilterVm.PageSize)
        {
            pager.Children.Add(LeaseSurfaces.Hint("The totals on this screen count every match, on every page, not only the rows shown.", double.NaN));
        }

        body.Children.Add(pager);
    }
}
