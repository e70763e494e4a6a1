/*
 * Page model for the Urun index page; the empty OnGet loads no list, so a GET request only renders
 * the view.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using PerakendeSatis.Models;
using PerakendeSatis.Services;
using PerakendeSatis.ViewModels;
namespace PerakendeSatis.Views.Urun;
public class IndexModel : PageModel
{
    public void OnGet()
    {
    }
}
