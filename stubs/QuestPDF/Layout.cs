// Stand-in for QuestPDF's layout engine (QuestPDF is not served by the package registry). The element tree
// that Fluent.cs builds is measured here, broken into pages (between column items, table rows and text lines)
// and drawn with PdfSharpCore, with the page's header and footer and the page numbers on every page.
// Limits of the stand-in: ContentFromRightToLeft lays the page out left to right; text is drawn unshaped
// in DejaVu Sans (Arabic letters stand unjoined, Japanese has no glyphs), and characters outside the
// Basic Multilingual Plane (emoji) are left out. See README.md, "Stand-ins".

using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Layout;

/// <summary>
/// Render first paginates every page model with one shared measuring context, so the total page
/// count is known before any page is drawn. It then draws each page with that page's PDF graphics
/// swapped into the context, and restores the measuring graphics afterwards. Pagination walks the
/// parts that Pieces yields: column items, table rows and multi-line text split apart, and
/// decorators wrap each part in a copy of themselves, with padding keeping its top only on the
/// first part and its bottom only on the last. Text is laid out again on every measure and draw,
/// against the context's current default style and page numbers.
/// </summary>
internal readonly record struct PageNumbers(int Number, int Total);

internal readonly record struct Track(bool Constant, double Size)
{
    /// <summary>Constant tracks take their size; relative tracks share what is left by weight.</summary>
    public static double[] Widths(IReadOnlyCollection<Track> tracks, double width)
    {
        var free = Math.Max(0, width - tracks.Where(t => t.Constant).Sum(t => t.Size));
        var weights = tracks.Where(t => !t.Constant).Sum(t => t.Size);
        return tracks.Select(t => t.Constant ? t.Size : weights > 0 ? free * t.Size / weights : 0).ToArray();
    }

    /// <summary>The height of the tallest slot, each measured in its track's width.</summary>
    public static double Height(LayoutContext ctx, IReadOnlyCollection<Track> tracks, IReadOnlyList<Slot> slots, double width)
    {
        var widths = Widths(tracks, width);
        return slots.Select((slot, i) => slot.Measure(ctx, widths[i]).Height).DefaultIfEmpty(0).Max();
    }

    /// <summary>Draws the slots side by side, each in its track's width.</summary>
    public static void DrawAcross(LayoutContext ctx, IReadOnlyCollection<Track> tracks, IReadOnlyList<Slot> slots, XRect area)
    {
        var widths = Widths(tracks, area.Width);
        var x = area.X;
        for (var i = 0; i < slots.Count; i++)
        {
            slots[i].Draw(ctx, new XRect(x, area.Y, widths[i], area.Height));
            x += widths[i];
        }
    }
}

internal sealed class LayoutContext
{
    private const string FontFamily = "DejaVu Sans";
    private readonly Dictionary<(double, bool), XFont> _fonts = new();

    public XGraphics Graphics { get; set; } =
        XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
    public TextStyle DefaultStyle { get; set; } = TextStyle.Default;
    public PageNumbers Page { get; set; } = new(1, 1);

    public XFont Font(double size, bool bold)
    {
        if (!_fonts.TryGetValue((size, bold), out var font))
            _fonts[(size, bold)] = font = new XFont(FontFamily, size, bold ? XFontStyle.Bold : XFontStyle.Regular,
                new XPdfFontOptions(PdfFontEncoding.Unicode));
        return font;
    }

    public static XColor ToXColor(Color color)
    {
        var rgb = int.Parse(color.Hex.TrimStart('#'), NumberStyles.HexNumber);
        return XColor.FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
    }
}

internal abstract class Element
{
    /// <summary>The width the element wants (at most <paramref name="width"/>) and the height it needs.</summary>
    public abstract XSize Measure(LayoutContext ctx, double width);

    public abstract void Draw(LayoutContext ctx, XRect area);

    /// <summary>The parts, top to bottom, that may stand on different pages.</summary>
    public virtual IEnumerable<Element> Pieces(LayoutContext ctx, double width) => [this];
}

