/*
 * Shows the operation log page for a period and search text, defaulting to gunluk, and passes both
 * back through ViewBag so the view can keep them.
 */
using Microsoft.AspNetCore.Mvc;
using PerakendeSatis.Services;

namespace PerakendeSatis.Controllers
{
    public class LoglarController : Controller
    {
        private readonly AppOperationLogService _logService;

        public LoglarController(AppOperationLogService logService)
        {
            _logService = logService;
        }

        public IActionResult Yedek(string period = "gunluk", string? search = null)
        {
            ViewBag.Period = period;
            ViewBag.Search = search;
            return View(_logService.Read(period, search));
        }
    }
}
