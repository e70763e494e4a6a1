/*
 * Page model for the Rapor Stok page; its GET handler is empty and sets no data.
 */
using ClosedXML.Excel;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using PerakendeSatis.Services;
using QuestPDF.Fluent;
namespace PerakendeSatis.Views.Rapor;
public class StokModel : PageModel
{
    public void OnGet()
    {
    }
}