/// <summary>An IContainer: the place of one element, empty until a fluent call fills it.</summary>
internal sealed class Slot : IContainer
{
    public Element? Child { get; set; }
    public Element? Owner { get; init; }

    public XSize Measure(LayoutContext ctx, double width) => Child?.Measure(ctx, width) ?? new XSize(0, 0);
    public void Draw(LayoutContext ctx, XRect area) => Child?.Draw(ctx, area);
    public IEnumerable<Element> Pieces(LayoutContext ctx, double width) => Child?.Pieces(ctx, width) ?? [];
}

internal sealed class DocumentContainer : IDocumentContainer
{
    public List<PageModel> Pages { get; } = [];
}

internal sealed class PageModel
{
    public PageSize Size { get; set; } = PageSizes.A4;
    public float Margin { get; set; }
    public TextStyle DefaultStyle { get; set; } = TextStyle.Default;
    public Slot Header { get; } = new();
    public Slot Content { get; } = new();
    public Slot Footer { get; } = new();
}

internal sealed class ColumnElement : Element
{
    private readonly List<Slot> _items = [];

    public Slot Add()
    {
        var slot = new Slot();
        _items.Add(slot);
        return slot;
    }

    public override XSize Measure(LayoutContext ctx, double width)
    {
        var sizes = _items.Select(i => i.Measure(ctx, width)).ToList();
        return new XSize(sizes.Select(s => s.Width).DefaultIfEmpty(0).Max(), sizes.Sum(s => s.Height));
    }

    public override void Draw(LayoutContext ctx, XRect area)
    {
        var y = area.Y;
        foreach (var item in _items)
        {
            var height = item.Measure(ctx, area.Width).Height;
            item.Draw(ctx, new XRect(area.X, y, area.Width, height));
            y += height;
        }
    }

    public override IEnumerable<Element> Pieces(LayoutContext ctx, double width) => _items.SelectMany(i => i.Pieces(ctx, width));
}

internal sealed class RowElement : Element
{
    private readonly List<Track> _tracks = [];
    private readonly List<Slot> _items = [];

    public Slot Add(Track track)
    {
        var slot = new Slot();
        _tracks.Add(track);
        _items.Add(slot);
        return slot;
    }

    public override XSize Measure(LayoutContext ctx, double width) => new(
        _tracks.Any(t => !t.Constant) ? width : Math.Min(width, Track.Widths(_tracks, width).Sum()),
        Track.Height(ctx, _tracks, _items, width));

    public override void Draw(LayoutContext ctx, XRect area) => Track.DrawAcross(ctx, _tracks, _items, area);
}

internal sealed class TableElement : Element
{
    private readonly List<Slot> _cells = [];

    public List<Track> Columns { get; } = [];

    public Slot AddCell()
    {
        var slot = new Slot();
        _cells.Add(slot);
        return slot;
    }

    private IEnumerable<Slot[]> Rows => _cells.Chunk(Math.Max(1, Columns.Count));

    public override XSize Measure(LayoutContext ctx, double width) => new(width, Rows.Sum(r => Track.Height(ctx, Columns, r, width)));

    public override void Draw(LayoutContext ctx, XRect area)
    {
        var y = area.Y;
        foreach (var row in Rows)
        {
            var height = Track.Height(ctx, Columns, row, area.Width);
            Track.DrawAcross(ctx, Columns, row, new XRect(area.X, y, area.Width, height));
            y += height;
        }
    }

    public override IEnumerable<Element> Pieces(LayoutContext ctx, double width) => Rows.Select(r => new TableRowElement(this, r));
}

internal sealed class TableRowElement(TableElement table, Slot[] cells) : Element
{
    public override XSize Measure(LayoutContext ctx, double width) => new(width, Track.Height(ctx, table.Columns, cells, width));
    public override void Draw(LayoutContext ctx, XRect area) => Track.DrawAcross(ctx, table.Columns, cells, area);
}

internal sealed class TextElement : Element
{
    private sealed record Run(string Text, XFont Font, XColor Color, double X);

