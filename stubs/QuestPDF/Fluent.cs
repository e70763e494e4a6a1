// Stand-in for the QuestPDF library (not served by the registry): the QuestPDF.Fluent members CariHesaplarController
// calls (Document.Create/GeneratePdf, Page, Column, Row, Table, Text, borders, padding, background, alignment).
// They build the element tree of Layout.cs; GeneratePdf draws it into a real PDF with PdfSharpCore.
using PdfSharpCore.Pdf;
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document
{
    private readonly Action<IDocumentContainer> _handler;

    private Document(Action<IDocumentContainer> handler) => _handler = handler;

    public static Document Create(Action<IDocumentContainer> handler) => new(handler);

    public byte[] GeneratePdf()
    {
        FontResolver.Register();
        var container = new DocumentContainer();
        _handler(container);

        using var pdf = new PdfDocument();
        var pageNumber = 0;
        foreach (var page in container.Pages)
        {
            PageRenderer.Render(pdf, page, ref pageNumber);
        }

        using var stream = new MemoryStream();
        pdf.Save(stream, false);
        return stream.ToArray();
    }
}

internal sealed class DocumentContainer : IDocumentContainer
{
    public List<PageDescriptor> Pages { get; } = new();
}

public sealed class PageDescriptor
{
    internal PageSize PageSize { get; private set; } = PageSizes.A4;
    internal float MarginValue { get; private set; }
    internal TextStyle TextStyle { get; private set; } = TextStyle.Default;
    internal Container HeaderContainer { get; } = new();
    internal Container ContentContainer { get; } = new();
    internal Container FooterContainer { get; } = new();

    public void Size(PageSize size) => PageSize = size;

    public void Margin(float value) => MarginValue = value;

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => TextStyle = handler(TextStyle.Default);

    public IContainer Header() => HeaderContainer;

    public IContainer Content() => ContentContainer;

    public IContainer Footer() => FooterContainer;
}

public static class PageExtensions
{
    public static void Page(this IDocumentContainer document, Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        ((DocumentContainer)document).Pages.Add(page);
    }
}

public static class TextStyleExtensions
{
    public static TextStyle FontSize(this TextStyle style, float value) => new TextStyle { Size = value }.Over(style);
}

public sealed class ColumnDescriptor
{
    internal ColumnElement Column { get; } = new();

    public void Spacing(float value) => Column.Spacing = value;

    public IContainer Item()
    {
        var item = new Container();
        Column.Items.Add(item);
        return item;
    }
}

public sealed class RowDescriptor
{
    internal RowElement Row { get; } = new();

    public IContainer RelativeItem(float size = 1)
    {
        var item = new Container();
        Row.Items.Add((size, item));
        return item;
    }
}

public sealed class TableColumnsDefinitionDescriptor
{
    internal TableElement Table { get; init; } = null!;

    public void ConstantColumn(float width) => Table.Columns.Add((true, width));

    public void RelativeColumn(float size = 1) => Table.Columns.Add((false, size));
}

public sealed class TableCellDescriptor
{
    internal List<TableCell> Cells { get; init; } = null!;

    public ITableCellContainer Cell()
    {
        var cell = new TableCell();
        Cells.Add(cell);
        return cell;
    }
}

public sealed class TableDescriptor
{
    internal TableElement Table { get; } = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler)
        => handler(new TableColumnsDefinitionDescriptor { Table = Table });

    /// <summary>
    /// Header rows are laid out once, ahead of the body rows, and are not repeated when the table
    /// runs onto a further page. QuestPDF, unlike this stub, repeats the table header on every
    /// page.
    /// </summary>
    public void Header(Action<TableCellDescriptor> handler)
        => handler(new TableCellDescriptor { Cells = Table.HeaderCells });

    public ITableCellContainer Cell() => new TableCellDescriptor { Cells = Table.Cells }.Cell();
}

public sealed class TextBlockDescriptor
{
    internal TextElement Text { get; init; } = null!;

    public TextBlockDescriptor FontSize(float value)
    {
        Text.Style = new TextStyle { Size = value }.Over(Text.Style);
        return this;
    }

    public TextBlockDescriptor SemiBold()
    {
        Text.Style = new TextStyle { Bold = true }.Over(Text.Style);
        return this;
    }

    public TextBlockDescriptor FontColor(string color)
    {
        Text.Style = new TextStyle { Color = color }.Over(Text.Style);
        return this;
    }
}

public sealed class TextDescriptor
{
    internal TextElement Text { get; init; } = null!;

    public void Span(string text) => Text.Spans.Add(new TextSpan(text, false));

    public void CurrentPageNumber() => Text.Spans.Add(new TextSpan(string.Empty, true));
}

public static class ElementExtensions
{
    private static T Attach<T>(IContainer container, T element) where T : Element => ((Container)container).Set(element);

    public static IContainer Element(this IContainer container, Func<IContainer, IContainer> handler) => handler(container);

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var descriptor = new ColumnDescriptor();
        handler(descriptor);
        Attach(container, descriptor.Column);
    }

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var descriptor = new RowDescriptor();
        handler(descriptor);
        Attach(container, descriptor.Row);
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var descriptor = new TableDescriptor();
        handler(descriptor);
        Attach(container, descriptor.Table);
    }

    public static TextBlockDescriptor Text(this IContainer container, string text)
    {
        var element = Attach(container, new TextElement());
        element.Spans.Add(new TextSpan(text, false));
        return new TextBlockDescriptor { Text = element };
    }

    public static void Text(this IContainer container, Action<TextDescriptor> handler)
        => handler(new TextDescriptor { Text = Attach(container, new TextElement()) });

    public static ITableCellContainer ColumnSpan(this ITableCellContainer cell, uint columns)
    {
        ((TableCell)cell).Span = columns;
        return cell;
    }

    // Like QuestPDF, a border or padding call on a container that already is a border or padding changes it
    // instead of nesting a new one, so Border(1).BorderColor(..) is one bordered box.
    private static Border BorderOf(IContainer container) => container as Border ?? Attach(container, new Border());

    private static Padding PaddingOf(IContainer container) => container as Padding ?? Attach(container, new Padding());

    public static IContainer Border(this IContainer container, float value)
    {
        var border = BorderOf(container);
        border.Left = border.Top = border.Right = border.Bottom = value;
        return border;
    }

    public static IContainer BorderBottom(this IContainer container, float value)
    {
        var border = BorderOf(container);
        border.Bottom = value;
        return border;
    }

    public static IContainer BorderColor(this IContainer container, string color)
    {
        var border = BorderOf(container);
        border.Color = color;
        return border;
    }

    public static IContainer Padding(this IContainer container, float value)
    {
        var padding = PaddingOf(container);
        padding.Left = padding.Top = padding.Right = padding.Bottom = value;
        return padding;
    }

    public static IContainer PaddingTop(this IContainer container, float value)
    {
        var padding = PaddingOf(container);
        padding.Top = value;
        return padding;
    }

    public static IContainer PaddingVertical(this IContainer container, float value)
    {
        var padding = PaddingOf(container);
        padding.Top = padding.Bottom = value;
        return padding;
    }

    public static IContainer PaddingHorizontal(this IContainer container, float value)
    {
        var padding = PaddingOf(container);
        padding.Left = padding.Right = value;
        return padding;
    }

    public static IContainer Background(this IContainer container, string color)
        => Attach(container, new Background { Color = color });

    public static IContainer AlignRight(this IContainer container) => Attach(container, new Alignment { Align = HAlign.Right });

    public static IContainer AlignCenter(this IContainer container) => Attach(container, new Alignment { Align = HAlign.Center });
}
