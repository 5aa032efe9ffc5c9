// Stand-in for QuestPDF.Helpers (QuestPDF is not served by the package registry): the page size and the
// Material Design palette colours that SAPGuard's PdfReportGenerator names. See README.md, "Stand-ins".

using QuestPDF.Infrastructure;

namespace QuestPDF.Helpers;

/// <summary>A page size in points (1/72 inch).</summary>
public sealed record PageSize(float Width, float Height);

public static class PageSizes
{
    public static PageSize A4 { get; } = new(595.28f, 841.89f);
}

public static class Colors
{
    public static Color White { get; } = "#FFFFFF";
    public static Color Black { get; } = "#000000";

    public static class Red
    {
        public static Color Darken1 { get; } = "#E53935";
        public static Color Darken2 { get; } = "#D32F2F";
        public static Color Darken3 { get; } = "#C62828";
    }

    public static class Orange
    {
        public static Color Lighten2 { get; } = "#FFB74D";
        public static Color Darken1 { get; } = "#FB8C00";
        public static Color Darken2 { get; } = "#F57C00";
        public static Color Darken3 { get; } = "#EF6C00";
    }

    public static class Yellow
    {
        public static Color Darken1 { get; } = "#FDD835";
        public static Color Darken3 { get; } = "#F9A825";
    }

    public static class Green
    {
        public static Color Darken1 { get; } = "#43A047";
        public static Color Darken2 { get; } = "#388E3C";
    }

    public static class Teal
    {
        public static Color Darken1 { get; } = "#00897B";
    }

    public static class Blue
    {
        public static Color Lighten2 { get; } = "#64B5F6";
        public static Color Darken2 { get; } = "#1976D2";
        public static Color Darken3 { get; } = "#1565C0";
    }

    public static class Grey
    {
        public static Color Lighten4 { get; } = "#F5F5F5";
        public static Color Lighten3 { get; } = "#EEEEEE";
        public static Color Lighten2 { get; } = "#E0E0E0";
        public static Color Medium { get; } = "#9E9E9E";
        public static Color Darken1 { get; } = "#757575";
        public static Color Darken2 { get; } = "#616161";
        public static Color Darken3 { get; } = "#424242";
    }
}
