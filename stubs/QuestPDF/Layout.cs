// Stand-in for the QuestPDF library (not served by the registry): the small layout engine behind the fluent calls.
// Every element is laid out into horizontal bands (a text line, a table row, a padding strip); pages break between bands.
// Drawing goes to PdfSharpCore with a Unicode TrueType font (FontResolver.cs), so Turkish letters stay readable.
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

internal enum HAlign
{
    Left,
    Center,
    Right
}

/// <summary>One horizontal strip of the layout: its height and how to draw it at a top-left point.</summary>
internal sealed record Band(float Height, Action<DrawContext, float, float> Draw)
{
    public static Band Empty(float height) => new(height, (_, _, _) => { });
}

internal sealed record DrawContext(XGraphics Graphics, int PageNumber);

/// <summary>What an element inherits from its parents while it is laid out.</summary>
internal sealed record Scope(XGraphics Measure, TextStyle Style, HAlign Align, Dictionary<(float, bool), XFont> Fonts)
{
    public XFont Font(TextStyle style)
    {
        var key = (style.Size ?? 12, style.Bold ?? false);
        if (!Fonts.TryGetValue(key, out var font))
        {
            font = new XFont(FontResolver.FamilyName, key.Item1, key.Item2 ? XFontStyle.Bold : XFontStyle.Regular,
                new XPdfFontOptions(PdfFontEncoding.Unicode));
            Fonts[key] = font;
        }

        return font;
    }
}

internal abstract class Element
{
    /// <summary>Lays the element out at the given width; the bands add up to at least minHeight.</summary>
    public abstract List<Band> Layout(float width, float minHeight, Scope scope);

    protected static List<Band> Fill(List<Band> bands, float minHeight)
    {
        var height = bands.Sum(x => x.Height);
        if (height < minHeight)
        {
            bands.Add(Band.Empty(minHeight - height));
        }

        return bands;
    }

    public static void DrawAll(IEnumerable<Band> bands, DrawContext context, float x, float y)
    {
        foreach (var band in bands)
        {
            band.Draw(context, x, y);
            y += band.Height;
        }
    }

    protected static XColor ParseColor(string hex)
    {
        // Only the low 24 bits are read as red, green and blue. An alpha byte in an eight-digit
        // value is dropped, and a three- or four-digit short form is not expanded. QuestPDF,
        // unlike this stub, accepts the #RGB, #ARGB, #RRGGBB and #AARRGGBB forms.
        var value = Convert.ToInt32(hex.TrimStart('#'), 16);
        return XColor.FromArgb((value >> 16) & 0xFF, (value >> 8) & 0xFF, value & 0xFF);
    }
}

internal class Container : Element, IContainer
{
    public Element? Child { get; private set; }

    public T Set<T>(T child) where T : Element
    {
        Child = child;
        return child;
    }

    public override List<Band> Layout(float width, float minHeight, Scope scope)
        => Child?.Layout(width, minHeight, scope) ?? Fill(new List<Band>(), minHeight);
}

internal sealed class TableCell : Container, ITableCellContainer
{
    public uint Span { get; set; } = 1;
}

internal sealed class Padding : Container
{
    public float Left, Top, Right, Bottom;

    public override List<Band> Layout(float width, float minHeight, Scope scope)
    {
        var inner = base.Layout(width - Left - Right, Math.Max(0, minHeight - Top - Bottom), scope);
        var bands = new List<Band>();
        if (Top > 0) bands.Add(Band.Empty(Top));
        bands.AddRange(inner.Select(b => new Band(b.Height, (c, x, y) => b.Draw(c, x + Left, y))));
        if (Bottom > 0) bands.Add(Band.Empty(Bottom));
        return bands;
    }
}

internal sealed class Border : Container
{
    public float Left, Top, Right, Bottom;
    public string Color { get; set; } = "#000000";

    public override List<Band> Layout(float width, float minHeight, Scope scope)
    {
        var inner = base.Layout(width - Left - Right, Math.Max(0, minHeight - Top - Bottom), scope);
        if (inner.Count == 0) inner.Add(Band.Empty(0));

        var brush = new XSolidBrush(ParseColor(Color));
        var bands = new List<Band>();
        for (var i = 0; i < inner.Count; i++)
        {
            var band = inner[i];
            // A box split over two pages is left open at the break: its top edge is drawn on the first band only.
            var top = i == 0 ? Top : 0;
            var bottom = i == inner.Count - 1 ? Bottom : 0;
            var height = band.Height + top + bottom;
            bands.Add(new Band(height, (c, x, y) =>
            {
                band.Draw(c, x + Left, y + top);
                if (Left > 0) c.Graphics.DrawRectangle(brush, x, y, Left, height);
                if (Right > 0) c.Graphics.DrawRectangle(brush, x + width - Right, y, Right, height);
                if (top > 0) c.Graphics.DrawRectangle(brush, x, y, width, top);
                if (bottom > 0) c.Graphics.DrawRectangle(brush, x, y + height - bottom, width, bottom);
            }));
        }

        return bands;
    }
}

