using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GardeLia.Shell;

/// <summary>Selects the whole value of a text or password field when keyboard focus reaches
/// it from the keyboard. A focus that follows a mouse press leaves the value alone. Held on
/// registration rather than on each field, and scoped by Quiet() where the focus is set from
/// program state rather than reached by the hand.</summary>
static class FocusSelect
{
    static bool _registered, _pressed;
    static int _quiet;

    internal static void Register()
    {
        // Registering twice would attach every class handler twice.
        if (_registered) return;
        _registered = true;
        foreach (var t in new System.Type[] { typeof(TextBox), typeof(PasswordBox) })
        {
            // The trailing true makes these handlers run even when a control has already marked
            // the event handled.
            EventManager.RegisterClassHandler(t, UIElement.PreviewMouseDownEvent,
                new MouseButtonEventHandler((_, _) => _pressed = true), true);
            EventManager.RegisterClassHandler(t, UIElement.PreviewMouseUpEvent,
                new MouseButtonEventHandler((_, _) => _pressed = false), true);
            EventManager.RegisterClassHandler(t, UIElement.GotKeyboardFocusEvent,
                new KeyboardFocusChangedEventHandler(OnGotKeyboardFocus), true);
        }
        // Any key going down in any window clears the mouse flag, so a keyboard arrival is
        // not taken for a click.
        EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewKeyDownEvent,
            new KeyEventHandler((_, _) => _pressed = false), true);
    }

    /// <summary>For the duration of the returned scope a focus arrival selects nothing, for
    /// focus set from program state. Scopes nest; disposing one more than once has no further
    /// effect.</summary>
    internal static System.IDisposable Quiet()
    {
        _quiet++;
        return new Scope();
    }

    sealed class Scope : System.IDisposable
    {
        bool _done;
        public void Dispose()
        {
            // Without this guard a repeated Dispose would lower the count below the open scopes
            // and end an outer Quiet early.
            if (_done) return;
            _done = true;
            _quiet--;
        }
    }

    static void OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Only the field that itself takes focus acts, not an ancestor the event passes through.
        // Focus arriving from outside the application, with no previous focus, selects nothing.
        if (!ReferenceEquals(e.NewFocus, sender) || e.OldFocus is null) return;
        // A recorded press or a button still held counts as a mouse arrival.
        bool typed = _pressed
            || Mouse.LeftButton == MouseButtonState.Pressed
            || Mouse.RightButton == MouseButtonState.Pressed;
        // Cleared on every arrival so a stale press cannot mark a later keyboard arrival as a
        // click.
        _pressed = false;
        if (typed || _quiet > 0) return;
        if (sender is TextBox tb) tb.SelectAll();
        else if (sender is PasswordBox pb) pb.SelectAll();
    }
}
