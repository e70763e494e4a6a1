/*
 * Page model for the Satis Liste page; its empty OnGet loads nothing before the view renders.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using PerakendeSatis.Models;
using PerakendeSatis.Services;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
namespace PerakendeSatis.Views.Satis;
public class ListeModel : PageModel
{
    public void OnGet()
    {
    }
}