internal sealed class Background : Container
{
    public string Color { get; set; } = "#FFFFFF";

    public override List<Band> Layout(float width, float minHeight, Scope scope)
    {
        var brush = new XSolidBrush(ParseColor(Color));
        return base.Layout(width, minHeight, scope)
            .Select(b => new Band(b.Height, (c, x, y) =>
            {
                c.Graphics.DrawRectangle(brush, x, y, width, b.Height);
                b.Draw(c, x, y);
            }))
            .ToList();
    }
}

internal sealed class Alignment : Container
{
    public HAlign Align { get; set; }

    public override List<Band> Layout(float width, float minHeight, Scope scope)
        => base.Layout(width, minHeight, scope with { Align = Align });
}

internal sealed class ColumnElement : Element
{
    public List<Container> Items { get; } = new();
    public float Spacing { get; set; }

    public override List<Band> Layout(float width, float minHeight, Scope scope)
    {
        var bands = new List<Band>();
        for (var i = 0; i < Items.Count; i++)
        {
            if (i > 0 && Spacing > 0) bands.Add(Band.Empty(Spacing));
            bands.AddRange(Items[i].Layout(width, 0, scope));
        }

        return Fill(bands, minHeight);
    }
}

/// <summary>Items side by side in one band; each gets a width share by its weight and the height of the tallest.</summary>
internal sealed class RowElement : Element
{
    public List<(float Weight, Container Item)> Items { get; } = new();

    public override List<Band> Layout(float width, float minHeight, Scope scope)
    {
        var total = Items.Sum(x => x.Weight);
        var widths = Items.Select(x => total > 0 ? width * x.Weight / total : 0).ToList();
        var height = Math.Max(minHeight, Items.Select((x, i) => x.Item.Layout(widths[i], 0, scope).Sum(b => b.Height)).DefaultIfEmpty(0).Max());
        var laidOut = Items.Select((x, i) => x.Item.Layout(widths[i], height, scope)).ToList();
        // The whole row is returned as one band, so it always moves to the next page as a unit.
        // QuestPDF, unlike this stub, lets row items continue onto the following page.
        return new List<Band>
        {
            new(height, (c, x, y) =>
            {
                for (var i = 0; i < laidOut.Count; i++)
                {
                    DrawAll(laidOut[i], c, x, y);
                    x += widths[i];
                }
            })
        };
    }
}

/// <summary>Cells fill the columns left to right and wrap to a new row; each row is one band, so pages break between rows.</summary>
internal sealed class TableElement : Element
{
    public List<(bool Constant, float Value)> Columns { get; } = new();
    public List<TableCell> HeaderCells { get; } = new();
    public List<TableCell> Cells { get; } = new();

    public override List<Band> Layout(float width, float minHeight, Scope scope)
    {
        var constant = Columns.Where(x => x.Constant).Sum(x => x.Value);
        var relative = Columns.Where(x => !x.Constant).Sum(x => x.Value);
        var rest = Math.Max(0, width - constant);
        var widths = Columns.Select(x => x.Constant ? x.Value : (relative > 0 ? rest * x.Value / relative : 0)).ToArray();

        var bands = Rows(HeaderCells, widths.Length).Concat(Rows(Cells, widths.Length))
            .Select(row => LayoutRow(row, widths, scope))
            .ToList();
        return Fill(bands, minHeight);
    }

    private static IEnumerable<List<(TableCell Cell, int Start, int Span)>> Rows(List<TableCell> cells, int columnCount)
    {
        var row = new List<(TableCell, int, int)>();
        var next = 0;
        foreach (var cell in cells)
        {
            var span = (int)Math.Clamp(cell.Span, 1, Math.Max(1, columnCount));
            if (next + span > columnCount && row.Count > 0)
            {
                yield return row;
                row = new List<(TableCell, int, int)>();
                next = 0;
            }

            row.Add((cell, next, span));
            next += span;
        }

        if (row.Count > 0) yield return row;
    }

    private static Band LayoutRow(List<(TableCell Cell, int Start, int Span)> row, float[] widths, Scope scope)
    {
        float CellWidth((TableCell Cell, int Start, int Span) x) => widths.Skip(x.Start).Take(x.Span).Sum();
        float CellLeft((TableCell Cell, int Start, int Span) x) => widths.Take(x.Start).Sum();

        var height = row.Select(x => x.Cell.Layout(CellWidth(x), 0, scope).Sum(b => b.Height)).DefaultIfEmpty(0).Max();
        var laidOut = row.Select(x => (Left: CellLeft(x), Bands: x.Cell.Layout(CellWidth(x), height, scope))).ToList();
        // Each table row is one band and moves whole to the next page. QuestPDF, unlike this stub,
        // can split a tall row's cells across pages.
        return new Band(height, (c, x, y) =>
        {
            foreach (var cell in laidOut) DrawAll(cell.Bands, c, x + cell.Left, y);
        });
    }
}

