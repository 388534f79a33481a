/*
 * Builds the WPF element trees for two first-run screens: a password prompt for an encrypted file
 * and a multi-step setup wizard. Each call creates a new DockPanel with a chrome bar docked on top
 * and returns it. Nothing is kept between calls, so showing a changed view model means building
 * the surface again. The caller's callbacks are wired straight to buttons, key handlers and field
 * setters. The wizard pulls its step text, fields, actions, warning and error from FirstRunVm
 * through StepContent and StepWarning, lays fields out in width-capped grids from the helpers
 * below, and draws its step strip with WizardProgress.
 */
namespace GardeLia.Shell;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using GardeLia.Kernel;

/// <summary>
/// First-run surfaces: the password prompt for an encrypted file and the setup wizard.
/// </summary>
public static partial class AppSurfaces
{
    /// <summary>Asks for the password of a file that is encrypted at rest. Deliberately not
    /// scrolled.</summary>
    public static FrameworkElement PasswordPrompt(string fileName, string? problem,
        Action<string, bool>? onSubmit = null, Action? onCancel = null)
    {
        SurfaceTrace.Rendered("PasswordPrompt");
        // LastChildFill lets the body, added after the top-docked bar, take all remaining space.
        // There is no ScrollViewer here.
        var outer = new DockPanel { Background = Surfaces.PaperBrush, LastChildFill = true };

        var bar = new Border { Background = Surfaces.ChromeBrush, Padding = new Thickness(18, 14, 18, 14) };
        var barRow = new DockPanel { LastChildFill = true };
        // The mark is docked right and added before the title, so the title, as the last child,
        // fills the rest of the row.
        var barMark = Surfaces.Mark(28, Surfaces.OnChromeBrush);
        DockPanel.SetDock(barMark, Dock.Right);
        barRow.Children.Add(barMark);
        barRow.Children.Add(new TextBlock
        {
            Text = "GardeLia", FontFamily = Surfaces.Display, FontSize = 18,
            Foreground = Surfaces.OnChromeBrush, VerticalAlignment = VerticalAlignment.Center,
        });
        bar.Child = barRow;
        DockPanel.SetDock(bar, Dock.Top);
        outer.Children.Add(bar);

        var body = new StackPanel { Margin = new Thickness(28, 24, 18, 18) };
        body.Children.Add(new TextBlock
        {
            Text = "This file is encrypted", FontFamily = Surfaces.Display, FontSize = 22,
            Foreground = Surfaces.InkBrush,
        });
        body.Children.Add(new TextBlock
        {
            Text = fileName, FontFamily = Surfaces.Figures, FontSize = 12,
            Foreground = Surfaces.InkSoftBrush, Margin = new Thickness(0, 4, 0, 14),
        });

        // The result of Dressed is used as a PasswordBox below (box.Password), so the submit paths
        // read from this same control.
        var box = Surfaces.Dressed(new PasswordBox
        {
            Width = 320, FontFamily = Surfaces.Body, FontSize = 13,
            Padding = new Thickness(9, 6, 9, 6), HorizontalAlignment = HorizontalAlignment.Left,
            BorderBrush = Surfaces.RuleBrush,
        });
        AutomationProperties.SetName(box, "Password");
        // Children are stacked in add order, so this label must go in before the wrapped box added
        // further down.
        body.Children.Add(new TextBlock
        {
            Text = "Password", FontFamily = Surfaces.Body, FontSize = 11,
            Foreground = Surfaces.InkSoftBrush, Margin = new Thickness(0, 0, 0, 3),
        });
        // Declared before the Wrap call because the submit lambda passed there reads
        // remember.IsChecked. That lambda reads the value when it runs, not when it is created.
        var remember = new CheckBox
        {
            Content = "Remember this file's password on this computer",
            IsChecked = false,
            FontFamily = Surfaces.Body,
            FontSize = 12,
            Foreground = Surfaces.InkBrush,
            Margin = new Thickness(0, 12, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // Both the wrapped box and the Open button get a submit action that reads the password and
        // checkbox at click time. If onSubmit is null, null is passed instead of an empty action.
        body.Children.Add(PasswordReveal.Wrap(box, onSubmit is null ? null : () => onSubmit(box.Password, remember.IsChecked == true)));
        body.Children.Add(remember);
        body.Children.Add(new TextBlock
        {
            Text = "Only for your Windows account, only on this computer. You can undo it in Settings.",
            FontFamily = Surfaces.Body, FontSize = 11,
            Foreground = Surfaces.InkSoftBrush, Margin = new Thickness(24, 2, 0, 0),
        });
        // The alert is shown only for a non-empty problem; an empty string shows nothing. It is
        // capped at the wizard's field width.
        if (!string.IsNullOrEmpty(problem))
        {
            var alert = Surfaces.Refusal(problem);
            alert.MaxWidth = WizardFieldW;
            alert.HorizontalAlignment = HorizontalAlignment.Left;
            alert.Margin = new Thickness(0, 12, 0, 0);
            body.Children.Add(alert);
        }

        // Enter in the box submits just as Open does. With a null onSubmit, the ?. makes it do
        // nothing. IsChecked == true turns an unset (null) checkbox into false.
        box.KeyDown += (_, key) => { if (key.Key == Key.Enter) onSubmit?.Invoke(box.Password, remember.IsChecked == true); };

        var choices = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
        choices.Children.Add(Button("Open", true, onSubmit is null ? null : () => onSubmit(box.Password, remember.IsChecked == true)));
        choices.Children.Add(Button("Cancel", false, onCancel));
        body.Children.Add(choices);

        outer.Children.Add(body);
        return outer;
    }

    /// <summary>The setup wizard: a chrome bar with the brand and an optional close menu,
    /// the scrolled step content, and a fixed bottom band holding the refusal and the
    /// Back/Continue buttons. `onDownloadTemplate` / `onImportSpreadsheet` add the
    /// spreadsheet channels on the opening-balance step when both are given.
    /// </summary>
    public static FrameworkElement Wizard(FirstRunVm vm, Action? onNext = null, Action? onBack = null,
        Action? onRefresh = null, Action? onCancel = null, Action? onDownloadTemplate = null,
        Action? onImportSpreadsheet = null)
    {
        SurfaceTrace.Rendered("Wizard");
        var outer = new DockPanel { Background = Surfaces.PaperBrush, LastChildFill = true };

        // Brand + close, a chrome bar in the shell's mix rather than a strip of text.
        var bar = new Border { Background = Surfaces.ChromeBrush, Padding = new Thickness(18, 14, 18, 14) };
        var barRow = new DockPanel { LastChildFill = true };
        var brand = new StackPanel();
        brand.Children.Add(new TextBlock
        { Text = "GardeLia", FontFamily = Surfaces.Display, FontSize = 18, Foreground = Surfaces.OnChromeBrush });
        brand.Children.Add(new TextBlock
        { Text = "Setting up your books", FontFamily = Surfaces.Body, FontSize = 11, Foreground = Surfaces.OnChromeSoftBrush, Margin = new Thickness(0, 2, 0, 0) });
        var barMark = Surfaces.Mark(34, Surfaces.OnChromeBrush);
        DockPanel.SetDock(barMark, Dock.Right);
        barRow.Children.Add(barMark);
        // The close menu exists only when onCancel is given; otherwise the row holds just the mark
        // and the brand.
        if (onCancel is not null)
        {
            // Right-docked and declared BEFORE the brand so it keeps its width: a LastChildFill
            // dock gives the last-ADDED child the remaining space, and the brand owns that seat.
            var close = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 16, 0) };
            // The menu gets a single entry, "Close setup…", bound to onCancel.
            FileMenu(close, null, [("Close setup…", onCancel, null)]);
            DockPanel.SetDock(close, Dock.Right);
            barRow.Children.Add(close);
        }
        // Added last so the brand takes the space left between the right-docked children.
        barRow.Children.Add(brand);
        bar.Child = barRow;
        DockPanel.SetDock(bar, Dock.Top);
        outer.Children.Add(bar);

        var content = new StackPanel { Margin = new Thickness(28, 20, 18, 18) };
        // A fixed bottom band outside the scroller, for the refusal and the navigation
        // buttons, so they stay on screen on every step.
        var notices = new StackPanel { Margin = new Thickness(28, 0, 18, 18) };
        // The band is docked bottom and added before the scroller. Because the scroller is added
        // last, it fills only the space between the top bar and this band.
        DockPanel.SetDock(notices, Dock.Bottom);
        outer.Children.Add(notices);
        var scroll = new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
            Background = Brushes.Transparent,
        };
        AutomationProperties.SetName(scroll, WizardScrollName);
        // An implicit style keyed by the ScrollBar type in outer's resources applies to every
        // scroll bar inside outer, including the scroller's own.
        outer.Resources[typeof(System.Windows.Controls.Primitives.ScrollBar)] = Surfaces.ScrollBarStyle();

