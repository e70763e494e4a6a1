/*
 * Keeps short-lived per-service access grants in the current HTTP session, stored as a JSON map
 * from service id to a UTC expiry time. Grant sets the expiry to ten minutes from now, HasAccess
 * checks it and Clear removes it. Each of them reads through GetAuthorizations, which also drops
 * expired entries and writes the pruned map back. Without a session, reads give an empty map and
 * writes are skipped, so HasAccess returns false.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace PerakendeSatis.Services;

public class ServisGeciciYetkiService
{
    private const string SessionKey = "ServisGeciciYetkiler";
    private static readonly TimeSpan DefaultDuration = TimeSpan.FromMinutes(10);
    private readonly IHttpContextAccessor _httpContextAccessor;

    public ServisGeciciYetkiService(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    public void Grant(int servisId)
    {
        var yetkiler = GetAuthorizations();
        // Granting again overwrites the previous expiry rather than adding time to it.
        yetkiler[servisId] = DateTime.UtcNow.Add(DefaultDuration);
        SaveAuthorizations(yetkiler);
    }

    public bool HasAccess(int servisId)
    {
        var yetkiler = GetAuthorizations();

        if (yetkiler.TryGetValue(servisId, out var bitis) && bitis > DateTime.UtcNow)
        {
            return true;
        }

        if (yetkiler.Remove(servisId))
        {
            SaveAuthorizations(yetkiler);
        }

        return false;
    }

    public void Clear(int servisId)
    {
        var yetkiler = GetAuthorizations();
        if (yetkiler.Remove(servisId))
        {
            SaveAuthorizations(yetkiler);
        }
    }

    private Dictionary<int, DateTime> GetAuthorizations()
    {
        var session = _httpContextAccessor.HttpContext?.Session;
        if (session == null)
        {
            return new Dictionary<int, DateTime>();
        }

        var json = session.GetString(SessionKey);
        if (string.IsNullOrWhiteSpace(json))
        {
            return new Dictionary<int, DateTime>();
        }

        Dictionary<int, DateTime>? yetkiler;
        try
        {
            // Unreadable JSON is treated as having no grants instead of raising an error.
            yetkiler = JsonSerializer.Deserialize<Dictionary<int, DateTime>>(json);
        }
        catch
        {
            yetkiler = null;
        }

        yetkiler ??= new Dictionary<int, DateTime>();

        // An entry expiring exactly now counts as expired; pruned entries are saved back once per
        // read.
        var suresiDolanlar = yetkiler
            .Where(x => x.Value <= DateTime.UtcNow)
            .Select(x => x.Key)
            .ToList();

        if (suresiDolanlar.Count > 0)
        {
            foreach (var servisId in suresiDolanlar)
            {
                yetkiler.Remove(servisId);
            }

            SaveAuthorizations(yetkiler);
        }

        return yetkiler;
    }

    private void SaveAuthorizations(Dictionary<int, DateTime> yetkiler)
    {
        var session = _httpContextAccessor.HttpContext?.Session;
        if (session == null)
        {
            return;
        }

        session.SetString(SessionKey, JsonSerializer.Serialize(yetkiler));
    }
}