internal sealed record TextSpan(string Text, bool PageNumber);

/// <summary>Text wrapped at word boundaries; one band per line.</summary>
internal sealed class TextElement : Element
{
    public List<TextSpan> Spans { get; } = new();
    public TextStyle Style { get; set; } = new();

    private sealed record Run(TextSpan Span, string Text);

    public override List<Band> Layout(float width, float minHeight, Scope scope)
    {
        var style = Style.Over(scope.Style);
        var font = scope.Font(style);
        var brush = new XSolidBrush(ParseColor(style.Color ?? "#000000"));
        var lineHeight = (float)font.GetHeight();
        float Measure(string text) => (float)scope.Measure.MeasureString(text, font).Width;
        string Resolve(Run run, int page) => run.Span.PageNumber ? page.ToString() : run.Text;

        var lines = new List<List<Run>> { new() };
        var lineWidth = 0f;
        foreach (var span in Spans)
        {
            var words = span.PageNumber ? new[] { "000" } : span.Text.Replace("\r", "").Split(' ');
            for (var i = 0; i < words.Length; i++)
            {
                // Spaces stay with the word before them, so spans join as they were written.
                var word = span.PageNumber || i == words.Length - 1 ? words[i] : words[i] + " ";
                var wordWidth = Measure(word);
                if (lineWidth + Measure(word.TrimEnd()) > width && lines[^1].Count > 0)
                {
                    lines.Add(new List<Run>());
                    lineWidth = 0;
                }

                // A word wider than the whole line is cut into pieces that fit.
                while (wordWidth > width && word.Length > 1)
                {
                    var length = word.Length - 1;
                    while (length > 1 && Measure(word[..length]) > width) length--;
                    lines[^1].Add(new Run(span, word[..length]));
                    lines.Add(new List<Run>());
                    lineWidth = 0;
                    word = word[length..];
                    wordWidth = Measure(word);
                }

                lines[^1].Add(new Run(span, word));
                lineWidth += wordWidth;
            }
        }

        var align = scope.Align;
        var bands = lines.Select(line => new Band(lineHeight, (c, x, y) =>
        {
            var texts = line.Select(run => Resolve(run, c.PageNumber)).ToList();
            var used = (float)c.Graphics.MeasureString(string.Concat(texts).TrimEnd(), font).Width;
            var left = align switch
            {
                HAlign.Right => x + width - used,
                HAlign.Center => x + (width - used) / 2,
                _ => x
            };
            c.Graphics.DrawString(string.Concat(texts).TrimEnd(), font, brush, left, y, XStringFormats.TopLeft);
        })).ToList();
        return Fill(bands, minHeight);
    }
}

/// <summary>Renders a page description: header at the top and footer at the bottom of every page, content flowing between.</summary>
internal static class PageRenderer
{
    public static void Render(PdfDocument pdf, Fluent.PageDescriptor page, ref int pageNumber)
    {
        var size = page.PageSize;
        var measure = XGraphics.CreateMeasureContext(new XSize(size.Width, size.Height), XGraphicsUnit.Point, XPageDirection.Downwards);
        var scope = new Scope(measure, page.TextStyle.Over(new TextStyle { Size = 12, Bold = false, Color = "#000000" }), HAlign.Left,
            new Dictionary<(float, bool), XFont>());
        var width = size.Width - 2 * page.MarginValue;

        var header = page.HeaderContainer.Layout(width, 0, scope);
        var footer = page.FooterContainer.Layout(width, 0, scope);
        var content = page.ContentContainer.Layout(width, 0, scope);
        var top = page.MarginValue + header.Sum(x => x.Height);
        var bottom = size.Height - page.MarginValue - footer.Sum(x => x.Height);

        var next = 0;
        do
        {
            var pdfPage = pdf.AddPage();
            pdfPage.Width = XUnit.FromPoint(size.Width);
            pdfPage.Height = XUnit.FromPoint(size.Height);
            using var graphics = XGraphics.FromPdfPage(pdfPage);
            var context = new DrawContext(graphics, ++pageNumber);

            Element.DrawAll(header, context, page.MarginValue, page.MarginValue);
            Element.DrawAll(footer, context, page.MarginValue, bottom);

            var y = top;
            // A band taller than the space between header and footer is still drawn on an
            // otherwise empty page and runs past the bottom. QuestPDF, unlike this stub, stops
            // with a layout exception when content can never fit.
            while (next < content.Count && (y + content[next].Height <= bottom || y == top))
            {
                content[next].Draw(context, page.MarginValue, y);
                y += content[next].Height;
                next++;
            }
        }
        while (next < content.Count);
    }
}
