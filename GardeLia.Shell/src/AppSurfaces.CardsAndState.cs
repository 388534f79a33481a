/*
 * Builds the welcome page's choice cards as fully templated buttons, lists the first-run wizard's
 * steps and the records that describe wizard fields and actions, and keeps two small state holders
 * for the review queue and the company page. Each state holder keeps references to controls and
 * callbacks that are assigned from outside before its methods run, and then rewrites those
 * controls' text, children and visibility in place. On the review queue, a PropertyChanged on
 * TickedCount flows through OnQueueChanged to RefreshTicked, which relabels both buttons and
 * rewrites the explanatory sentence. On the company page, SaveCard saves the card and then either
 * shows the refusal or runs the refresh callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using GardeLia.Kernel;

namespace GardeLia.Shell;

/// <summary>
/// The Shell's remaining presentation surfaces: the welcome page's choice cards, the
/// first-run wizard's steps, fields and actions, and the review queue's confirmation and
/// rejection steps. Brand and type come from <see cref="Surfaces"/>.
/// </summary>
public static partial class AppSurfaces
{
    /// <summary>One choice card on the welcome page: a title, a blurb and a call to action.
    /// The card is enabled only when there is something to do when it is clicked.</summary>
    private static System.Windows.Controls.Button Choice(string title, string blurb, string callToAction,
        bool primary = false, Action? onClick = null)
    {
        // Freezes each brush so it becomes read-only and can be shared by every trigger and card
        // that uses it.
        SolidColorBrush Frozen(System.Windows.Media.Color color)
        {
            var b = new SolidColorBrush(color);
            b.Freeze();
            return b;
        }
        // Blends each RGB channel linearly by t and drops alpha, so the result is always opaque;
        // for example, a channel going from 255 to 0 at t = 0.06 gives 255 - 15.3 = 239.7, which
        // rounds to 240.
        System.Windows.Media.Color Toward(System.Windows.Media.Color from, System.Windows.Media.Color to, double t)
            => System.Windows.Media.Color.FromRgb(
                (byte)Math.Round(from.R + ((to.R - from.R) * t)),
                (byte)Math.Round(from.G + ((to.G - from.G) * t)),
                (byte)Math.Round(from.B + ((to.B - from.B) * t)));
        // Own the whole face, and answer focus and mouse-over visibly.
        var template = new ControlTemplate(typeof(System.Windows.Controls.Button));
        // The border is named "face" so the triggers' setters can reach it through their target
        // name.
        var face = new FrameworkElementFactory(typeof(Border), "face");
        face.SetValue(Border.BackgroundProperty, Surfaces.CardBrush);
        face.SetValue(Border.BorderBrushProperty, Frozen(Surfaces.Rule));
        face.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        face.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        face.SetValue(Border.PaddingProperty, new Thickness(16));
        // The presenter stretches so the DockPanel inside fills the card's width, which keeps the
        // wrapped text and the bottom-docked action in line.
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        face.AppendChild(presenter);
        template.VisualTree = face;
        // Builds a trigger that fires while the given boolean property is true and sets one
        // property on the named border.
        Trigger FaceTrigger(DependencyProperty property, DependencyProperty target, object value) => new()
        {
            Property = property, Value = true, Setters = { new Setter(target, value, "face") },
        };
        // Hover darkens the card by 6% toward ink and pressing darkens it by 14%. The pressed
        // trigger is added later, so its background wins while both triggers are active.
        template.Triggers.Add(FaceTrigger(UIElement.IsMouseOverProperty, Border.BackgroundProperty,
            Frozen(Toward(Surfaces.Card, Surfaces.Ink, 0.06))));
        template.Triggers.Add(FaceTrigger(UIElement.IsMouseOverProperty, Border.BorderBrushProperty,
            Surfaces.AccentBrush));
        template.Triggers.Add(FaceTrigger(ButtonBase.IsPressedProperty, Border.BackgroundProperty,
            Frozen(Toward(Surfaces.Card, Surfaces.Ink, 0.14))));
        // FocusVisualStyle is null on the button, so this accent border, thickened to 2, is the
        // only sign of keyboard focus.
        template.Triggers.Add(FaceTrigger(UIElement.IsKeyboardFocusedProperty, Border.BorderBrushProperty,
            Surfaces.AccentBrush));
        template.Triggers.Add(FaceTrigger(UIElement.IsKeyboardFocusedProperty, Border.BorderThicknessProperty,
            new Thickness(2)));
        // The call-to-action badge is filled with the accent colour on the primary card and is
        // only outlined on the others.
        var action = new Border
        {
            Background = primary ? Surfaces.AccentBrush : Brushes.Transparent,
            BorderBrush = Surfaces.AccentBrush, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 12, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = callToAction, FontFamily = Surfaces.BodySemiBold, FontSize = 11.5,
                Foreground = primary ? Surfaces.OnAccentBrush : Surfaces.InkBrush,
            },
        };
        // Cards are a fixed 250 wide with a 12 gap on the right and stretch vertically, so cards
        // in the same row share one height.
        var block = new System.Windows.Controls.Button
        {
            Template = template, Width = 250, Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch, Cursor = Cursors.Hand,
            FocusVisualStyle = null,
            // Disabled while there is nothing to open into.
            IsEnabled = onClick != null,
            Content = new DockPanel
            {
                LastChildFill = false,
                Children =
                {
                    new TextBlock
                    {
                        Text = title, FontFamily = Surfaces.BodySemiBold, FontSize = 13, Foreground = Surfaces.InkBrush,
                        TextWrapping = TextWrapping.Wrap,
                    },
                    new TextBlock
                    {
                        Text = blurb, FontFamily = Surfaces.Body, FontSize = 11.5, Foreground = Surfaces.InkSoftBrush,
                        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0),
                    },
                    action,
                },
            },
        };
        // Only the action docks to the bottom, with LastChildFill off, so the badge sits at the
        // card's base whatever the blurb's length, while the title and blurb stack from the top in
        // order.
        foreach (UIElement child in ((DockPanel)block.Content).Children)
        {
            DockPanel.SetDock(child, (child == action) ? Dock.Bottom : Dock.Top);
        }
        // Named for its title, with the blurb as help, and marked as a product control.
        AutomationProperties.SetName(block, title);
        AutomationProperties.SetHelpText(block, blurb);
        block.SetValue(Surfaces.ProductControlProperty, true);
        // The click handler is attached only when there is a callback, matching IsEnabled above.
        if (onClick != null)
        {
            block.Click += delegate { onClick(); };
        }
        return block;
    }

    /// <summary>
    /// Pairs each wizard step with its label, in the order listed here.
    /// </summary>
    internal static readonly (WizardStep Step, string Label)[] WizardSteps = new[]
    {
        (WizardStep.Welcome, "Welcome"), (WizardStep.Entity, "Company"), (WizardStep.Tax, "Tax"),
        (WizardStep.Properties, "Properties"), (WizardStep.Opening, "Opening balances"),
        (WizardStep.Security, "Password"),
    };

    /// <summary>One field on a wizard page, with the action that may answer it.</summary>
    public sealed record WizardField(
        string Label, string Value, Action<string>? Set = null,
        IReadOnlyList<string>? Options = null, bool Masked = false, string? Rule = null,
        Action? Act = null, string? ActLabel = null,
        bool Redraws = false,
        Func<IReadOnlyList<LookupItem>>? Lookup = null,
        Func<string, string>? Typed = null,
        int MaxLength = 0);

    /// <summary>A wizard action that answers in one plain sentence.</summary>
    public sealed record WizardAction(string Label, Func<string> Do);

    private static readonly string[] YesNo = new[] { "Yes", "No" };
    /// <summary>
    /// Turns each EntityKind name into spaced words, in the order Enum.GetValues returns them, so
    /// an option's index lines up with that value order.
    /// </summary>
    private static readonly string[] EntityKindOptions =
        Enum.GetValues<EntityKind>().Select(k => SurfaceData.SplitCamel(k.ToString())).ToArray();

    /// <summary>
    /// Holds the review queue's controls and callbacks. The methods dereference proposals, vm,
    /// says, prompt, rejectSaid, reason, postTicked and reject without null checks, so these must
    /// be assigned first.
    /// </summary>
    private sealed class ReviewQueueState
    {
        public System.Windows.Controls.DataGrid proposals; public ReviewQueueVm vm;
        public System.Windows.Controls.TextBlock says;
        public int count;
        public System.Windows.Controls.StackPanel prompt; public System.Action onAcceptAll;
        public System.Windows.Controls.Button asked;
        public System.Windows.Controls.StackPanel rejectSaid; public System.Windows.Controls.TextBox reason;
        public System.Action<string> onReject; public System.Windows.Controls.Button postTicked; public System.Action onAccept;
        public System.Windows.Controls.Button reject; public System.Action cancelPost;

        internal void ToggleOnSpace(object _, System.Windows.Input.KeyEventArgs e)
        {
            // The checkbox owns its own toggle: handling a keystroke that came from the
            // check box itself would flip the item twice and leave it where it started.
            if (e.Key != Key.Space || e.OriginalSource is CheckBox)
            {
                return;
            }
            // Space does nothing unless a row is selected; when it flips a row it marks the key
            // handled so nothing else processes it.
            if (proposals.SelectedItem is ReviewItemVm row)
            {
                row.IsTicked = !row.IsTicked;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Lists every item's document in the queue, ticked or not, for the confirm-all prompt.
        /// </summary>
        internal string AllDocs() => string.Join(", ", vm.Items.Select(i => i.Doc));

        internal void RefreshSays()
        {
            // For example, with A and B ticked and a count of 3, the text reads "Post ticked posts
            // A, B; the rest stay here. Confirm all posts all 3 entries listed…"; any count of 1
            // or less takes the singular sentence.
            var ticked = vm.TickedDocs;
            // Describes in plain words what each button will do with the current ticks and the
            // count.
            says.Text = (ticked.Count == 0
                             ? "Post ticked posts only the entries you tick; nothing is ticked yet."
                             : "Post ticked posts " + string.Join(", ", ticked) + "; the rest stay here.")
                      + (count > 1 ? $" Confirm all posts all {count} entries listed; the lines of each are shown above, and it asks before anything posts." : " Confirm all posts the 1 entry listed, after asking.");
        }

        internal void AskToPostAll()
        {
            // Clears the prompt first, so asking again replaces the earlier question instead of
            // stacking a second one.
            prompt.Children.Clear();
            string said;
            // Only a count of exactly 1 reads in the singular; any other count, including 0, uses
            // the plural wording.
            if (count == 1)
            {
                said = "Post the 1 entry, " + AllDocs() + "? It posts exactly as shown above.";
            }
            else
            {
                said = $"Post all {count} entries? {AllDocs()}. Each posts exactly as shown above.";
            }
            var line = Surfaces.Line(said, Surfaces.FlagTint);
            line.FontFamily = Surfaces.BodySemiBold;
            prompt.Children.Add(line);
            var ask = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            ask.Children.Add(Button("Post", true, onAcceptAll));
            // The first time this runs with cancelPost unset, it stores CancelPost there, and
            // later prompts reuse that delegate.
            ask.Children.Add(SafeAnswer(Button("Cancel", false, cancelPost ?? (cancelPost = CancelPost))));
            prompt.Children.Add(ask);
        }

        internal void CancelPost()
        {
            // Replaces the question with a plain confirmation that nothing posted, then returns
            // focus to the button that asked, if one was recorded.
            prompt.Children.Clear();
            prompt.Children.Add(Surfaces.Line(
                count == 1 ? "Cancelled. Nothing was posted; the entry is still waiting."
                       : $"Cancelled. Nothing was posted; all {count} entries are still waiting.",
                Colors.Transparent));
            asked?.Focus();
        }

        internal void RejectTicked()
        {
            // Any earlier refusal message is cleared before the new attempt is checked.
            rejectSaid.Children.Clear();
            // An empty or whitespace-only reason stops here with a tinted message, and onReject is
            // never called.
            if (string.IsNullOrWhiteSpace(reason.Text))
            {
                rejectSaid.Children.Add(Surfaces.Line(
                    "Write the reason first: a rejection is refused without one. Nothing was rejected.",
                    Surfaces.FlagTint));
                return;
            }
            // The reason is trimmed before it is handed on.
            onReject(reason.Text.Trim());
        }

        internal void RefreshTicked()
        {
            var ticked = vm.TickedCount;
            // The flag passed is true only when a callback exists and at least one row is ticked,
            // so with nothing ticked, or no handler, both buttons get false.
            AppSurfaces.Relabel(postTicked, AppSurfaces.TickedLabel("Post ticked", ticked), onAccept != null && ticked > 0);
            AppSurfaces.Relabel(reject, AppSurfaces.TickedLabel("Reject ticked", ticked), onReject != null && ticked > 0);
            RefreshSays();
        }

        internal void OnQueueChanged(object? _, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Ignores every other property change, so relabelling happens only when the tick count
            // changes.
            if (e.PropertyName != nameof(ReviewQueueVm.TickedCount))
            {
                return;
            }
            RefreshTicked();
        }
    }

    private sealed partial class CompanyPageState
    {
        /// <summary>
        /// Holds the company page's status line, its callbacks and the card being edited.
        /// </summary>
        public System.Windows.Controls.TextBlock status; public System.Action unsaved;
        public CompanyCardVm card; public System.Action refresh;
        public System.Windows.Controls.StackPanel holder; public string said; public bool refused;

        internal void ShowRefusal(string refusal)
        {
            // A null refusal clears the status and collapses it. Any other refusal is shown on a
            // flag-tinted background and also runs the optional unsaved callback.
            status.Text = refusal == null
                ? ""
                : "Not saved yet: " + refusal + " The books keep the company as it was.";
            status.Background = refusal == null ? Brushes.Transparent : new SolidColorBrush(Surfaces.FlagTint);
            status.Visibility = refusal == null ? Visibility.Collapsed : Visibility.Visible;
            if (refusal != null)
            {
                unsaved?.Invoke();
            }
        }

        internal void SaveCard()
        {
            // Save returns null when it succeeds and refusal text when it does not. The refresh
            // callback runs only on success, so a refused save leaves the page as the user typed
            // it.
            var refusal = card.Save();
            ShowRefusal(refusal);
            if (refusal == null)
            {
                refresh();
            }
        }
    }
}
