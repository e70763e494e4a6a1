/*
 * Validates JPEG photos sent as base64 data URLs and stores them as files under the content root,
 * with one ServisFotograflari row per file. Callers decode each image with DecodeImage and then
 * pass the byte arrays and a stage to AddAsync. GetPath derives the file location from ServisId
 * and DosyaAdi, so a row and its file are linked only by that name. AddAsync writes the files
 * before saving the rows and deletes what it wrote if anything fails. SchemaSql creates the table
 * and its index when they are absent.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using PerakendeSatis.Data;
using PerakendeSatis.Models;

namespace PerakendeSatis.Services;

public sealed class ServisFotografService
{
    private readonly AppDbContext _context;
    private readonly IWebHostEnvironment _environment;

    public ServisFotografService(AppDbContext context, IWebHostEnvironment environment)
    {
        _context = context;
        _environment = environment;
    }

    /// <summary>
    /// The limit applies per service and per stage, and it counts photos that are already stored as
    /// well as new ones.
    /// </summary>
    public const int MaxImagesPerStage = 8;
    /// <summary>
    /// Limit on the decoded size: 1,048,576 bytes.
    /// </summary>
    public const int MaxImageBytes = 1024 * 1024;
    /// <summary>
    /// The foreign key declares cascade delete, so removing a Servisler row removes its photo rows.
    /// </summary>
    public const string SchemaSql = """
        CREATE TABLE IF NOT EXISTS "ServisFotograflari" (
            "Id" INTEGER NOT NULL CONSTRAINT "PK_ServisFotograflari" PRIMARY KEY AUTOINCREMENT,
            "ServisId" INTEGER NOT NULL,
            "Asama" TEXT NOT NULL,
            "DosyaAdi" TEXT NOT NULL,
            "Ekleyen" TEXT NOT NULL,
            "Tarih" TEXT NOT NULL,
            CONSTRAINT "FK_ServisFotograflari_Servisler_ServisId" FOREIGN KEY ("ServisId") REFERENCES "Servisler" ("Id") ON DELETE CASCADE
        );
        CREATE INDEX IF NOT EXISTS "IX_ServisFotograflari_ServisId" ON "ServisFotograflari" ("ServisId");
        """;

    public static byte[] DecodeImage(string image)
    {
        const string prefix = "data:image/jpeg;base64,";
        // Rejects anything that is not a JPEG data URL, and strings over the length cap, before
        // any decoding happens.
        if (!image.StartsWith(prefix, StringComparison.Ordinal) || image.Length > 1_398_201)
        {
            throw new InvalidOperationException("Fotograf JPEG olmali ve 1 MB sinirini asmamali.");
        }

        byte[] data;
        try { data = Convert.FromBase64String(image[prefix.Length..]); }
        catch (FormatException) { throw new InvalidOperationException("Fotograf verisi okunamadi."); }
        // Requires the JPEG start marker FF D8 and end marker FF D9. The minimum of four bytes
        // keeps the index checks in range.
        if (data.Length < 4 || data.Length > MaxImageBytes || data[0] != 0xFF || data[1] != 0xD8 || data[^2] != 0xFF || data[^1] != 0xD9)
        {
            throw new InvalidOperationException("Gecerli bir JPEG fotograf secin.");
        }
        return data;
    }

    public string GetPath(ServisFotograf photo)
    {
        // Path.GetFileName keeps only the last segment of DosyaAdi, so any directory parts in the
        // stored name are dropped.
        return Path.Combine(_environment.ContentRootPath, "ServisFotograflari", photo.ServisId.ToString(), Path.GetFileName(photo.DosyaAdi));
    }

    public async Task AddAsync(int serviceId, string stage, IReadOnlyList<byte[]> images, string actor, CancellationToken cancellationToken = default)
    {
        // The stage must be exactly "Kabul" or "Bitis"; this comparison is case-sensitive.
        if (stage != "Kabul" && stage != "Bitis") throw new InvalidOperationException("Fotograf asamasi gecersiz.");
        if (images.Count == 0) return;
        // A new transaction is opened only when none is active. If the caller already has one,
        // committing and disposing it are left to the caller.
        var transaction = _context.Database.CurrentTransaction is null ? await _context.Database.BeginTransactionAsync(cancellationToken) : null;
        try
        {
            var mevcut = await _context.Set<ServisFotograf>().CountAsync(x => x.ServisId == serviceId && x.Asama == stage, cancellationToken);
            // For example, 5 stored plus 4 new gives 9, which is over 8, so it throws before any
            // file is written.
            if (images.Count + mevcut > MaxImagesPerStage) throw new InvalidOperationException("Her asamada en fazla 8 fotograf eklenebilir.");
            var added = new List<ServisFotograf>();
            try
            {
                foreach (var bytes in images)
                {
                    var photo = new ServisFotograf { ServisId = serviceId, Asama = stage, DosyaAdi = Guid.NewGuid().ToString("N") + ".jpg", Ekleyen = actor };
                    var path = GetPath(photo);
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    // The photo is listed before its file is written, so a partially written file
                    // is also removed on failure.
                    added.Add(photo);
                    await File.WriteAllBytesAsync(path, bytes, cancellationToken);
                    _context.Add(photo);
                }
                await _context.SaveChangesAsync(cancellationToken);
                if (transaction is not null) await transaction.CommitAsync(cancellationToken);
            }
            catch
            {
                // New entities are detached so that a later SaveChanges on this context will not
                // insert them. Their files are deleted, and the original exception is rethrown.
                foreach (var photo in added)
                {
                    _context.Entry(photo).State = EntityState.Detached;
                    var path = GetPath(photo);
                    if (File.Exists(path)) File.Delete(path);
                }
                throw;
            }
        }
        finally { if (transaction is not null) await transaction.DisposeAsync(); }
    }
}