    private sealed class Line
    {
        public List<Run> Runs { get; } = [];
        public double Width { get; set; }
        public double ContentWidth { get; set; }
        public double Height { get; set; }
    }

    private sealed class TextLineElement(Line line) : Element
    {
        public override XSize Measure(LayoutContext ctx, double width) => new(line.ContentWidth, line.Height);
        public override void Draw(LayoutContext ctx, XRect area) => DrawLine(ctx, line, area.X, area.Y);
    }

    private readonly List<TextSpanDescriptor> _spans = [];

    public TextSpanDescriptor Add(TextSpanDescriptor span)
    {
        _spans.Add(span);
        return span;
    }

    public override XSize Measure(LayoutContext ctx, double width)
    {
        var lines = Layout(ctx, width);
        return new XSize(lines.Max(l => l.ContentWidth), lines.Sum(l => l.Height));
    }

    public override void Draw(LayoutContext ctx, XRect area)
    {
        var y = area.Y;
        foreach (var line in Layout(ctx, area.Width))
        {
            DrawLine(ctx, line, area.X, y);
            y += line.Height;
        }
    }

    public override IEnumerable<Element> Pieces(LayoutContext ctx, double width)
    {
        var lines = Layout(ctx, width);
        return lines.Count == 1 ? [this] : lines.Select(l => new TextLineElement(l));
    }

    private static void DrawLine(LayoutContext ctx, Line line, double x, double y)
    {
        foreach (var run in line.Runs)
            ctx.Graphics.DrawString(run.Text, run.Font, new XSolidBrush(run.Color),
                new XPoint(x + run.X, y + line.Height - run.Font.GetHeight()), XStringFormats.TopLeft);
    }

    /// <summary>Breaks the spans into lines no wider than <paramref name="width"/>, between words where it can.</summary>
    private List<Line> Layout(LayoutContext ctx, double width)
    {
        var lines = new List<Line> { new() };
        foreach (var span in _spans)
        {
            var style = span.Style.Over(ctx.DefaultStyle);
            var font = ctx.Font(style.Size!.Value, style.IsBold!.Value);
            var color = LayoutContext.ToXColor(style.Color!.Value);
            var paragraphs = Printable(span.Text(ctx.Page)).Split('\n');
            for (var p = 0; p < paragraphs.Length; p++)
            {
                if (p > 0) lines.Add(new Line());
                lines[^1].Height = Math.Max(lines[^1].Height, font.GetHeight());
                foreach (Match word in Regex.Matches(paragraphs[p], @"\S+\s*|\s+"))
                    foreach (var part in FitWord(ctx, word.Value, font, width))
                    {
                        var line = lines[^1];
                        var contentWidth = ctx.Graphics.MeasureString(part.TrimEnd(), font).Width;
                        if (line.Runs.Count > 0 && line.Width + contentWidth > width)
                            lines.Add(line = new Line());
                        line.Runs.Add(new Run(part, font, color, line.Width));
                        line.ContentWidth = line.Width + contentWidth;
                        line.Width += ctx.Graphics.MeasureString(part, font).Width;
                        line.Height = Math.Max(line.Height, font.GetHeight());
                    }
            }
        }
        return lines;
    }

    /// <summary>A word wider than the whole line is cut into parts that fit.</summary>
    private static IEnumerable<string> FitWord(LayoutContext ctx, string word, XFont font, double width)
    {
        var start = 0;
        for (var end = 1; end <= word.Length; end++)
        {
            if (end - start > 1 && ctx.Graphics.MeasureString(word[start..end].TrimEnd(), font).Width > width)
            {
                yield return word[start..(end - 1)];
                start = end - 1;
            }
        }
        yield return word[start..];
    }

    /// <summary>Leaves out what DejaVu Sans cannot draw: emoji and other astral characters, variation selectors.</summary>
    private static string Printable(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var c in text)
            if (!char.IsSurrogate(c) && c is not ('\uFE0F' or '\u200D' or '\r'))
                sb.Append(c);
        return sb.ToString();
    }
}

