using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using GardeLia.Rendering;

namespace GardeLia.Shell;

/// <summary>
/// The eye that shows a password as it is typed: a plain text box is drawn beside the password box,
/// one shown and one collapsed, with the eye over both. <see cref="System.Windows.Controls.PasswordBox.Password"/>
/// stays the single source the caller reads.
/// </summary>
internal static class PasswordReveal
{
    /// <summary>What the eye's AutomationProperties.Name says, by its state.</summary>
    internal const string ShowName = "Show password";
    internal const string HideName = "Hide password";

    /// <summary>The eye's own width, also what claims the box's right padding so a typed "\u2022" cannot run under it.</summary>
    private const double EyeWidth = 30;

    /// <summary>
    /// Wraps <paramref name="secret"/> in a reveal: the eye on its right, the same field and label,
    /// the same width - one of the window's panels never reshapes behind the shown password.
    /// </summary>
    /// <param name="onEnter">Enter in the shown text box; the caller supplies the confirm</param>
    internal static FrameworkElement Wrap(PasswordBox secret, Action? onEnter = null)
    {
        var field = AutomationProperties.GetName(secret);
        // The host takes over the password box's outer layout, so the panel around it keeps the
        // same size and place.
        var host = new Grid { Width = secret.Width, Margin = secret.Margin, HorizontalAlignment = secret.HorizontalAlignment, VerticalAlignment = secret.VerticalAlignment };
        var pad = secret.Padding;
        // Padding on the right keeps the typed text out from under the eye. The plain box copies
        // this padding, so both boxes line up.
        secret.Padding = new Thickness(pad.Left, pad.Top, pad.Right + EyeWidth, pad.Bottom);
        secret.Margin = new Thickness(0);
        secret.Width = double.NaN;
        secret.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;   // the width now lives on the host

        var plain = Surfaces.Dressed(new TextBox
        {
            FontFamily = secret.FontFamily, FontSize = secret.FontSize, Padding = secret.Padding,
            BorderBrush = secret.BorderBrush, Visibility = Visibility.Collapsed,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
        });
        // The plain box gets the same name as the password box, so assistive tools hear one field
        // whichever box is showing.
        AutomationProperties.SetName(plain, field);   // the pair is one field read from both sides
        plain.SetValue(Surfaces.ProductControlProperty, true);
        // The copy back only runs while the plain box is showing. Clearing it when hidden does not
        // wipe the password, and the inequality check stops a needless write.
        plain.TextChanged += (_, _) => { if (plain.Visibility == Visibility.Visible && secret.Password != plain.Text) secret.Password = plain.Text; };
        if (onEnter != null) plain.KeyDown += (_, e) => { if (e.Key == Key.Return) onEnter(); };

        var eye = new System.Windows.Controls.Button
        {
            Width = EyeWidth, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
            Margin = new Thickness(0, 1, 1, 1), Cursor = System.Windows.Input.Cursors.Hand,
            Template = EyeTemplate(),
        };
        eye.SetValue(Surfaces.ProductControlProperty, true);
        void Set(bool shown)
        {
            eye.Content = Eye(shown);
            var state = shown ? HideName : ShowName;
            eye.ToolTip = state;
            // With no field name, the eye is named by its state alone.
            AutomationProperties.SetName(eye, field.Length == 0 ? state : state + ": " + field);
        }
        Set(false);
        eye.Click += (_, _) =>
        {
            var shown = plain.Visibility != Visibility.Visible;
            // The caret goes to the end, so typing carries on after the revealed text.
            if (shown) { plain.Text = secret.Password; plain.Visibility = Visibility.Visible; secret.Visibility = Visibility.Collapsed; plain.CaretIndex = plain.Text.Length; plain.Focus(); }
            else { secret.Visibility = Visibility.Visible; plain.Visibility = Visibility.Collapsed; plain.Text = ""; secret.Focus(); }
            Set(shown);
        };

        // The order matters: the eye is added last, so it is drawn above both boxes and gets the
        // clicks.
        host.Children.Add(secret);
        host.Children.Add(plain);
        host.Children.Add(eye);
        return host;
    }

    /// <summary>The settings face's dressed button (MarkDressing) with the stone band under the keyboard focus - the switch rows' trick.</summary>
    private static ControlTemplate EyeTemplate()
    {
        var template = Pickers.MarkTemplate();
        var focus = new Trigger { Property = System.Windows.UIElement.IsKeyboardFocusedProperty, Value = true };
        focus.Setters.Add(new Setter(Border.BackgroundProperty, Surfaces.SelectionBrush, "face"));
        // Inserting at index 0 puts the focus trigger ahead of the others.
        template.Triggers.Insert(0, focus);   // above the face's pressed and hot triggers - they are equal specificity, source order wins
        return template;
    }

    /// <summary>True while the plain text is the one on show.</summary>
    internal static bool IsShown(PasswordBox secret) => secret.Visibility != Visibility.Visible;

    /// <summary>A 16-unit eye; crossed by a diagonal while the password is shown.</summary>
    private static System.Windows.UIElement Eye(bool crossed) => new System.Windows.Shapes.Path
    {
        Data = Geometry.Parse(crossed
            ? "M 0.5,5 C 3,0.8 13,0.8 15.5,5 C 13,9.2 3,9.2 0.5,5 Z "
              + "M 10.5,5 A 2.5,2.5 0 1 1 5.5,5 A 2.5,2.5 0 1 1 10.5,5 Z "
              + "M 2,9.5 L 14,0.5"
            : "M 0.5,5 C 3,0.8 13,0.8 15.5,5 C 13,9.2 3,9.2 0.5,5 Z "
              + "M 10.5,5 A 2.5,2.5 0 1 1 5.5,5 A 2.5,2.5 0 1 1 10.5,5 Z"),
        Stroke = Surfaces.InkSoftBrush,
        StrokeThickness = 1.2, StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
        StrokeStartLineCap = System.Windows.Media.PenLineCap.Round, StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
        SnapsToDevicePixels = true,
    };
}
