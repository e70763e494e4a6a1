/*
 * Provides the staff pages for the connection requests that clients post through the API: a
 * filtered list, a detail view, approval with a role, role change and deletion. Approve acts only
 * on rows still "Bekliyor", while UpdateRole accepts any row and also marks it "Onaylandi". On
 * success both redirect to Details with a TempData message. A failed role check re-renders Details
 * with the posted role. The Status and ApprovedRole written here are what a client's status poll
 * reads back.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PerakendeSatis.Data;
using PerakendeSatis.Filters;
using PerakendeSatis.Models;

namespace PerakendeSatis.Controllers
{
    public class ClientRequestsController : Controller
    {
        /// <summary>
        /// The only roles that can be assigned. Contains compares ordinally and case-sensitively,
        /// so "servis" is rejected.
        /// </summary>
        private static readonly string[] AllowedRoles = ["Servis", "Satis"];
        private readonly AppDbContext _context;

        public ClientRequestsController(AppDbContext context)
        {
            _context = context;
        }

        [HttpGet]
        public async Task<IActionResult> Index(string filter = "bekleyen", CancellationToken cancellationToken = default)
        {
            // Trims and lowercases the filter. Only "tum" shows every row; anything else, e.g.
            // "xyz", shows pending rows and is echoed back as "bekleyen".
            var normalizedFilter = string.IsNullOrWhiteSpace(filter) ? "bekleyen" : filter.Trim().ToLowerInvariant();

            var query = _context.BekleyenClientTalepleri
                .AsNoTracking()
                .OrderByDescending(x => x.RequestedAt)
                .AsQueryable();

            if (normalizedFilter != "tum")
            {
                query = query.Where(x => x.Status == "Bekliyor");
            }

            var model = new BekleyenClientTalepListeViewModel
            {
                Filter = normalizedFilter == "tum" ? "tum" : "bekleyen",
                Kayitlar = await query.ToListAsync(cancellationToken)
            };

            return View(model);
        }

        [HttpGet]
        public async Task<IActionResult> Details(int id, CancellationToken cancellationToken = default)
        {
            var kayit = await _context.BekleyenClientTalepleri
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

            if (kayit is null)
            {
                return NotFound();
            }

            return View(MapToOnayModel(kayit));
        }

        [HttpPost]
        [ValidateAntiForgeryTokenUnlessClientTerminal]
        public async Task<IActionResult> Approve(int id, string approvedRole, CancellationToken cancellationToken = default)
        {
            // The error is recorded without returning, so the not-found and already-processed
            // checks below take precedence over an invalid role.
            if (!AllowedRoles.Contains(approvedRole))
            {
                ModelState.AddModelError("ApprovedRole", "Gecerli bir rol secilmelidir.");
            }

            // Loaded with tracking, so the status change below is persisted by SaveChangesAsync.
            var kayit = await _context.BekleyenClientTalepleri.FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
            if (kayit is null)
            {
                return NotFound();
            }

            // Only pending rows can be approved. A repeat approval redirects with a warning and
            // leaves the role untouched; UpdateRole handles role changes.
            if (kayit.Status != "Bekliyor")
            {
                TempData["StatusMessage"] = "Bu client talebi daha once isleme alinmis.";
                TempData["StatusType"] = "warning";
                return RedirectToAction(nameof(Details), new { id });
            }

            if (!ModelState.IsValid)
            {
                // Re-renders the form with the posted role so the user's choice stays selected
                // alongside the validation error.
                return View("Details", MapToOnayModel(kayit, approvedRole));
            }

            kayit.Status = "Onaylandi";
            kayit.ApprovedRole = approvedRole;

            await _context.SaveChangesAsync(cancellationToken);

            TempData["StatusMessage"] = $"Client talebi {approvedRole} rolu ile onaylandi.";
            TempData["StatusType"] = "success";

            return RedirectToAction(nameof(Details), new { id });
        }

        [HttpPost]
        [ValidateAntiForgeryTokenUnlessClientTerminal]
        public async Task<IActionResult> UpdateRole(int id, string approvedRole, CancellationToken cancellationToken = default)
        {
            if (!AllowedRoles.Contains(approvedRole))
            {
                ModelState.AddModelError("ApprovedRole", "Gecerli bir rol secilmelidir.");
            }

            var kayit = await _context.BekleyenClientTalepleri.FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
            if (kayit is null)
            {
                return NotFound();
            }

            if (!ModelState.IsValid)
            {
                return View("Details", MapToOnayModel(kayit, approvedRole));
            }

            kayit.Status = "Onaylandi";
            kayit.ApprovedRole = approvedRole;
            await _context.SaveChangesAsync(cancellationToken);

            TempData["StatusMessage"] = $"Client rolu {approvedRole} olarak guncellendi.";
            TempData["StatusType"] = "success";

            return RedirectToAction(nameof(Details), new { id });
        }

        [HttpPost]
        [ValidateAntiForgeryTokenUnlessClientTerminal]
        public async Task<IActionResult> Delete(int id, CancellationToken cancellationToken = default)
        {
            var kayit = await _context.BekleyenClientTalepleri.FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
            if (kayit is null)
            {
                return NotFound();
            }

            // After removal, a client polling this code receives "Bulunamadi", and posting the
            // same code again creates a fresh pending row.
            _context.BekleyenClientTalepleri.Remove(kayit);
            await _context.SaveChangesAsync(cancellationToken);

            TempData["StatusMessage"] = "Client kaydi silindi.";
            TempData["StatusType"] = "success";

            return RedirectToAction(nameof(Index));
        }

        /// <summary>
        /// A non-blank approvedRole overrides the stored role, so posted form values survive a
        /// re-render. Details passes none and shows the stored role.
        /// </summary>
        private static ClientTalepOnayViewModel MapToOnayModel(BekleyenClientTalep kayit, string? approvedRole = null)
        {
            return new ClientTalepOnayViewModel
            {
                Id = kayit.Id,
                RequestCode = kayit.RequestCode,
                ClientName = kayit.ClientName,
                MachineName = kayit.MachineName,
                IpAddress = kayit.IpAddress,
                RequestedAt = kayit.RequestedAt,
                Status = kayit.Status,
                AppVersion = kayit.AppVersion,
                ApprovedRole = string.IsNullOrWhiteSpace(approvedRole) ? kayit.ApprovedRole : approvedRole
            };
        }
    }
}
