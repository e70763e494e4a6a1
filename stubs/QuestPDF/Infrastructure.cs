// Stand-in for the QuestPDF library (not served by the registry): the QuestPDF.Infrastructure types
// CariHesaplarController uses (IContainer, IDocumentContainer, ITableCellContainer, TextStyle, LicenseType).
namespace QuestPDF.Infrastructure;

public enum LicenseType
{
    Community,
    Professional,
    Enterprise
}

/// <summary>A place in the layout that takes one child: text, a column, a row, a table or another decoration.</summary>
public interface IContainer
{
}

/// <summary>The document being described; pages are added with the Page extension.</summary>
public interface IDocumentContainer
{
}

/// <summary>A table cell; ColumnSpan sets how many columns it covers.</summary>
public interface ITableCellContainer : IContainer
{
}

/// <summary>Font size, weight and colour of a text; a value left null is taken from the enclosing style.</summary>
public sealed class TextStyle
{
    public static TextStyle Default { get; } = new();

    internal float? Size { get; init; }
    internal bool? Bold { get; init; }
    internal string? Color { get; init; }

    internal TextStyle Over(TextStyle parent) => new()
    {
        Size = Size ?? parent.Size,
        Bold = Bold ?? parent.Bold,
        Color = Color ?? parent.Color
    };
}
