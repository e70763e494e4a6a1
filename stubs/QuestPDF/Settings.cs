// Stand-in for the QuestPDF library (not served by the registry): QuestPDF.Settings, the global settings
// CariHesaplarController assigns before making a PDF. The licence type is kept as given; nothing reads it here.
namespace QuestPDF;

public static class Settings
{
    public static Infrastructure.LicenseType? License { get; set; }
}
