// Stand-in for the QuestPDF library (not served by the registry): finds a Unicode TrueType font on the machine at run
// time and hands it to PdfSharpCore, which embeds it, so Turkish letters (ş ğ ı İ ç ö ü) come out readable.
// Linux: DejaVu Sans (Debian package fonts-dejavu-core) under /usr/share/fonts; Windows: Arial in the Fonts folder.
using PdfSharpCore.Fonts;

namespace QuestPDF.Elements;

internal sealed class FontResolver : IFontResolver
{
    public const string FamilyName = "StandIn Sans";

    private static readonly string[] RegularFiles = { "DejaVuSans.ttf", "arial.ttf", "LiberationSans-Regular.ttf" };
    private static readonly string[] BoldFiles = { "DejaVuSans-Bold.ttf", "arialbd.ttf", "LiberationSans-Bold.ttf" };
    private static readonly object Lock = new();
    private static bool _registered;

    private readonly string _regular;
    private readonly string _bold;

    private FontResolver(string regular, string bold)
    {
        _regular = regular;
        _bold = bold;
    }

    public string DefaultFontName => FamilyName;

    /// <summary>PdfSharpCore takes one resolver per process and refuses a change once it has used it.</summary>
    public static void Register()
    {
        lock (Lock)
        {
            if (_registered) return;
            var regular = Find(RegularFiles)
                ?? throw new InvalidOperationException("No Unicode TrueType font found for the PDF (install fonts-dejavu-core).");
            GlobalFontSettings.FontResolver = new FontResolver(regular, Find(BoldFiles) ?? regular);
            _registered = true;
        }
    }

    private static string? Find(string[] names)
    {
        var folders = new[]
        {
            "/usr/share/fonts",
            "/usr/local/share/fonts",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local/share/fonts"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts"),
            Environment.GetFolderPath(Environment.SpecialFolder.Fonts)
        }.Where(x => !string.IsNullOrEmpty(x) && Directory.Exists(x)).ToList();

        foreach (var name in names)
        {
            foreach (var folder in folders)
            {
                var file = Directory.EnumerateFiles(folder, "*.ttf", SearchOption.AllDirectories)
                    .FirstOrDefault(x => string.Equals(Path.GetFileName(x), name, StringComparison.OrdinalIgnoreCase));
                if (file is not null) return file;
            }
        }

        return null;
    }

    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        => new(isBold ? "bold" : "regular");

    public byte[] GetFont(string faceName) => File.ReadAllBytes(faceName == "bold" ? _bold : _regular);
}