internal sealed class ImageElement(byte[] data) : Element
{
    private XImage? _image;
    private XImage Image => _image ??= XImage.FromStream(() => new MemoryStream(data));

    public override XSize Measure(LayoutContext ctx, double width) => new(width, width * Image.PointHeight / Image.PointWidth);

    public override void Draw(LayoutContext ctx, XRect area)
    {
        var scale = Math.Min(area.Width / Image.PointWidth, area.Height / Image.PointHeight);
        var (w, h) = (Image.PointWidth * scale, Image.PointHeight * scale);
        ctx.Graphics.DrawImage(Image, area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h);
    }
}

internal sealed class LineElement(double thickness) : Element
{
    public Color Color { get; set; } = Colors.Black;

    public override XSize Measure(LayoutContext ctx, double width) => new(width, thickness);

    public override void Draw(LayoutContext ctx, XRect area) =>
        ctx.Graphics.DrawRectangle(new XSolidBrush(LayoutContext.ToXColor(Color)), area.X, area.Y, area.Width, thickness);
}

internal sealed class PageBreakElement : Element
{
    public override XSize Measure(LayoutContext ctx, double width) => new(0, 0);
    public override void Draw(LayoutContext ctx, XRect area) { }
}

/// <summary>An element around one other: the IContainer that fluent calls return is its inside.</summary>
internal abstract class Decorator : Element
{
    protected Decorator() => Inner = new Slot { Owner = this };

    public Slot Inner { get; }
    public Element? Child => Inner.Child;

    protected abstract Decorator Copy();

    public override XSize Measure(LayoutContext ctx, double width) => Inner.Measure(ctx, width);

    /// <summary>When the inside breaks over pages, each part gets its own copy of the decoration.</summary>
    public override IEnumerable<Element> Pieces(LayoutContext ctx, double width)
    {
        var pieces = Inner.Pieces(ctx, width).ToList();
        if (pieces.Count <= 1) return [this];
        return pieces.Select((piece, i) =>
        {
            if (piece is PageBreakElement) return piece;
            var copy = PieceCopy(i, pieces.Count);
            copy.Inner.Child = piece;
            return copy;
        });
    }

    protected virtual Decorator PieceCopy(int index, int count) => Copy();
}

internal sealed class PaddingElement(double left, double top, double right, double bottom) : Decorator
{
    protected override Decorator Copy() => new PaddingElement(left, top, right, bottom);

    protected override Decorator PieceCopy(int index, int count) =>
        new PaddingElement(left, index == 0 ? top : 0, right, index == count - 1 ? bottom : 0);

    public override XSize Measure(LayoutContext ctx, double width)
    {
        var inner = Inner.Measure(ctx, Math.Max(0, width - left - right));
        return new XSize(Math.Min(width, inner.Width + left + right), inner.Height + top + bottom);
    }

    public override void Draw(LayoutContext ctx, XRect area) => Inner.Draw(ctx, new XRect(area.X + left, area.Y + top,
        Math.Max(0, area.Width - left - right), Math.Max(0, area.Height - top - bottom)));

    public override IEnumerable<Element> Pieces(LayoutContext ctx, double width) =>
        base.Pieces(ctx, Math.Max(0, width - left - right));
}

internal sealed class HeightElement(double height) : Decorator
{
    protected override Decorator Copy() => new HeightElement(height);

    public override XSize Measure(LayoutContext ctx, double width) => new(Inner.Measure(ctx, width).Width, height);

    public override void Draw(LayoutContext ctx, XRect area) => Inner.Draw(ctx, new XRect(area.X, area.Y, area.Width, height));

    public override IEnumerable<Element> Pieces(LayoutContext ctx, double width) => [this];
}

internal sealed class BackgroundElement(Color color) : Decorator
{
    protected override Decorator Copy() => new BackgroundElement(color);

    public override void Draw(LayoutContext ctx, XRect area)
    {
        ctx.Graphics.DrawRectangle(new XSolidBrush(LayoutContext.ToXColor(color)), area);
        Inner.Draw(ctx, area);
    }
}