        content.Children.Add(WizardProgress(vm.Step));
        // StepContent returns the heading, prose, field list and extra actions for vm's current
        // step.
        var (heading, prose, fields, actions) = StepContent(vm);
        content.Children.Add(new TextBlock
        { Text = heading, FontFamily = Surfaces.Display, FontSize = 22, Foreground = Surfaces.InkBrush });
        content.Children.Add(new TextBlock
        {
            Text = prose,
            FontFamily = Surfaces.Body, FontSize = 12.5, Foreground = Surfaces.InkSoftBrush,
            TextWrapping = TextWrapping.Wrap, MaxWidth = 620, HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 6, 0, 16),
        });
        // Each field becomes a panel: a label, its control (with a button beside it if it has an
        // Act), and an optional rule hint. The panel is wrapped in a FieldColumn.
        foreach (var field in fields)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            panel.Children.Add(new TextBlock
            { Text = field.Label, FontFamily = Surfaces.Body, FontSize = 11, Foreground = Surfaces.InkSoftBrush });
            // A field with an Act gets its button right beside it.
            if (field.Act is not null)
            {
                // FieldRow puts the stretched control in column 0 and the act button in column 1,
                // which is Auto width.
                var row = FieldRow(Stretched(WizardControl(field)));
                // The label defaults to "Remove". The automation name adds the field label, e.g. a
                // field labelled "Account 2" gets "Remove Account 2". This branch gets neither the
                // redraw wrapper nor the error border.
                var act = Button(field.ActLabel ?? "Remove", primary: false, () => field.Act());
                AutomationProperties.SetName(act, (field.ActLabel ?? "Remove") + " " + field.Label);
                Grid.SetColumn(act, 1);
                row.Children.Add(act);
                panel.Children.Add(row);
            }
            else
            {
                // A field that redraws the step refreshes after every change.
                var live = field;
                if (field.Redraws && field.Set is { } inner)
                {
                    // The with-expression copies the field record with a new Set. The original
                    // setter runs first, then onRefresh, so the refresh sees the updated value.
                    live = field with { Set = text => { inner(text); onRefresh?.Invoke(); } };
                }
                // A field in error gets a thicker border.
                var invalid = vm.FieldsInError.Contains(field.Label);
                var fieldControl = Stretched(WizardControl(live));
                if (invalid)
                {
                    // TypedBoxes also reaches boxes nested in composite controls, so each text or
                    // password box in the field gets the border.
                    foreach (var control in TypedBoxes(fieldControl))
                    { control.BorderBrush = Surfaces.EndpaperBrush; control.BorderThickness = new Thickness(2); }
                }
                panel.Children.Add(fieldControl);
            }
            if (field.Rule is not null)
            {
                panel.Children.Add(Surfaces.Hint(field.Rule, WizardFieldW));
            }
            // Act fields go uncapped here because FieldRow already caps the control's column. The
            // act button can then sit beyond the cap.
            content.Children.Add(FieldColumn(panel, field.Act is null));
        }
        // The button row is built only when the step has actions. The template and import buttons
        // sit inside this block, so on the Opening step they need at least one action and both
        // callbacks.
        if (actions.Length > 0)
        {
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 8) };
            foreach (var action in actions)
            {
                buttons.Children.Add(Button(action.Label, primary: false, () => action.Do()));
            }
            if (vm.Step == WizardStep.Opening && onDownloadTemplate is not null && onImportSpreadsheet is not null)
            {
                buttons.Children.Add(Button("Download template", primary: false, onDownloadTemplate));
                buttons.Children.Add(Button("Import from spreadsheet", primary: false, onImportSpreadsheet));
            }
            content.Children.Add(buttons);
        }
        // The step notice only ever shows on the Opening step, with a transparent background. The
        // warning below can show on any step.
        if (vm.Step == WizardStep.Opening)
        {
            if (vm.StepNotice is { } stepNotice)
            {
                var notice = Surfaces.Line(stepNotice, Colors.Transparent);
                notice.MaxWidth = WizardFieldW;
                notice.HorizontalAlignment = HorizontalAlignment.Left;
                content.Children.Add(notice);
            }
        }
        var warning = StepWarning(vm);
        if (warning is not null)
        {
            var alert = Surfaces.Line(warning, Surfaces.FlagTint);
            alert.FontFamily = Surfaces.BodySemiBold;
            alert.MaxWidth = WizardFieldW;
            alert.HorizontalAlignment = HorizontalAlignment.Left;
            alert.Margin = new Thickness(0, 4, 0, 8);
            AutomationProperties.SetName(alert, "Warning");
            content.Children.Add(alert);
        }
        // The validation error goes in the fixed bottom band, not the scroller, so it stays
        // visible however far the step is scrolled.
        if (vm.ValidationError is not null)
        {
            var alert = Surfaces.Refusal(vm.ValidationError);
            alert.MaxWidth = WizardFieldW;
            alert.HorizontalAlignment = HorizontalAlignment.Left;
            alert.Margin = new Thickness(0, 10, 0, 0);
            notices.Children.Add(alert);
        }

        // Back and Continue sit in the bottom band, outside the scroller.
        var nav = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
        // The Welcome step has no Back button. Every other step shows Back wired to onBack.
        if (vm.Step != WizardStep.Welcome)
        {
            nav.Children.Add(Button("Back", primary: false, onBack));
        }
        // Only the Security step labels the primary button "Create my books". Both labels call
        // onNext.
        nav.Children.Add(Button(vm.Step == WizardStep.Security ? "Create my books" : "Continue", primary: true, onNext));
        notices.Children.Add(nav);

        // The scroller must be the last child so LastChildFill gives it the space left by the top
        // bar and the bottom band.
        outer.Children.Add(scroll);
        return outer;
    }

    /// <summary>
    /// A field column: the field's star column, capped at WizardFieldW when
    /// <paramref name="capped"/>, and a near-zero star column that takes the remainder.
    /// </summary>
    private static Grid FieldColumn(FrameworkElement field, bool capped)
    {
        // With no cap reached, the two star columns split space 1 to 0.0001. For example, 500 px
        // splits to about 499.95 and 0.05, so the field takes nearly all of it. Once the first
        // column reaches WizardFieldW, the second column takes the rest and the field stays
        // left-aligned at the cap.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(capped
            ? new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MaxWidth = WizardFieldW }
            : new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.000_1, GridUnitType.Star) });
        grid.Children.Add(field);
        return grid;
    }

    /// <summary>A field whose text box stretches to the cap and whose trailing control sits
    /// start-aligned.</summary>
    private static Grid FieldRow(FrameworkElement control)
    {
        var grid = new Grid();
        // Three columns: the capped input, an Auto column for the trailing button, and a near-zero
        // star column for leftover width, so the button sits right after the input.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MaxWidth = WizardFieldW });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.000_1, GridUnitType.Star) });
        grid.Children.Add(control);
        return grid;
    }

    /// <summary>A field's input stretches to the width of its column.</summary>
    private static FrameworkElement Stretched(FrameworkElement control)
    {
        // NaN means Auto width in WPF. This clears any fixed Width, such as the PasswordBox's 320,
        // so Stretch can fill the column.
        control.Width = double.NaN;
        control.HorizontalAlignment = HorizontalAlignment.Stretch;
        return control;
    }

    /// <summary>A field's text box(es): the control itself when it is one, otherwise the
    /// text and password boxes among its logical descendants.</summary>
    private static IEnumerable<Control> TypedBoxes(FrameworkElement control)
        => control is TextBox or PasswordBox
            ? [(Control)control]
            : LogicalDescendants(control).Where(d => d is TextBox or PasswordBox).Cast<Control>();

    /// <summary>Depth-first over the LOGICAL descendants only.</summary>
    private static IEnumerable<DependencyObject> LogicalDescendants(DependencyObject root)
    {
        // GetChildren can yield plain objects such as string content; OfType keeps only
        // DependencyObjects. Template parts that are only in the visual tree are not visited. Each
        // child is yielded before its own descendants.
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            yield return child;
            foreach (var deeper in LogicalDescendants(child)) yield return deeper;
        }
    }

    /// <summary>The progress strip is static text: a heading and one capped cell per
    /// step.</summary>
    internal static FrameworkElement WizardProgress(WizardStep current)
    {
        // A step missing from WizardSteps falls back to the last entry, so it shows as the final
        // step with every earlier one marked done.
        var index = Array.FindIndex(WizardSteps, x => x.Step == current);
        if (index < 0)
        {
            index = WizardSteps.Length - 1;
        }

        var progress = new StackPanel { Margin = new Thickness(0, 0, 0, 20) };
        var heading = new TextBlock
        {
            Text = $"Step {index + 1} of {WizardSteps.Length} · {WizardSteps[index].Label}", FontFamily = Surfaces.BodySemiBold, FontSize = 12,
            Foreground = Surfaces.InkBrush, Margin = new Thickness(0, 0, 0, 8),
        };
        AutomationProperties.SetName(heading, "Progress");
        progress.Children.Add(heading);

        var strip = new Grid();
        for (var i = 0; i < WizardSteps.Length; i++)
        {
            // Each step cell is capped at StripCellW. The trailing near-zero star column takes any
            // extra width so the strip does not stretch past the caps.
            strip.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MaxWidth = StripCellW });
        }
        strip.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.000_1, GridUnitType.Star) });

        for (var i = 0; i < WizardSteps.Length; i++)
        {
            // With index 2, cells 0 and 1 are done, cell 2 is current, and the rest are to do.
            var done = i < index;
            var isCurrent = i == index;
            var cell = new StackPanel { Margin = new Thickness(0, 0, 6, 0) };
            Grid.SetColumn(cell, i);
            // The current step's bar is 8 tall, the others 6. Each sits bottom-aligned in an
            // 8-high Border, so all bars share a baseline and the strip's height does not change.
            var step = new Border
            {
                Height = isCurrent ? 8 : 6,
                CornerRadius = new CornerRadius(3),
                VerticalAlignment = VerticalAlignment.Bottom,
                Background = done || isCurrent ? Surfaces.AccentBrush : Brushes.Transparent,
                BorderBrush = done || isCurrent ? Surfaces.AccentBrush : Surfaces.RuleBrush,
                BorderThickness = new Thickness(1),
            };
            // Each bar's automation name states its label and its status as done, current step or
            // to do.
            AutomationProperties.SetName(step, WizardSteps[i].Label + ": " + (done ? "done" : isCurrent ? "current step" : "to do"));
            cell.Children.Add(new Border { Height = 8, Child = step });
            cell.Children.Add(new TextBlock
            {
                Text = WizardSteps[i].Label,
                FontFamily = isCurrent ? Surfaces.BodySemiBold : Surfaces.Body,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Foreground = done || isCurrent ? Surfaces.InkBrush : Surfaces.InkSoftBrush,
                Margin = new Thickness(0, 4, 0, 0),
            });
            strip.Children.Add(cell);
        }

        progress.Children.Add(strip);
        return progress;
    }
}
