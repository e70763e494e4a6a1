/*
 * Page model for the EnCokSatanlar page; its empty GET handler loads nothing and just renders the
 * view.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using PerakendeSatis.Models;
using PerakendeSatis.Services;
namespace PerakendeSatis.Views.Rapor;
public class EnCokSatanlarModel : PageModel
{
    public void OnGet()
    {
    }
}
