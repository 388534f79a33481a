using System.Windows;
using System.Windows.Controls;
using GardeLia.Kernel;
using static GardeLia.Shell.Surfaces;

namespace GardeLia.Shell;

/// <summary>The surface shell's host for the register. It draws a button for each form and, beneath
/// them, either the notice or the entry that is open.</summary>
public sealed class RegisterHost
{
    /// <summary>
    /// Null while no entry is open. The notice and the entry are never drawn together.
    /// </summary>
    private readonly RegisterEntryVm? _open;
    private readonly string? _notice;
    private readonly Action<RegisterForm> _onOpen;
    private readonly Action _onSave;
    private readonly Action _onCancel;

    public RegisterHost(RegisterEntryVm? open, string? notice,
        Action<RegisterForm> onOpen, Action onSave, Action onCancel)
        => (_open, _notice, _onOpen, _onSave, _onCancel) = (open, notice, onOpen, onSave, onCancel);

    public required RegisterForm LastForm { get; init; }

    /// <summary>The buttons that open each form. Below them comes the notice while no entry is open, or
    /// the open entry when it is one of these forms.</summary>
    public void Draw(Panel body, params IReadOnlyList<RegisterForm> forms)
    {
        // This shortcut applies only when the open entry belongs to this host's forms and a tab is
        // already in the body. Otherwise the full button row is drawn.
        if (_open is not null && forms.Contains(_open.Form))
        {
            // When a tab is already in the body, everything after the last tab is cleared and the
            // entry is drawn in its place, so the tab stays where it was.
            var kept = body.Children.OfType<UIElement>().ToList();
            var restart = kept.FindLastIndex(IsTab);
            if (restart >= 0)
            {
                // Removing from the end back to just past the tab keeps the tab and everything
                // before it in place.
                for (var i = kept.Count - 1; i > restart; i--)
                    body.Children.Remove(kept[i]);
                body.Children.Add(RegisterEntrySurface.Panel(_open, _onSave, _onCancel));
                // The buttons are not drawn again here, since they sit before the tab and are
                // kept.
                return;
            }
        }

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        foreach (var form in forms)
            buttons.Children.Add(ActionButton(RegisterEntrySurface.OpenLabel(form), false, () => _onOpen(form)));
        body.Children.Add(buttons);
        // The notice shows only while no entry is open and only among the forms it belongs to.
        if (_notice is not null && _open is null && forms.Contains(LastForm))
            body.Children.Add(Line(_notice, System.Windows.Media.Colors.Transparent));
        // Drawn after the notice check, so an open entry shows beneath the buttons and no notice
        // appears.
        if (_open is not null && forms.Contains(_open.Form))
            body.Children.Add(RegisterEntrySurface.Panel(_open, _onSave, _onCancel));
    }
}
