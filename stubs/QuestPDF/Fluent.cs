// Stand-in for QuestPDF.Fluent (QuestPDF is not served by the package registry): the document, page and
// descriptor calls that SAPGuard's PdfReportGenerator makes. Each call builds a node of the element tree
// that Layout.cs measures, breaks into pages and draws. See README.md, "Stand-ins".

using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QuestPDF.Layout;

namespace QuestPDF.Fluent;

/// <summary>
/// Collects pages and their element trees through fluent calls, then hands them to the renderer
/// when GeneratePdf is called. Each descriptor owns one element. Container calls either fill a slot
/// or wrap it in a decorator and return that decorator's inside.
/// </summary>
public sealed class Document
{
    private readonly DocumentContainer _container = new();

    private Document() { }

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(document._container);
        return document;
    }

    public void GeneratePdf(Stream stream) => PdfRenderer.Render(_container.Pages, stream);
}

public static class DocumentContainerExtensions
{
    public static IDocumentContainer Page(this IDocumentContainer container, Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        ((DocumentContainer)container).Pages.Add(page.Model);
        return container;
    }
}

public sealed class PageDescriptor
{
    internal PageModel Model { get; } = new();

    public void Size(PageSize size) => Model.Size = size;
    public void Margin(float value) => Model.Margin = value;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Model.DefaultStyle = handler(TextStyle.Default).Over(TextStyle.Default);
    /// <summary>The stand-in lays every page out left to right (see Layout.cs).</summary>
    public void ContentFromRightToLeft() { }
    public IContainer Header() => Model.Header;
    public IContainer Content() => Model.Content;
    public IContainer Footer() => Model.Footer;
}

public sealed class ColumnDescriptor
{
    internal ColumnElement Element { get; } = new();

    public IContainer Item() => Element.Add();
}

public sealed class RowDescriptor
{
    internal RowElement Element { get; } = new();

    public IContainer RelativeItem(float size = 1) => Element.Add(new Track(false, size));
    public IContainer ConstantItem(float size) => Element.Add(new Track(true, size));
}

public sealed class TableDescriptor
{
    internal TableElement Element { get; } = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(Element));
    public IContainer Cell() => Element.AddCell();
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly TableElement _table;

    internal TableColumnsDefinitionDescriptor(TableElement table) => _table = table;

    public void RelativeColumn(float size = 1) => _table.Columns.Add(new Track(false, size));
    public void ConstantColumn(float size) => _table.Columns.Add(new Track(true, size));
}

public sealed class TextDescriptor
{
    internal TextElement Element { get; } = new();

    public TextSpanDescriptor Span(string text) => Element.Add(new TextSpanDescriptor(_ => text));
    public TextSpanDescriptor CurrentPageNumber() => Element.Add(new TextSpanDescriptor(page => page.Number.ToString()));
    public TextSpanDescriptor TotalPages() => Element.Add(new TextSpanDescriptor(page => page.Total.ToString()));
}

public sealed class TextSpanDescriptor
{
    internal Func<PageNumbers, string> Text { get; }
    internal TextStyle Style { get; private set; } = new();

    internal TextSpanDescriptor(Func<PageNumbers, string> text) => Text = text;

    public TextSpanDescriptor FontSize(float size) { Style = Style with { Size = size }; return this; }
    public TextSpanDescriptor Bold() { Style = Style with { IsBold = true }; return this; }
    public TextSpanDescriptor FontColor(Color color) { Style = Style with { Color = color }; return this; }
}

public sealed class LineDescriptor
{
    internal LineElement Element { get; }

    internal LineDescriptor(LineElement element) => Element = element;

    public LineDescriptor LineColor(Color color) { Element.Color = color; return this; }
}

public static class ContainerExtensions
{
    /// <summary>
    /// Placing a second element into a slot that is already filled replaces the first one without
    /// an error in this stub, unlike QuestPDF, which throws when a single-child container is given
    /// a second child.
    /// </summary>
    private static void Place(IContainer container, Element element) => ((Slot)container).Child = element;

    private static IContainer Decorate(IContainer container, Decorator decorator)
    {
        Place(container, decorator);
        return decorator.Inner;
    }

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var column = new ColumnDescriptor();
        handler(column);
        Place(container, column.Element);
    }

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var row = new RowDescriptor();
        handler(row);
        Place(container, row.Element);
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var table = new TableDescriptor();
        handler(table);
        Place(container, table.Element);
    }

    public static TextSpanDescriptor Text(this IContainer container, string text)
    {
        var descriptor = new TextDescriptor();
        Place(container, descriptor.Element);
        return descriptor.Span(text);
    }

    public static void Text(this IContainer container, Action<TextDescriptor> handler)
    {
        var descriptor = new TextDescriptor();
        handler(descriptor);
        Place(container, descriptor.Element);
    }

    /// <summary>
    /// The scaling argument is ignored in this stub: the image always measures at the full width
    /// with its own aspect ratio, and is drawn scaled and centred in its area. In QuestPDF, the
    /// ImageScaling value chooses how the image fits its space.
    /// </summary>
    public static void Image(this IContainer container, byte[] imageData, ImageScaling scaling) =>
        Place(container, new ImageElement(imageData));

    public static LineDescriptor LineHorizontal(this IContainer container, float thickness)
    {
        var line = new LineElement(thickness);
        Place(container, line);
        return new LineDescriptor(line);
    }

    public static void PageBreak(this IContainer container) => Place(container, new PageBreakElement());

    public static IContainer Height(this IContainer container, float value) => Decorate(container, new HeightElement(value));

    public static IContainer Background(this IContainer container, Color color) => Decorate(container, new BackgroundElement(color));

    public static IContainer Border(this IContainer container, float thickness) => Decorate(container, new BorderElement(thickness));

    public static IContainer BorderColor(this IContainer container, Color color)
    {
        ((BorderElement)((Slot)container).Owner!).Color = color;
        return container;
    }

    public static IContainer Padding(this IContainer container, float value) =>
        Decorate(container, new PaddingElement(value, value, value, value));

    public static IContainer PaddingVertical(this IContainer container, float value) =>
        Decorate(container, new PaddingElement(0, value, 0, value));

    public static IContainer PaddingTop(this IContainer container, float value) =>
        Decorate(container, new PaddingElement(0, value, 0, 0));

    public static IContainer AlignRight(this IContainer container) => Align(container, horizontal: 1);
    public static IContainer AlignCenter(this IContainer container) => Align(container, horizontal: 0.5);
    public static IContainer AlignMiddle(this IContainer container) => Align(container, vertical: 0.5);

    private static IContainer Align(IContainer container, double? horizontal = null, double? vertical = null)
    {
        // AlignCenter().AlignMiddle() sets both axes of one alignment.
        if (((Slot)container).Owner is AlignElement align && align.Child is null)
        {
            align.Horizontal ??= horizontal;
            align.Vertical ??= vertical;
            return container;
        }
        return Decorate(container, new AlignElement { Horizontal = horizontal, Vertical = vertical });
    }
}
