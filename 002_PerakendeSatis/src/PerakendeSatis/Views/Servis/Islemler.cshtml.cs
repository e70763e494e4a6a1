/*
 * Page model for the Servis Islemler page; the empty GET handler leaves rendering entirely to the
 * view.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using PerakendeSatis.ViewModels;
using PerakendeSatis.Models;
using PerakendeSatis.Services;
namespace PerakendeSatis.Views.Servis;
public class IslemlerModel : PageModel
{
    public void OnGet()
    {
    }
}
