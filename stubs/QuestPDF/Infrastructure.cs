// Stand-in for QuestPDF (QuestPDF.Infrastructure and QuestPDF.Settings), which the package registry does not serve.
// Holds only the members that SAPGuard's PdfReportGenerator uses; written from those calls. See README.md, "Stand-ins".

using QuestPDF.Infrastructure;

namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>Kept for the caller; the stand-in has no licence of its own to check.</summary>
        public static LicenseType License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    /// <summary>
    /// Only Community here; QuestPDF's LicenseType also has Professional and Enterprise.
    /// </summary>
    public enum LicenseType { Community }

    public enum ImageScaling { FitArea }

    /// <summary>A place in the layout that takes exactly one element.</summary>
    public interface IContainer;

    /// <summary>The document being composed: pages are added to it.</summary>
    public interface IDocumentContainer;

    /// <summary>A colour, written and read as "#RRGGBB".</summary>
    public readonly struct Color(string hex)
    {
        public string Hex { get; } = hex;
        public static implicit operator string(Color color) => color.Hex;
        public static implicit operator Color(string hex) => new(hex);
        public override string ToString() => Hex;
    }

    /// <summary>Font size, weight and colour of a text; unset values come from the page's default style.</summary>
    public sealed record TextStyle
    {
        internal float? Size { get; init; }
        internal bool? IsBold { get; init; }
        internal Color? Color { get; init; }

        internal static TextStyle Default { get; } = new() { Size = 12, IsBold = false, Color = "#000000" };

        public TextStyle FontSize(float size) => this with { Size = size };

        internal TextStyle Over(TextStyle fallback) => new()
        {
            Size = Size ?? fallback.Size,
            IsBold = IsBold ?? fallback.IsBold,
            Color = Color ?? fallback.Color
        };
    }
}
