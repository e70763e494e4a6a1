/*
 * Maps the entity classes to database tables through Entity Framework Core, and in OnModelCreating
 * sets how rows relate and what deleting a parent row does. A Servis owns its photos, both kinds
 * of photo approval, its change logs and its finance entries, and these are deleted along with it.
 * Cari, Urun, CihazUrun and CihazStok rows can't be deleted while sales, slips, stock or services
 * still point at them. Money columns get a fixed decimal precision, and pending client requests
 * get a unique code and bounded text lengths.
 */
using Microsoft.EntityFrameworkCore;
using PerakendeSatis.Models;

namespace PerakendeSatis.Data;

public class AppDbContext : DbContext
{
    /// <summary>
    /// The database provider and connection come only from the options passed in here.
    /// </summary>
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options)
    {
    }

    /// <summary>
    /// Each set is a queryable table whose changes are saved through this context.
    /// </summary>
    public DbSet<Urun> Urunler { get; set; }
    public DbSet<Satis> Satislar { get; set; }
    public DbSet<SatisKalem> SatisKalemleri { get; set; }
    public DbSet<StokGiris> StokGirisleri { get; set; }
    public DbSet<Servis> Servisler { get; set; }
    public DbSet<ServisFotograf> ServisFotograflari { get; set; }
    public DbSet<ServisFotoKayitOnayi> ServisFotoKayitOnaylari { get; set; }
    public DbSet<ServisFotoAktarimOnayi> ServisFotoAktarimOnaylari { get; set; }
    public DbSet<ServisIslem> ServisIslemleri { get; set; }
    public DbSet<ServisDegisiklikLog> ServisDegisiklikLoglari { get; set; }
    public DbSet<ServisFinansHareket> ServisFinansHareketleri { get; set; }
    public DbSet<Gider> Giderler { get; set; }
    public DbSet<Ayar> Ayarlar { get; set; }
    public DbSet<BulutYedekAyari> BulutYedekAyarlari { get; set; }
    public DbSet<Cari> Cariler { get; set; }
    public DbSet<CariHareket> CariHareketler { get; set; }
    public DbSet<CariStokFis> CariStokFisleri { get; set; }
    public DbSet<CariStokFisDetay> CariStokFisDetaylari { get; set; }
    public DbSet<CihazUrun> CihazUrunleri { get; set; }
    public DbSet<CihazStok> CihazStoklari { get; set; }
    public DbSet<CihazSatis> CihazSatislari { get; set; }
    public DbSet<BekleyenClientTalep> BekleyenClientTalepleri { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Base configuration runs first, so the explicit rules below are applied on top of it.
        base.OnModelCreating(modelBuilder);

        // The relationships to Servis in these three blocks have no navigation property on either
        // side and exist only through ServisId; Cascade means deleting a Servis also deletes its
        // photo approvals of both kinds and its photos.
        modelBuilder.Entity<ServisFotoKayitOnayi>()
            .HasOne<Servis>()
            .WithMany()
            .HasForeignKey(x => x.ServisId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<ServisFotoAktarimOnayi>()
            .HasOne<Servis>()
            .WithMany()
            .HasForeignKey(x => x.ServisId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<ServisFotograf>()
            .HasOne<Servis>()
            .WithMany()
            .HasForeignKey(x => x.ServisId)
            .OnDelete(DeleteBehavior.Cascade);

        // Deleting a Cari removes its CariHareket rows, but the Restrict rules that follow block
        // the delete while any Servis, CariStokFis or CihazSatis still references it; a Cari with
        // three movements and one service can't be deleted until that service is gone.
        modelBuilder.Entity<CariHareket>()
            .HasOne(x => x.Cari)
            .WithMany(x => x.Hareketler)
            .HasForeignKey(x => x.CariId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<Servis>()
            .HasOne(x => x.Cari)
            .WithMany()
            .HasForeignKey(x => x.CariId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<CariStokFis>()
            .HasOne(x => x.Cari)
            .WithMany()
            .HasForeignKey(x => x.CariId)
            .OnDelete(DeleteBehavior.Restrict);

        // Slip lines belong to their CariStokFis and are deleted with it, while each line's
        // Restrict link to Urun keeps a product from being deleted as long as any slip line names
        // it.
        modelBuilder.Entity<CariStokFisDetay>()
            .HasOne(x => x.CariStokFis)
            .WithMany(x => x.Detaylar)
            .HasForeignKey(x => x.CariStokFisId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<CariStokFisDetay>()
            .HasOne(x => x.Urun)
            .WithMany()
            .HasForeignKey(x => x.UrunId)
            .OnDelete(DeleteBehavior.Restrict);

        // Change logs and finance movements cascade with their Servis, as the photo tables do, so
        // removing a service also removes this history.
        modelBuilder.Entity<ServisDegisiklikLog>()
            .HasOne(x => x.Servis)
            .WithMany()
            .HasForeignKey(x => x.ServisId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<ServisFinansHareket>()
            .HasOne(x => x.Servis)
            .WithMany()
            .HasForeignKey(x => x.ServisId)
            .OnDelete(DeleteBehavior.Cascade);

        // The device links are all Restrict: a CihazUrun with stock or sales, or a CihazStok with
        // sales, can't be deleted, so each sale keeps its product, its stock row and its Cari.
        modelBuilder.Entity<CihazStok>()
            .HasOne(x => x.CihazUrun)
            .WithMany(x => x.Stoklar)
            .HasForeignKey(x => x.CihazUrunId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<CihazSatis>()
            .HasOne(x => x.CihazUrun)
            .WithMany(x => x.Satislar)
            .HasForeignKey(x => x.CihazUrunId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<CihazSatis>()
            .HasOne(x => x.CihazStok)
            .WithMany(x => x.Satislar)
            .HasForeignKey(x => x.CihazStokId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<CihazSatis>()
            .HasOne(x => x.Cari)
            .WithMany()
            .HasForeignKey(x => x.CariId)
            .OnDelete(DeleteBehavior.Restrict);

        // A non-unique index on CihazStokId supports looking up the sales of one stock row.
        modelBuilder.Entity<CihazSatis>()
            .HasIndex(x => x.CihazStokId);

        // Money columns use precision 18 and scale 2, which allows up to 16 digits before the
        // decimal point and exactly two after it, so 1234.5 is stored as 1234.50.
        modelBuilder.Entity<CihazUrun>()
            .Property(x => x.SatisFiyati)
            .HasPrecision(18, 2);

        modelBuilder.Entity<CihazStok>()
            .Property(x => x.AlisFiyati)
            .HasPrecision(18, 2);

        modelBuilder.Entity<CihazSatis>()
            .Property(x => x.SatisFiyati)
            .HasPrecision(18, 2);

        modelBuilder.Entity<CihazSatis>()
            .Property(x => x.AlisFiyati)
            .HasPrecision(18, 2);

        modelBuilder.Entity<CihazSatis>()
            .Property(x => x.Kar)
            .HasPrecision(18, 2);

        modelBuilder.Entity<Urun>()
            .Property(x => x.BayiFiyati)
            .HasPrecision(18, 2);

        modelBuilder.Entity<CariStokFis>()
            .Property(x => x.ToplamTutar)
            .HasPrecision(18, 2);

        modelBuilder.Entity<CariStokFisDetay>()
            .Property(x => x.BirimFiyat)
            .HasPrecision(18, 2);

        modelBuilder.Entity<CariStokFisDetay>()
            .Property(x => x.Toplam)
            .HasPrecision(18, 2);

        // RequestCode must be unique across all pending requests, so saving a second request with
        // an existing code fails at SaveChanges.
        modelBuilder.Entity<BekleyenClientTalep>()
            .HasIndex(x => x.RequestCode)
            .IsUnique();

        // The limits below size the text columns; a value longer than its limit, such as a
        // 65-character RequestCode, doesn't fit its column.
        modelBuilder.Entity<BekleyenClientTalep>()
            .Property(x => x.RequestCode)
            .HasMaxLength(64);

        modelBuilder.Entity<BekleyenClientTalep>()
            .Property(x => x.ClientName)
            .HasMaxLength(128);

        modelBuilder.Entity<BekleyenClientTalep>()
            .Property(x => x.MachineName)
            .HasMaxLength(128);

        modelBuilder.Entity<BekleyenClientTalep>()
            .Property(x => x.IpAddress)
            .HasMaxLength(64);

        modelBuilder.Entity<BekleyenClientTalep>()
            .Property(x => x.Status)
            .HasMaxLength(32);

        modelBuilder.Entity<BekleyenClientTalep>()
            .Property(x => x.ApprovedRole)
            .HasMaxLength(64);

        modelBuilder.Entity<BekleyenClientTalep>()
            .Property(x => x.AppVersion)
            .HasMaxLength(32);
    }
}
