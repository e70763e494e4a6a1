/*
 * Page model whose empty GET handler only lets the Gider index page render.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using PerakendeSatis.Models;
using PerakendeSatis.Services;
using PerakendeSatis.ViewModels;
namespace PerakendeSatis.Views.Gider;
public class IndexModel : PageModel
{
    public void OnGet()
    {
    }
}
