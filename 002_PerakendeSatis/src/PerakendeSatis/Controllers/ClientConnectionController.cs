/*
 * Serves the JSON endpoints that client machines call to check the server, register or refresh a
 * connection request keyed by RequestCode, poll that request's status and list service records.
 * CreateRequestAsync writes rows to BekleyenClientTalepleri. ClientRequestsController sets their
 * Status and ApprovedRole. GetRequestStatusAsync reads them back so a client can poll until Status
 * leaves "Bekliyor". No state is shared between actions beyond the injected AppDbContext.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PerakendeSatis.Data;
using PerakendeSatis.Models;

namespace PerakendeSatis.Controllers
{
    [ApiController]
    [Route("api")]
    public sealed class ClientConnectionController : ControllerBase
    {
        /// <summary>
        /// Every action uses this injected context; the read-only actions query it with
        /// AsNoTracking.
        /// </summary>
        private readonly AppDbContext _context;

        public ClientConnectionController(AppDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Touches no database and reports only host facts, so a client can confirm it reached the
        /// server before posting a request.
        /// </summary>
        [HttpGet("connection/status")]
        public IActionResult GetStatus()
        {
            var machineName = Environment.MachineName;
            var requestUrl = $"{Request.Scheme}://{Request.Host}";
            // Prefers the local address this connection arrived on; when that is null it falls
            // back to the Host header's host part, so selectedIp may hold a host name rather than
            // an IP address.
            var ipAddress = HttpContext.Connection.LocalIpAddress?.ToString()
                ?? Request.Host.Host;

            var payload = new
            {
                machineName,
                requestUrl,
                selectedIp = ipAddress,
                status = "Hazir",
                appVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(),
                databaseProvider = "PerakendeTakip"
            };

            return Ok(payload);
        }

        /// <summary>
        /// Upsert keyed by the trimmed RequestCode. An unknown code inserts a row with Status
        /// "Bekliyor", and a known code refreshes that row's fields. A single SaveChangesAsync
        /// commits either path.
        /// </summary>
        [HttpPost("client/request")]
        public async Task<IActionResult> CreateRequestAsync([FromBody] ClientConnectionRequest request, CancellationToken cancellationToken)
        {
            // Checks run in this order; the first blank field returns 400 with its message and
            // nothing is saved.
            if (string.IsNullOrWhiteSpace(request.RequestCode))
            {
                return BadRequest(new { error = "RequestCode zorunludur." });
            }

            if (string.IsNullOrWhiteSpace(request.ClientName))
            {
                return BadRequest(new { error = "ClientName zorunludur." });
            }

            if (string.IsNullOrWhiteSpace(request.MachineName))
            {
                return BadRequest(new { error = "MachineName zorunludur." });
            }

            // The lookup uses the trimmed code, so " ABC " and "ABC" resolve to the same row.
            var existing = await _context.BekleyenClientTalepleri
                .FirstOrDefaultAsync(x => x.RequestCode == request.RequestCode.Trim(), cancellationToken);

            if (existing is null)
            {
                existing = new BekleyenClientTalep
                {
                    RequestCode = request.RequestCode.Trim(),
                    ClientName = request.ClientName.Trim(),
                    MachineName = request.MachineName.Trim(),
                    IpAddress = !string.IsNullOrWhiteSpace(request.IpAddress)
                        ? request.IpAddress.Trim()
                        : HttpContext.Connection.RemoteIpAddress?.ToString() ?? string.Empty,
                    RequestedAt = request.RequestedAt == default ? DateTime.UtcNow : request.RequestedAt,
                    Status = "Bekliyor",
                    ApprovedRole = null,
                    AppVersion = request.AppVersion?.Trim()
                };

                _context.BekleyenClientTalepleri.Add(existing);
            }
            else
            {
                existing.ClientName = request.ClientName.Trim();
                existing.MachineName = request.MachineName.Trim();
                // On update, a blank body IP keeps the stored address instead of taking the remote
                // address as the insert path does.
                existing.IpAddress = string.IsNullOrWhiteSpace(request.IpAddress)
                    ? existing.IpAddress
                    : request.IpAddress.Trim();
                existing.RequestedAt = request.RequestedAt == default ? DateTime.UtcNow : request.RequestedAt;
                // A blank Status or "Bekliyor" resets the row to "Bekliyor", so a resent rejected
                // request goes back to pending. Any other value leaves the stored status
                // unchanged, so the body can never move a request to another status.
                existing.Status = string.IsNullOrWhiteSpace(request.Status) || request.Status.Trim() == "Bekliyor"
                    ? "Bekliyor"
                    : existing.Status;
                // Overwritten unconditionally, so omitting AppVersion clears the stored value to
                // null.
                existing.AppVersion = request.AppVersion?.Trim();
            }

            await _context.SaveChangesAsync(cancellationToken);

            return Ok(new
            {
                message = "Baglanti talebi alindi.",
                requestCode = existing.RequestCode,
                status = existing.Status
            });
        }

        /// <summary>
        /// An unknown code returns 200 with status "Bulunamadi" rather than 404, so the client
        /// parses one response shape. The code is not trimmed here, so it must match the stored
        /// trimmed value exactly.
        /// </summary>
        [HttpGet("client/request/status/{requestCode}")]
        public async Task<IActionResult> GetRequestStatusAsync(string requestCode, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(requestCode))
            {
                return BadRequest(new
                {
                    requestCode = string.Empty,
                    status = "Bulunamadi",
                    approvedRole = (string?)null,
                    message = "Talep kodu zorunludur."
                });
            }

            var request = await _context.BekleyenClientTalepleri
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.RequestCode == requestCode, cancellationToken);

            if (request is null)
            {
                return Ok(new
                {
                    requestCode,
                    status = "Bulunamadi",
                    approvedRole = (string?)null,
                    message = "Talep bulunamadi."
                });
            }

            // Turns the stored status into a display message; "Onaylandi" with no role shows "-",
            // and unknown statuses are echoed as-is.
            var message = request.Status switch
            {
                "Bekliyor" => "Merkez onayi bekleniyor.",
                "Onaylandi" => $"Talep onaylandi. Rol: {request.ApprovedRole ?? "-"}",
                "Reddedildi" => "Talep reddedildi.",
                _ => $"Durum: {request.Status}"
            };

            return Ok(new
            {
                requestCode = request.RequestCode,
                status = request.Status,
                approvedRole = request.ApprovedRole,
                message
            });
        }

        /// <summary>
        /// Returns all service records, newest GirisTarihi first, as flat projections.
        /// </summary>
        [HttpGet("client/service-records")]
        public async Task<IActionResult> GetServiceRecordsAsync(CancellationToken cancellationToken)
        {
            var records = await _context.Servisler
                .AsNoTracking()
                .OrderByDescending(x => x.GirisTarihi)
                .Select(x => new
                {
                    id = x.Id,
                    servisNo = string.Format("SRV-{0:00000}", x.Id),
                    musteriAdi = x.MusteriAd ?? string.Empty,
                    cihazAdi = string.IsNullOrWhiteSpace(x.Cihaz)
                        ? ((x.Marka ?? string.Empty) + " " + (x.Model ?? string.Empty)).Trim()
                        : x.Cihaz,
                    sikayet = x.Ariza ?? string.Empty,
                    durum = string.IsNullOrWhiteSpace(x.Durum) ? "Beklemede" : x.Durum,
                    girisTarihi = x.GirisTarihi,
                    teslimTarihi = x.TeslimTarihi
                })
                .ToListAsync(cancellationToken);

            return Ok(records);
        }
    }
}
