/*
 * Razor page model for the Ayarlar page whose only handler does no work, so a GET request just
 * renders the view.
 */
using System.ComponentModel.DataAnnotations;
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Win32;
using PerakendeSatis.Data;
using PerakendeSatis.Models;
using PerakendeSatis.Security;
using PerakendeSatis.Services;
using PerakendeSatis.ViewModels;
using Perakende.Camera;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
namespace PerakendeSatis.Views.Ayarlar;
public class IndexModel : PageModel
{
    /// <summary>
    /// The body is empty: no data is loaded and no properties are set, so the view gets nothing
    /// from this class.
    /// </summary>
    public void OnGet()
    {
    }
}
