using System.Runtime.InteropServices;
using GardeLia.Rendering;
using Microsoft.Win32;

namespace GardeLia.Shell;

/// <summary>
/// The OS side of the shell's theme choice. Windows Mode is the one setting that reads
/// the OS at all: the user's AppsUseLightTheme. The title bar of every shell window follows the
/// palette whatever the choice, so a Light-chosen app on a Dark Windows is not a dark strip above a
/// light sheet.
/// </summary>
internal static class OsTheme
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    [DllImport("dwmapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
    private const int DwmwaUseImmersiveDarkMode = 20;
    private const int DwmwaUseImmersiveDarkModeBefore20H1 = 19;   // the older value, some Win10 builds

    /// <summary>True when Windows itself reads dark (the user's AppsUseLightTheme is 0).</summary>
    internal static bool WindowsIsDark()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            // Only a DWORD of exactly 0 means dark. A missing value, or one of another type, means
            // light.
            return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
        }
        catch { return false; }   // no key, no theme: Light
    }

    /// <summary>The palette Windows itself is in now (AppsUseLightTheme: 0 is Dark).</summary>
    internal static Brand.Palette Current() => WindowsIsDark() ? Brand.Dark : Brand.Light;

    /// <summary>The palette a choice means right now; the OS palette only while Windows Mode is chosen.</summary>
    internal static Brand.Palette Resolve(ThemeChoice choice) => choice switch
    {
        ThemeChoice.Light => Brand.Light,
        ThemeChoice.Dark => Brand.Dark,
        _ => Current(),
    };

    /// <summary>Paints the shell's sheets to the saved theme choice.</summary>
    internal static void Apply() => Surfaces.UseTheme(Resolve(AppSettings.Load(null).Item1.Theme));

    /// <summary>Hands a window's title bar the sheet's palette: DWMWA_USE_IMMERSIVE_DARK_MODE, attribute 20 with the older attribute 19 behind it.</summary>
    internal static void ApplyToWindowChrome(System.Windows.Window window)
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        // A window with no handle yet is skipped, so this has to be called again once the window
        // has its handle.
        if (hwnd == IntPtr.Zero) return;                 // before the handle: nothing to paint yet
        var dark = Surfaces.IsDark ? 1 : 0;
        try
        {
            // A nonzero HRESULT from attribute 20 means this build does not know it, so 19 is
            // tried next. Any result from 19 is ignored.
            if (DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref dark, sizeof(int)) != 0)
                DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkModeBefore20H1, ref dark, sizeof(int));
        }
        catch (DllNotFoundException) { /* not Windows builds */ }
    }
}
