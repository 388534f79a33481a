// Stand-in for QuestPDF, written for GardeLia (no registry here serves QuestPDF). It holds only the
// members GardeLia.Rendering/src/PdfExports.cs calls. This file: settings, units, colours, page
// sizes, text styles and font registration.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF
{
    public static class Settings
    {
        public static LicenseType? License { get; set; } // recorded only: the stand-in has no licence terms
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Professional }
    public enum Unit { Centimetre }
    public interface IContainer { }
    public interface IDocument { }

    public sealed class ImageGenerationSettings
    {
        public int RasterDpi { get; set; } = 144; // pixels per inch of the PNG pages (a PDF point is 1/72 inch)
    }

    // A colour written as "#RGB", "#RRGGBB" or "#AARRGGBB".
    public readonly struct Color
    {
        internal SKColor Value { get; }
        private Color(SKColor value) => Value = value;
        public static implicit operator Color(string hex) =>
            SKColor.TryParse(hex, out var c) ? new Color(c) : throw new ArgumentException($"not a colour: '{hex}'", nameof(hex));
    }

    // Unset parts (null) come from the enclosing style: span, then text block, then page, then Base.
    public sealed class TextStyle
    {
        internal float? Size;
        internal string[]? Families;
        internal SKColor? Colour;
        internal int? Weight;
        internal static readonly TextStyle Empty = new();
        internal static readonly TextStyle Base = new() { Size = 12, Colour = SKColors.Black, Weight = 400 };
        internal TextStyle() { }

        internal TextStyle With(Action<TextStyle> change)
        {
            var copy = (TextStyle)MemberwiseClone();
            change(copy);
            return copy;
        }

        internal TextStyle Over(TextStyle parent) => new()
        {
            Size = Size ?? parent.Size, Families = Families ?? parent.Families, Colour = Colour ?? parent.Colour, Weight = Weight ?? parent.Weight,
        };
    }
}

namespace QuestPDF.Helpers
{
    // In points (1/72 inch).
    public sealed class PageSize
    {
        internal float Width { get; }
        internal float Height { get; }
        internal PageSize(float width, float height) => (Width, Height) = (width, height);
        public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
    }

    public static class PageSizes
    {
        public static PageSize A4 => new(210 * 72 / 25.4f, 297 * 72 / 25.4f);
    }

    public static class Colors
    {
        public static class Grey
        {
            public static readonly Color Medium = "#9E9E9E";
            public static readonly Color Darken1 = "#757575";
        }
    }
}

namespace QuestPDF.Drawing
{
    public static class FontManager
    {
        // Registers the font under the family name it carries.
        public static void RegisterFont(Stream stream) => Fonts.Register(null, stream);
        // Registers the font under fontName, whatever family name it carries.
        public static void RegisterFontWithCustomName(string fontName, Stream stream) => Fonts.Register(fontName, stream);
    }
}
