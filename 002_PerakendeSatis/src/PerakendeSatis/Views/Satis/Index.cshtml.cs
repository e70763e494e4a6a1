/*
 * Page model for the Satis index page; OnGet does nothing, so a GET request only renders the view.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using PerakendeSatis.Models;
using PerakendeSatis.Services;
namespace PerakendeSatis.Views.Satis;
public class IndexModel : PageModel
{
    public void OnGet()
    {
    }
}
