// Stand-in for the QuestPDF library (not served by the registry): the QuestPDF.Helpers page sizes and
// colours (Material palette hex values) that CariHesaplarController names.
namespace QuestPDF.Helpers;

public sealed class PageSize
{
    public PageSize(float width, float height)
    {
        Width = width;
        Height = height;
    }

    public float Width { get; }
    public float Height { get; }
}

public static class PageSizes
{
    public static PageSize A4 => new(595.4f, 842f);
}

public static class Colors
{
    public static class Blue
    {
        public const string Darken2 = "#1976D2";
    }

    public static class Grey
    {
        public const string Lighten1 = "#BDBDBD";
        public const string Lighten2 = "#E0E0E0";
        public const string Lighten3 = "#EEEEEE";
    }

    public static class Red
    {
        public const string Darken2 = "#D32F2F";
    }

    public static class Green
    {
        public const string Darken2 = "#388E3C";
    }

    public static class Orange
    {
        public const string Darken2 = "#F57C00";
    }
}
