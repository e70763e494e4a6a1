/*
 * Page model for the Servis Detay page; OnGet takes no id and does no work, so each GET renders
 * the same view without loading a record.
 */
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using PerakendeSatis.ViewModels;
using PerakendeSatis.Models;
using PerakendeSatis.Services;
namespace PerakendeSatis.Views.Servis;
public class DetayModel : PageModel
{
    public void OnGet()
    {
    }
}
