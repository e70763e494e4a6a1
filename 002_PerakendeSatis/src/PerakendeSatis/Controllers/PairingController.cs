/*
 * Exposes HTTP endpoints under api/pairing that hand each request to an in-memory pairing
 * registry. Centers register and send heartbeats, clients start and complete pairing, and a pair
 * code is resolved to a center. Complete and Resolve tag each call with a key built from the
 * caller's remote address, which the registry uses to rate-limit attempts. A rate-limited result
 * becomes a 429 response with an optional Retry-After header. A successful resolve also gets a
 * relay URL built from the incoming request's scheme and host.
 */
using Microsoft.AspNetCore.Mvc;
using PerakendeSatis.Models;
using PerakendeSatis.Services;

namespace PerakendeSatis.Controllers;

[ApiController]
[Route("api/pairing")]
public sealed class PairingController : ControllerBase
{
    private readonly InMemoryPairingRegistryService _pairingRegistry;

    public PairingController(InMemoryPairingRegistryService pairingRegistry)
    {
        _pairingRegistry = pairingRegistry;
    }

    [HttpPost("register-center")]
    public IActionResult RegisterCenter([FromBody] CenterHeartbeatRequest request)
    {
        var result = _pairingRegistry.RegisterCenter(request);

        // Only these six fields of the registry result reach the client.
        return Ok(new
        {
            centerId = result.CenterId,
            centerName = result.CenterName,
            application = result.Application,
            version = result.Version,
            lastHeartbeatUtc = result.LastHeartbeatUtc,
            expiresAtUtc = result.ExpiresAtUtc
        });
    }

    [HttpPost("start")]
    public IActionResult Start([FromBody] StartPairingRequest request)
    {
        var result = _pairingRegistry.StartPairing(request);
        return result.Success ? Ok(result) : BadRequest(result);
    }

    [HttpPost("complete")]
    public IActionResult Complete([FromBody] CompletePairingRequest request)
    {
        // Complete and Resolve build this key the same way, so the registry sees one identity per
        // client address.
        var pairingAttemptKey = BuildPairingAttemptKey();
        var result = _pairingRegistry.CompletePairing(request, pairingAttemptKey);

        // Rate limiting is checked before Success, so a throttled call is answered with 429, not
        // 400.
        if (result.IsRateLimited)
        {
            AddRetryAfterHeader(result);
            return StatusCode(StatusCodes.Status429TooManyRequests, result);
        }

        return result.Success ? Ok(result) : BadRequest(result);
    }

    [HttpPost("heartbeat")]
    public IActionResult Heartbeat([FromBody] CenterHeartbeatRequest request)
    {
        var result = _pairingRegistry.Heartbeat(request);

        return Ok(new
        {
            centerId = result.CenterId,
            centerName = result.CenterName,
            application = result.Application,
            version = result.Version,
            lastHeartbeatUtc = result.LastHeartbeatUtc,
            expiresAtUtc = result.ExpiresAtUtc
        });
    }

    [HttpGet("resolve/{pairCode}")]
    public IActionResult Resolve(string pairCode, [FromQuery] string? mode = null)
    {
        // Any other mode value, or none, resolves in normal mode.
        var isSupportMode = string.Equals(mode, "support", StringComparison.OrdinalIgnoreCase);
        var pairingAttemptKey = BuildPairingAttemptKey();
        var result = _pairingRegistry.Resolve(pairCode, isSupportMode, pairingAttemptKey);

        if (result.IsRateLimited)
        {
            AddRetryAfterHeader(result);
            return StatusCode(StatusCodes.Status429TooManyRequests, result);
        }

        // The relay URL is set only on success with a non-blank center id.
        if (result.Success && !string.IsNullOrWhiteSpace(result.CenterId))
        {
            result.RemoteBaseUrl = BuildRelayBaseUrl(result.CenterId);
        }

        // Here a failed resolve maps to 404 rather than 400.
        return result.Success ? Ok(result) : NotFound(result);
    }

    private string BuildRelayBaseUrl(string centerId)
    {
        // Takes the first entry of a comma-separated header, so "https, http" gives "https".
        // Without the header, the request's own scheme is used.
        var proto = Request.Headers.TryGetValue("X-Forwarded-Proto", out var forwardedProto)
            && !string.IsNullOrWhiteSpace(forwardedProto)
                ? forwardedProto.ToString().Split(',')[0].Trim()
                : Request.Scheme;

        // A host containing the fixed relay name always gets https, whatever the header says.
        if (Request.Host.Host.Contains("relay.vendor.example", StringComparison.OrdinalIgnoreCase))
        {
            proto = "https";
        }

        var host = Request.Host;
        // Host keeps any port, and the center id is escaped, so "a b" becomes "a%20b".
        return $"{proto}://{host}/api/relay/{Uri.EscapeDataString(centerId)}";
    }

    private string BuildPairingAttemptKey()
    {
        var remoteIp = HttpContext.Connection.RemoteIpAddress?.ToString();

        if (!string.IsNullOrWhiteSpace(remoteIp))
        {
            return $"ip:{remoteIp}";
        }

        // All callers with no known remote address share this one key.
        return "unknown";
    }

    private void AddRetryAfterHeader(MobilePairingResult result)
    {
        // Without a seconds value from the registry, the 429 is sent with no Retry-After header.
        if (result.RetryAfterSeconds.HasValue)
        {
            Response.Headers.RetryAfter = result.RetryAfterSeconds.Value.ToString();
        }
    }
}
