using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GardeLia.Shell;

/// <summary>
/// The direct shell's licence surface: <see cref="LicenceSection"/> paints the Licence section
/// on the Admin screen; <see cref="OpenInBrowser"/> opens the product's pages.
/// </summary>
internal static class DirectDoorSurface
{
    /// <summary>The Admin screen's Licence section: the tier line, then the key box on the free tier,
    /// the missing-check note when there is no door, or the message otherwise; then the buy link
    /// (unless licensed), the latest-version link, and the link message.</summary>
    internal static void LicenceSection(
        StackPanel body,
        DirectStanding standing,
        string tierLine,
        string? message,
        bool messageOk,
        Action<string> onUnlock,
        Action onBuy,
        System.Action onLatest,
        string? linkMessage)
    {
        body.Children.Add(Surfaces.Heading("Licence"));
        body.Children.Add(Surfaces.Line(tierLine, Colors.Transparent));

        // Only the free tier gets the key box. With no door the fixed no-door sentence is shown
        // and the passed message is dropped. A licensed copy shows the message as a plain line.
        if (standing == DirectStanding.FreeTier) {
            var keyBlock = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            KeyRow(keyBlock, message, messageOk, onUnlock);
            body.Children.Add(keyBlock);
        }
        else if (standing == DirectStanding.NoDoor) {
            body.Children.Add(Surfaces.Line(DirectLicence.Words.NoDoorBody, Colors.Transparent));
        }
        else if (message is not null) {
            body.Children.Add(Surfaces.Line(message, Colors.Transparent));
        }

        var links = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        // The buy link is hidden only for a licensed copy, so a copy with no door still offers it.
        if (standing != DirectStanding.Licensed) {
            links.Children.Add(LinkButton(DirectLicence.Words.Buy, DirectLicence.Words.BuyHint, onBuy));
        }

        links.Children.Add(LinkButton(DirectLicence.Words.Latest, DirectLicence.Words.LatestHint, onLatest));
        body.Children.Add(links);

        if (linkMessage is not null) {
            body.Children.Add(Surfaces.Line(linkMessage, Colors.Transparent));
        }
    }

    /// <summary>
    /// Open an address in the visitor's own browser. Never throws at the visitor: on a webless
    /// machine the caller is told the address to type instead.
    /// </summary>
    internal static bool OpenInBrowser(string url)
    {
        try {
            // UseShellExecute hands the address to the shell, which opens the default browser
            // instead of treating the text as a program path. Disposing only frees this handle and
            // leaves the browser running. True means nothing threw, even when Process.Start
            // returns null.
            using var p = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch (System.ComponentModel.Win32Exception) {
            return false;
        }
        catch (InvalidOperationException) {
            return false;
        }
        catch (PlatformNotSupportedException) {
            return false;
        }
    }

    private static void KeyRow(Panel into, string? message, bool messageOk, Action<string> onUnlock)
    {
        into.Children.Add(new TextBlock {
            Text = DirectLicence.Words.KeyLabel,
            FontFamily = Surfaces.Body,
            FontSize = 11,
            Foreground = Surfaces.InkSoftBrush,
            Margin = new Thickness(0, 0, 0, 3),
        });

        // AcceptsReturn is off so Enter never puts a line break inside the key. Wrapping with
        // MaxHeight 90 lets a long key show across lines without the box growing past that.
        var box = Surfaces.Dressed(new TextBox {
            Width = 460,
            FontFamily = Surfaces.Figures,
            FontSize = 12,
            Padding = new Thickness(9, 6, 9, 6),
            HorizontalAlignment = HorizontalAlignment.Left,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = false,
            MaxHeight = 90,
        });
        // This gives the box the same accessible name as the label above, which is not tied to it
        // otherwise.
        AutomationProperties.SetName(box, DirectLicence.Words.KeyLabel);
        // Enter and the Unlock button send the same text. A null Text is sent as an empty string,
        // which Unlock answers with the paste-first sentence.
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { onUnlock(box.Text ?? ""); } };

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(box);
        var unlock = Surfaces.ActionButton(DirectLicence.Words.Unlock, true, () => onUnlock(box.Text ?? ""));
        unlock.Margin = new Thickness(10, 0, 0, 0);
        unlock.VerticalAlignment = VerticalAlignment.Top;
        row.Children.Add(unlock);
        into.Children.Add(row);
        into.Children.Add(Surfaces.Hint(DirectLicence.Words.KeyHint, 560));

        if (message is not null) {
            // A successful message gets a plain line, and anything else gets the refusal style.
            var line = messageOk
                ? Surfaces.Line(message, Colors.Transparent)
                : Surfaces.Refusal(message);
            line.MaxWidth = 560;
            line.Margin = new Thickness(0, 8, 0, 0);
            into.Children.Add(line);
        }
    }

    private static FrameworkElement LinkButton(string label, string hint, Action onClick)
    {
        var s = new StackPanel { Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        var b = Surfaces.ActionButton(label, false, onClick);
        b.HorizontalAlignment = HorizontalAlignment.Left;
        // The hint is also exposed as automation help text, so assistive tools get the same words
        // as the visible hint.
        AutomationProperties.SetHelpText(b, hint);
        s.Children.Add(b);
        s.Children.Add(Surfaces.Hint(hint, 560));
        return s;
    }
}
