using System.Globalization;

namespace GardeLia.Rendering;

/// <summary>The house colours, as hex strings, shared by the exports and the shell's screens.</summary>
public static class Brand
{
    /// <summary>One theme's colours.</summary>
    public sealed record Palette(
        string Name, string Paper, string PaperShade, string Card, string Field, string Ink, string InkSoft,
        string InkDisabled, string Rule, string FieldRule, string GridLine, string Accent, string OnAccent,
        string Chrome, string OnChrome, string OnChromeSoft, string Endpaper, string Selection, string FlagTint,
        string Jade, string Affirm);

    // The accent is the exports' teal; selection is the exports' pale accent wash; the flag tint is the
    // warm red the shell checks notes against.
    public static readonly Palette Light = new(
        Name: "Light", Paper: "#FFFFFF", PaperShade: "#F6F7F8", Card: "#F2F4F5", Field: "#FFFFFF",
        Ink: "#1B2426", InkSoft: "#505C60", InkDisabled: "#8A9497", Rule: "#D5DADC", FieldRule: "#8A9497",
        GridLine: "#E3E7E8", Accent: "#0E6E6B", OnAccent: "#FFFFFF", Chrome: "#12302F", OnChrome: "#FFFFFF",
        OnChromeSoft: "#B8C9C8", Endpaper: "#B5483C", Selection: "#E6EEF4", FlagTint: "#B5483C",
        Jade: "#2E7D5B", Affirm: "#2E7D5B");

    public static readonly Palette Dark = new(
        Name: "Dark", Paper: "#161B1C", PaperShade: "#1C2224", Card: "#212829", Field: "#0F1314",
        Ink: "#E8ECEC", InkSoft: "#B0BABB", InkDisabled: "#7C8788", Rule: "#384244", FieldRule: "#7C8788",
        GridLine: "#2C3435", Accent: "#3FB3AD", OnAccent: "#0B1A1A", Chrome: "#0B1414", OnChrome: "#E8ECEC",
        OnChromeSoft: "#9DB3B1", Endpaper: "#E0897E", Selection: "#22464A", FlagTint: "#E0897E",
        Jade: "#6CC59A", Affirm: "#6CC59A");

    /// <summary>The red, green and blue of a "#RRGGBB" colour.</summary>
    public static (byte R, byte G, byte B) Rgb(string hex)
    {
        var v = int.Parse(hex.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return ((byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }

    /// <summary>The WCAG 2 contrast ratio of two colours, from 1 (the same) to 21 (black on white).</summary>
    public static double ContrastRatio(string a, string b)
    {
        static double Luminance(string hex)
        {
            var (r, g, b) = Rgb(hex);
            static double Channel(byte c) => c / 255.0 <= 0.03928 ? c / 255.0 / 12.92 : Math.Pow((c / 255.0 + 0.055) / 1.055, 2.4);
            return 0.2126 * Channel(r) + 0.7152 * Channel(g) + 0.0722 * Channel(b);
        }
        var (x, y) = (Luminance(a), Luminance(b));
        return (Math.Max(x, y) + 0.05) / (Math.Min(x, y) + 0.05);
    }
}
