using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using GardeLia.Kernel;
using GardeLia.Rendering;
using static GardeLia.Rendering.Brand;
using GardeLia.RealEstate;

namespace GardeLia.Shell;

/// <summary>
/// The capture mode's <b>shots</b> command — renders the app's surfaces to PNG for review:
/// the first-run wizard at each step, the password prompt, then the money-path surfaces
/// (<see cref="ShotsMoney"/>) and the rest (<see cref="ShotsMore"/>).
/// </summary>
internal static class Shots
{
    /// <summary>
    /// The scratch files' saved settings take this theme so their captures match the palette chosen
    /// in Run.
    /// </summary>
    internal static ThemeChoice ShotTheme => Surfaces.IsDark ? ThemeChoice.Dark : ThemeChoice.Light;

    internal static int Run(string outDir, Palette palette)
    {
        // The palette is applied before any window is built, so every capture uses it.
        Surfaces.UseTheme(palette);
        Directory.CreateDirectory(outDir);
        var written = new List<string>();
        // Every capture is 1280 wide; only the height varies, 900 unless a caller asks for more.
        void capture(MainWindow window, string name, int height = 900)
        {
            var path = Path.Combine(outDir, name + ".png");
            window.CaptureTo(path, 1280, height);
            written.Add(name);
        }

        // Startup — the first-run wizard at every step, from a window whose settings file
        // is never written.
        var settingsPath = Path.Combine(outDir, "shots-settings-never-written.json");
        foreach (var step in new[] { WizardStep.Welcome, WizardStep.Entity, WizardStep.Tax,
                                      WizardStep.Properties, WizardStep.Opening, WizardStep.Security })
        {
            // A fresh window per step keeps state from one wizard step out of the next capture.
            var window = new MainWindow(settingsPath);
            window.StartWizardWith(new FirstRunVm { Step = step });
            capture(window, $"wizard-{(int)step + 1}-{step.ToString().ToLowerInvariant()}-empty");
        }
        // half the form spelled, the meter beside it
        {
            var window = new MainWindow(settingsPath);
            var vm = new FirstRunVm { Step = WizardStep.Security, Password = "Ledger-42-pearl" };
            window.StartWizardWith(vm);
            capture(window, "wizard-6-security-half");
            // the show control toggled — the mask opens
            if (window.Content is FrameworkElement root)
            {
                // The tree is measured and arranged at the capture size first, so the button is in
                // a laid-out tree before it is searched.
                var eye = Gate.Descendants<Button>(Measure(root))
                    .FirstOrDefault(b => (AutomationProperties.GetName(b) ?? "").StartsWith("Show password"));
                // If no button's automation name starts with "Show password", nothing is clicked
                // and the next capture repeats the masked state.
                eye?.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
            capture(window, "wizard-6-security-shown");
        }
        // the refused password — an error, nothing lost
        {
            var window = new MainWindow(settingsPath);
            var vm = new FirstRunVm { Step = WizardStep.Security,
                Password = "Ledger-42-pearl", PasswordConfirm = "Ledger-42-pear" };
            // The error is set before the window starts, so it is on screen at the first render.
            vm.ValidationError = vm.ValidateStep();
            window.StartWizardWith(vm);
            capture(window, "wizard-6-security-error");
        }
        // the password prompt before its file is open
        {
            var window = new MainWindow(settingsPath);
            // The same window is routed twice; the second call carries the refusal text.
            window.RouteToPasswordPrompt("Pearl Crescent.books", null);
            capture(window, "prompt-empty", 600);
            // the prompt's own refusal
            window.RouteToPasswordPrompt("Pearl Crescent.books",
                "That password did not open the file. If the password is right, the file may not be a GardeLia file, or it may be damaged.");
            capture(window, "prompt-error", 600);
        }

        // The money-path surfaces — the empty pages, the journal entry, the bill validation
        // errors — from a new scratch file.
        ShotsMoney.Run(outDir, (w, name, h) => capture(w, name, h));

        // The leases, master data, reports, export-dialog and filled-books surfaces.
        ShotsMore.Run(outDir, (w, name, h) => capture(w, name, h));

        // The count covers all three parts, since ShotsMoney and ShotsMore report through the same
        // capture.
        Console.WriteLine($"{written.Count} shots ({palette.Name}) to {Path.GetFullPath(outDir)}");
        foreach (var name in written) Console.WriteLine($"  {name}.png");
        return 0;
    }

    /// <summary>
    /// Forces a synchronous layout pass at the capture size, 1280 by 900.
    /// </summary>
    private static FrameworkElement Measure(FrameworkElement el)
    {
        el.Measure(new Size(1280, 900));
        el.Arrange(new Rect(0, 0, 1280, 900));
        el.UpdateLayout();
        return el;
    }
}