internal sealed class BorderElement(double thickness) : Decorator
{
    public Color Color { get; set; } = Colors.Black;

    protected override Decorator Copy() => new BorderElement(thickness) { Color = Color };

    public override void Draw(LayoutContext ctx, XRect area)
    {
        Inner.Draw(ctx, area);
        ctx.Graphics.DrawRectangle(new XPen(LayoutContext.ToXColor(Color), thickness), area);
    }
}

/// <summary>Gives the inside its own width (AlignLeft/Center/Right) or height (AlignMiddle) and places it.</summary>
internal sealed class AlignElement : Decorator
{
    public double? Horizontal { get; set; }
    public double? Vertical { get; set; }

    protected override Decorator Copy() => new AlignElement { Horizontal = Horizontal, Vertical = Vertical };

    public override void Draw(LayoutContext ctx, XRect area)
    {
        var size = Inner.Measure(ctx, area.Width);
        var width = Horizontal is null ? area.Width : Math.Min(size.Width, area.Width);
        var height = Vertical is null ? area.Height : Math.Min(size.Height, area.Height);
        Inner.Draw(ctx, new XRect(area.X + (area.Width - width) * (Horizontal ?? 0),
            area.Y + (area.Height - height) * (Vertical ?? 0), width, height));
    }
}

internal static class PdfRenderer
{
    private sealed record Placed(Element Piece, double Y, double Height);

    public static void Render(List<PageModel> models, Stream output)
    {
        var ctx = new LayoutContext();
        var layouts = models.Select(model => (Model: model, Pages: Paginate(ctx, model))).ToList();
        var total = layouts.Sum(l => l.Pages.Count);

        using var document = new PdfDocument();
        var number = 0;
        foreach (var (model, pages) in layouts)
        {
            ctx.DefaultStyle = model.DefaultStyle;
            var m = model.Margin;
            var width = model.Size.Width - 2 * m;
            foreach (var placed in pages)
            {
                ctx.Page = new PageNumbers(++number, total);
                var page = document.AddPage();
                page.Width = XUnit.FromPoint(model.Size.Width);
                page.Height = XUnit.FromPoint(model.Size.Height);
                var measure = ctx.Graphics;
                using (var graphics = XGraphics.FromPdfPage(page))
                {
                    ctx.Graphics = graphics;
                    var headerHeight = model.Header.Measure(ctx, width).Height;
                    var footerHeight = model.Footer.Measure(ctx, width).Height;
                    model.Header.Draw(ctx, new XRect(m, m, width, headerHeight));
                    foreach (var p in placed)
                        p.Piece.Draw(ctx, new XRect(m, m + headerHeight + p.Y, width, p.Height));
                    model.Footer.Draw(ctx, new XRect(m, model.Size.Height - m - footerHeight, width, footerHeight));
                }
                ctx.Graphics = measure;
            }
        }
        document.Save(output, false);
    }

    /// <summary>Places the content's pieces top to bottom, starting a new page where one does not fit or a page break stands.</summary>
    private static List<List<Placed>> Paginate(LayoutContext ctx, PageModel model)
    {
        ctx.DefaultStyle = model.DefaultStyle;
        var width = model.Size.Width - 2 * model.Margin;
        var bodyHeight = model.Size.Height - 2 * model.Margin
                         - model.Header.Measure(ctx, width).Height - model.Footer.Measure(ctx, width).Height;

        var pages = new List<List<Placed>> { new() };
        var y = 0d;
        foreach (var piece in model.Content.Pieces(ctx, width))
        {
            var height = piece.Measure(ctx, width).Height;
            // A piece taller than the body is still placed on a page of its own and runs past the
            // bottom of the body in this stub, whereas QuestPDF throws a layout exception for
            // content that can never fit.
            if (pages[^1].Count > 0 && (piece is PageBreakElement || y + height > bodyHeight))
            {
                pages.Add([]);
                y = 0;
            }
            if (piece is PageBreakElement) continue;
            pages[^1].Add(new Placed(piece, y, height));
            y += height;
        }
        return pages;
    }
}
