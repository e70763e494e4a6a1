/*
 * Page model whose empty GET handler just renders the Kasa page.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
namespace PerakendeSatis.Views.Rapor;
public class KasaModel : PageModel
{
    public void OnGet()
    {
    }
}
