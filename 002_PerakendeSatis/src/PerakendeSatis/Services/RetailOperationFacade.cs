/*
 * Runs the shop's operations for remote clients on one AppDbContext: dashboard and report queries,
 * settings, products and stock intake, till sales and cancellations, device cards, units and
 * sales, accounts with their movements and stock slips, repair jobs and expenses. Each write
 * validates first and throws InvalidOperationException with a user-facing message, then saves;
 * steps that change several tables run in a database transaction so stock, sales and account
 * movements are committed together or not at all. Account balances are never stored but summed
 * from non-cancelled movements.
 */
using Microsoft.EntityFrameworkCore;
using PerakendeSatis.Controllers;
using PerakendeSatis.Data;
using PerakendeSatis.Models;

namespace PerakendeSatis.Services;

/// <summary>
/// The shop's retail operations behind api/mobile and api/remote: one set of rules and messages for both.
/// A broken rule throws InvalidOperationException, which the APIs answer with 400 {message}.
/// </summary>
public sealed class RetailOperationFacade
{
    private readonly AppDbContext _context;
    private readonly ProductPricingService _pricing;

    public RetailOperationFacade(AppDbContext context, ProductPricingService pricing)
    {
        _context = context;
        _pricing = pricing;
    }

    public async Task<object> GetDashboardAsync(string serverMessage, CancellationToken cancellationToken)
    {
        // Today's window is [midnight, next midnight) in local time, matching sale dates written
        // with DateTime.Now.
        var today = DateTime.Today;
        var tomorrow = today.AddDays(1);

        // Takes the first settings row's company name; no row or a null name falls back to
        // "Perakende Satis".
        var companyName = await _context.Ayarlar
            .AsNoTracking()
            .Select(x => x.FirmaAdi)
            .FirstOrDefaultAsync(cancellationToken) ?? "Perakende Satis";

        var productCount = await _context.Urunler.AsNoTracking().CountAsync(cancellationToken);
        // Stock below 5 counts as critical; GetReportsAsync uses the same threshold.
        var criticalStockCount = await _context.Urunler.AsNoTracking().CountAsync(x => x.Stok < 5, cancellationToken);

        // Cancelled sales are left out of both the count and the total.
        var todaySalesCount = await _context.Satislar
            .AsNoTracking()
            .CountAsync(x => !x.IptalMi && x.Tarih >= today && x.Tarih < tomorrow, cancellationToken);

        var todaySales = await _context.Satislar
            .AsNoTracking()
            .Where(x => !x.IptalMi && x.Tarih >= today && x.Tarih < tomorrow)
            .ToListAsync(cancellationToken);

        // Any status other than the two final ones, a blank one included, counts as an active job.
        var activeServiceCount = await _context.Servisler
            .AsNoTracking()
            .CountAsync(x => x.Durum != ServisDurumHelper.TeslimEdildi && x.Durum != ServisDurumHelper.IadeEdildi, cancellationToken);

        // Returns an anonymous object, so these property names form the JSON shape clients read.
        return new
        {
            companyName,
            serverMessage,
            productCount,
            criticalStockCount,
            todaySalesCount,
            todayTotal = todaySales.Sum(x => x.Toplam),
            activeServiceCount,
            now = DateTime.Now
        };
    }

    public async Task<object> GetReportsAsync(CancellationToken cancellationToken)
    {
        var today = DateTime.Today;
        var tomorrow = today.AddDays(1);
        var monthStart = new DateTime(today.Year, today.Month, 1);

        var todaySales = await _context.Satislar
            .AsNoTracking()
            .Where(x => !x.IptalMi && x.Tarih >= today && x.Tarih < tomorrow)
            .ToListAsync(cancellationToken);

        // Expenses from the first of this month onward are loaded once, with no upper bound;
        // today's total is then filtered from that same list.
        var monthExpenses = await _context.Giderler
            .AsNoTracking()
            .Where(x => x.Tarih >= monthStart)
            .ToListAsync(cancellationToken);

        // Up to ten products with stock below 5, lowest stock first.
        var lowStockProducts = await _context.Urunler
            .AsNoTracking()
            .Where(x => x.Stok < 5)
            .OrderBy(x => x.Stok)
            .Take(10)
            .ToListAsync(cancellationToken);

        // Loads every non-cancelled sale line of all time with its product, so the ranking covers
        // all history, not just today.
        var saleLines = await _context.SatisKalemleri
            .AsNoTracking()
            .Include(x => x.Urun)
            .Where(x => !x.Satis.IptalMi)
            .ToListAsync(cancellationToken);

        // Groups by product name, so products sharing a name are merged; ranks by quantity and
        // keeps ten, e.g. lines of 2 and 3 units totalling 40 and 60 become one row with quantity
        // 5 and total 100.
        var topProducts = saleLines
            .GroupBy(x => x.Urun.Ad)
            .Select(group => new
            {
                productName = group.Key,
                quantity = group.Sum(x => x.Adet),
                total = group.Sum(x => x.Toplam)
            })
            .OrderByDescending(x => x.quantity)
            .Take(10)
            .ToList();

        return new
        {
            todaySalesTotal = todaySales.Sum(x => x.Toplam),
            todaySalesCount = todaySales.Count,
            todayExpenseTotal = monthExpenses.Where(x => x.Tarih >= today && x.Tarih < tomorrow).Sum(x => x.Tutar),
            monthExpenseTotal = monthExpenses.Sum(x => x.Tutar),
            lowStockProducts,
            topProducts
        };
    }

    public async Task<Ayar> GetSettingsAsync(CancellationToken cancellationToken)
    {
        // With no settings row, an unsaved empty Ayar is returned instead of null.
        return await _context.Ayarlar
            .AsNoTracking()
            .FirstOrDefaultAsync(cancellationToken) ?? new Ayar();
    }

    public async Task SaveSettingsAsync(Ayar model, CancellationToken cancellationToken)
    {
        // Tracked query so the changes below are saved; only the first row is touched.
        var existing = await _context.Ayarlar.FirstOrDefaultAsync(cancellationToken);
        if (existing == null)
        {
            // Each of the four fields is trimmed and null becomes an empty string.
            _context.Ayarlar.Add(new Ayar
            {
                FirmaAdi = model.FirmaAdi?.Trim() ?? string.Empty,
                Telefon = model.Telefon?.Trim() ?? string.Empty,
                Adres = model.Adres?.Trim() ?? string.Empty,
                FisMesaj = model.FisMesaj?.Trim() ?? string.Empty,
            });
        }
        else
        {
            existing.FirmaAdi = model.FirmaAdi?.Trim() ?? string.Empty;
            existing.Telefon = model.Telefon?.Trim() ?? string.Empty;
            existing.Adres = model.Adres?.Trim() ?? string.Empty;
            existing.FisMesaj = model.FisMesaj?.Trim() ?? string.Empty;
        }

        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task<List<Urun>> GetProductsAsync(string? search, CancellationToken cancellationToken)
    {
        IQueryable<Urun> query = _context.Urunler.AsNoTracking();

        // A blank search returns all products, active and passive, ordered by name.
        if (!string.IsNullOrWhiteSpace(search))
        {
            var normalizedSearch = search.Trim();
            // Matches the trimmed text anywhere in the name or barcode; a null barcode is treated
            // as empty.
            query = query.Where(x =>
                x.Ad.Contains(normalizedSearch) ||
                (x.Barkod ?? string.Empty).Contains(normalizedSearch));
        }

        return await query.OrderBy(x => x.Ad).ToListAsync(cancellationToken);
    }

    public async Task<List<Urun>> GetProductsForSaleAsync(CancellationToken cancellationToken)
    {
        // Only active products with stock above zero are offered for sale.
        return await _context.Urunler
            .AsNoTracking()
            .Where(x => x.Aktif && x.Stok > 0)
            .OrderBy(x => x.Ad)
            .ToListAsync(cancellationToken);
    }

    public async Task<Urun> SaveProductAsync(RemoteSaveProductRequest request, CancellationToken cancellationToken)
    {
        // An Id above zero loads that product for editing; a missing Id, zero or an Id not found
        // all lead to a new product.
        Urun? product = request.Id.GetValueOrDefault() > 0
            ? await _context.Urunler.FirstOrDefaultAsync(x => x.Id == request.Id!.Value, cancellationToken)
            : null;

        if (product == null)
        {
            product = new Urun();
            // Added to the context at once; a check that throws below stops the method before
            // SaveChangesAsync, so this call writes nothing.
            _context.Urunler.Add(product);
        }

        // Products for which ProductPricingService.IsUsd is true are refused, leaving their stored
        // prices untouched.
        if (ProductPricingService.IsUsd(product))
        {
            throw new InvalidOperationException("USD urun fiyatlarini USD destekli urun kartindan duzenleyin. Mevcut USD fiyatlari degistirilmedi.");
        }

        product.Ad = !string.IsNullOrWhiteSpace(request.Name)
            ? request.Name.Trim()
            : throw new InvalidOperationException("Urun adi zorunludur.");
        // A blank barcode gets a new one from MobileApiController.GenerateBarcode, also when
        // editing a product whose request leaves it blank.
        product.Barkod = string.IsNullOrWhiteSpace(request.Barkod) ? MobileApiController.GenerateBarcode() : request.Barkod.Trim();
        product.AlisFiyat = request.AlisFiyat;
        product.SatisFiyat = request.SatisFiyat;
        // Stok is set outright rather than adjusted, and every save makes the product active.
        product.Stok = request.Stok;
        product.Aktif = true;

        await _context.SaveChangesAsync(cancellationToken);
        return product;
    }

    public async Task<string> DeleteProductAsync(int productId, CancellationToken cancellationToken)
    {
        var product = await _context.Urunler.FirstOrDefaultAsync(x => x.Id == productId, cancellationToken)
                      ?? throw new InvalidOperationException("Urun bulunamadi.");

        // A product referenced by sale lines, stock receipts or slip lines is only deactivated, so
        // history keeps its references.
        var inUse = await IsProductInUseAsync(productId, cancellationToken);
        if (inUse)
        {
            product.Aktif = false;
            await _context.SaveChangesAsync(cancellationToken);
            return "Urun gecmis kayitlarda kullanildigi icin silinmedi, pasife alindi.";
        }

        var stockEntries = await _context.StokGirisleri
            .Where(x => x.UrunId == productId)
            .ToListAsync(cancellationToken);

        _context.StokGirisleri.RemoveRange(stockEntries);
        _context.Urunler.Remove(product);
        await _context.SaveChangesAsync(cancellationToken);
        return "Urun silindi.";
    }

    public async Task<List<StokGiris>> GetStockEntriesAsync(int productId, CancellationToken cancellationToken)
    {
        return await _context.StokGirisleri
            .AsNoTracking()
            .Where(x => x.UrunId == productId)
            .OrderByDescending(x => x.Tarih)
            .ToListAsync(cancellationToken);
    }

    public async Task AddStockEntryAsync(int productId, RemoteAddStockEntryRequest request, CancellationToken cancellationToken)
    {
        if (request.Adet <= 0)
            throw new InvalidOperationException("Stok adedi sifirdan buyuk olmalidir.");

        var product = await _context.Urunler.FirstOrDefaultAsync(x => x.Id == productId, cancellationToken)
                      ?? throw new InvalidOperationException("Urun bulunamadi.");

        // Stock grows by the received quantity, e.g. 7 in stock plus 5 received gives 12.
        product.Stok += request.Adet;
        // A zero or negative purchase price leaves the product's AlisFiyat as it was, while the
        // receipt row still records the given price.
        if (request.AlisFiyat > 0)
            product.AlisFiyat = request.AlisFiyat;

        _context.StokGirisleri.Add(new StokGiris
        {
            UrunId = productId,
            Firma = string.IsNullOrWhiteSpace(request.Firma) ? "-" : request.Firma.Trim(),
            FaturaNo = string.IsNullOrWhiteSpace(request.FaturaNo) ? "-" : request.FaturaNo.Trim(),
            AlisFiyat = request.AlisFiyat,
            Adet = request.Adet,
            Tarih = DateTime.Now
        });

        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task<List<Satis>> GetSalesAsync(int take, CancellationToken cancellationToken)
    {
        // Newest non-cancelled sales with lines and products; take caps the count, and zero
        // returns none.
        return await _context.Satislar
            .AsNoTracking()
            .Include(x => x.Kalemler)
            .ThenInclude(x => x.Urun)
            .Where(x => !x.IptalMi)
            .OrderByDescending(x => x.Tarih)
            .Take(take)
            .ToListAsync(cancellationToken);
    }

    public async Task SaveSaleAsync(RemoteSaveSaleRequest request, CancellationToken cancellationToken)
    {
        // An empty basket is refused before any database work.
        if (request.Kalemler.Count == 0)
            throw new InvalidOperationException("Satis icin sepete en az bir urun eklemelisiniz.");

        // Each distinct product is loaded once, so repeated lines for the same product share one
        // tracked entity.
        var productIds = request.Kalemler.Select(x => x.ProductId).Distinct().ToList();

        // The transaction spans the checks, stock decrements and sale insert.
        await using var transaction = await _context.Database.BeginTransactionAsync(cancellationToken);

        var products = await _context.Urunler
            .Where(x => productIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, cancellationToken);

        foreach (var line in request.Kalemler)
        {
            if (!products.TryGetValue(line.ProductId, out var product))
                throw new InvalidOperationException("Sepette gecersiz urun var.");

            if (!product.Aktif)
                throw new InvalidOperationException($"{product.Ad} pasif oldugu icin satilamaz.");

            if (line.Quantity <= 0)
                throw new InvalidOperationException($"{product.Ad} icin adet sifirdan buyuk olmalidir.");

            if (line.UnitPrice < 0)
                throw new InvalidOperationException($"{product.Ad} icin satis fiyati gecersiz.");

            // Stock is compared with the sum of all lines for that product, summed as long so
            // large quantities cannot overflow; e.g. two lines of 3 against stock 5 fail though
            // each alone would pass.
            if (product.Stok < request.Kalemler.Where(x => x.ProductId == line.ProductId).Sum(x => (long)x.Quantity))
                throw new InvalidOperationException($"{product.Ad} icin yeterli stok yok.");
        }

        // A blank payment type becomes "Nakit"; the total set here is replaced below by the sum of
        // the priced lines.
        var sale = new Satis
        {
            Kaynak = "Urun",
            Tarih = DateTime.Now,
            OdemeTipi = string.IsNullOrWhiteSpace(request.OdemeTipi) ? "Nakit" : request.OdemeTipi.Trim(),
            Toplam = request.Kalemler.Sum(x => x.UnitPrice * x.Quantity),
            Kalemler = new List<SatisKalem>()
        };

        foreach (var line in request.Kalemler)
        {
            var product = products[line.ProductId];
            // Decrements the shared tracked product, so two lines of one product take stock twice,
            // as the check above allowed for.
            product.Stok -= line.Quantity;

            // Line price, total and cost fields come from ProductPricingService.CreateSaleLine
            // with the request's QuoteId.
            sale.Kalemler.Add(_pricing.CreateSaleLine(product, line.Quantity, line.UnitPrice, request.QuoteId));
        }

        // The stored total follows the lines' Toplam as CreateSaleLine set them.
        sale.Toplam = sale.Kalemler.Sum(x => x.Toplam);
        _context.Satislar.Add(sale);
        await _context.SaveChangesAsync(cancellationToken);
        // Commit comes only after the save; an exception before it leaves the transaction
        // uncommitted, and await using disposes it, so nothing is kept.
        await transaction.CommitAsync(cancellationToken);
    }

    public async Task<string> CancelSaleAsync(int saleId, CancellationToken cancellationToken)
    {
        var sale = await _context.Satislar
            .Include(x => x.Kalemler)
            .FirstOrDefaultAsync(x => x.Id == saleId, cancellationToken)
            ?? throw new InvalidOperationException("Satis bulunamadi.");

        // Cancelling twice is not an error; stock goes back only on the first call.
        if (sale.IptalMi)
            return "Satis zaten iptal edilmis.";

        await using var transaction = await _context.Database.BeginTransactionAsync(cancellationToken);

        foreach (var line in sale.Kalemler)
        {
            // Each line's quantity returns to its product; a product that no longer exists is
            // skipped, and a service-delivery sale with no lines only gets the flag.
            var product = await _context.Urunler.FirstOrDefaultAsync(x => x.Id == line.UrunId, cancellationToken);
            if (product != null)
                product.Stok += line.Adet;
        }

        // The sale stays in place marked cancelled, so the !IptalMi filters in the dashboard,
        // report and list queries drop it.
        sale.IptalMi = true;
        sale.IptalTarihi = DateTime.Now;
        sale.IptalAciklama = "Mobil satis iptali.";

        await _context.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return "Satis iptal edildi.";
    }

    public async Task<List<MobileDeviceSaleProductItem>> GetDeviceProductsForSaleAsync(CancellationToken cancellationToken)
    {
        // Active device cards with the number of their units still Stokta; cards with none in
        // stock are listed too.
        return await _context.CihazUrunleri
            .AsNoTracking()
            .Where(x => x.AktifMi)
            .OrderBy(x => x.UrunAdi)
            .Select(x => new MobileDeviceSaleProductItem(
                x.Id,
                x.UrunAdi,
                x.Marka,
                x.Model,
                x.CihazDurumu,
                x.SatisFiyati,
                x.Stoklar.Count(s => s.StokDurumu == CihazStokDurumu.Stokta)))
            .ToListAsync(cancellationToken);
    }

    public async Task<int> SaveDeviceProductAsync(RemoteDeviceProductCreateRequest request, CancellationToken cancellationToken)
    {
        // Normalization must run before validation: IMEIs are reduced to digits first, so e.g.
        // "35-123456-789012-3" passes as 15 digits.
        NormalizeDeviceRequest(request);
        ValidateDeviceRequest(request);

        // Duplicate cards are matched with ToLower on both sides, so case differences do not make
        // a new card.
        var isDuplicateProduct = await _context.CihazUrunleri.AnyAsync(
            x => x.Kategori == request.Kategori
                && x.CihazDurumu == request.CihazDurumu
                && x.UrunAdi.ToLower() == request.UrunAdi.ToLower()
                && x.Marka.ToLower() == request.Marka.ToLower()
                && x.Model.ToLower() == request.Model.ToLower(),
            cancellationToken);

        if (isDuplicateProduct)
            throw new InvalidOperationException("Ayni cihaz urun karti zaten kayitli.");

        // IMEI1 is checked against both IMEI columns of every unit, sold or not, so a sold
        // device's IMEI cannot be stocked again.
        var isDuplicateImei = await _context.CihazStoklari.AnyAsync(
            x => x.IMEI1 == request.IMEI1 || x.IMEI2 == request.IMEI1,
            cancellationToken);

        if (isDuplicateImei)
            throw new InvalidOperationException("Bu IMEI1 zaten baska bir stok kaydinda kullaniliyor.");

        if (!string.IsNullOrWhiteSpace(request.IMEI2))
        {
            var imei2Exists = await _context.CihazStoklari.AnyAsync(
                x => x.IMEI1 == request.IMEI2 || x.IMEI2 == request.IMEI2,
                cancellationToken);

            if (imei2Exists)
                throw new InvalidOperationException("Bu IMEI2 zaten baska bir stok kaydinda kullaniliyor.");
        }

        if (!string.IsNullOrWhiteSpace(request.SeriNo))
        {
            var serialExists = await _context.CihazStoklari.AnyAsync(
                x => x.SeriNo == request.SeriNo,
                cancellationToken);

            if (serialExists)
                throw new InvalidOperationException("Bu seri no zaten baska bir stok kaydinda kullaniliyor.");
        }

        // Card and first unit are saved in one transaction; the card is saved first because the
        // unit needs its generated Id.
        await using var transaction = await _context.Database.BeginTransactionAsync(cancellationToken);

        // Prices are rounded to two decimals, and the note doubles as the card's description.
        var deviceProduct = new CihazUrun
        {
            UrunAdi = request.UrunAdi,
            Marka = request.Marka,
            Model = request.Model,
            Kategori = request.Kategori,
            CihazDurumu = request.CihazDurumu,
            SatisFiyati = decimal.Round(request.SatisFiyati, 2),
            Aciklama = request.Not ?? string.Empty,
            AktifMi = true,
            OlusturmaTarihi = DateTime.Now
        };

        _context.CihazUrunleri.Add(deviceProduct);
        await _context.SaveChangesAsync(cancellationToken);

        var stock = new CihazStok
        {
            CihazUrunId = deviceProduct.Id,
            IMEI1 = request.IMEI1,
            IMEI2 = request.IMEI2,
            SeriNo = request.SeriNo,
            AlisFiyati = decimal.Round(request.AlisFiyati, 2),
            Tedarikci = request.Tedarikci,
            CihazSatisTipi = request.CihazSatisTipi,
            Barkod = request.Barkod ?? string.Empty,
            StokDurumu = CihazStokDurumu.Stokta,
            GirisTarihi = DateTime.Now,
            RafKodu = request.RafKodu ?? string.Empty,
            Not = request.Not ?? string.Empty
        };

        _context.CihazStoklari.Add(stock);
        await _context.SaveChangesAsync(cancellationToken);

        await transaction.CommitAsync(cancellationToken);
        return deviceProduct.Id;
    }

    public async Task<int> AddDeviceStockAsync(int cihazUrunId, RemoteDeviceStockCreateRequest request, CancellationToken cancellationToken)
    {
        // The route's id overrides any CihazUrunId in the body before validation.
        request.CihazUrunId = cihazUrunId;
        NormalizeDeviceStockRequest(request);
        ValidateDeviceStockRequest(request);

        var deviceProduct = await _context.CihazUrunleri
            .FirstOrDefaultAsync(x => x.Id == request.CihazUrunId, cancellationToken)
            ?? throw new InvalidOperationException("Cihaz urunu bulunamadi.");

        if (!deviceProduct.AktifMi)
            throw new InvalidOperationException("Pasif cihaz urunune stok eklenemez.");

        // Same IMEI and serial rules as card creation: IMEIs against both IMEI columns, the serial
        // only against serials.
        await EnsureDeviceStockIdentityIsUniqueAsync(request.IMEI1, request.IMEI2, request.SeriNo, cancellationToken);

        var stock = new CihazStok
        {
            CihazUrunId = deviceProduct.Id,
            IMEI1 = request.IMEI1,
            IMEI2 = request.IMEI2,
            SeriNo = request.SeriNo,
            AlisFiyati = decimal.Round(request.AlisFiyati, 2),
            Tedarikci = request.Tedarikci,
            CihazSatisTipi = request.CihazSatisTipi,
            Barkod = request.Barkod ?? string.Empty,
            StokDurumu = CihazStokDurumu.Stokta,
            GirisTarihi = DateTime.Now,
            RafKodu = request.RafKodu ?? string.Empty,
            Not = request.Not ?? string.Empty
        };

        _context.CihazStoklari.Add(stock);
        await _context.SaveChangesAsync(cancellationToken);

        return deviceProduct.Id;
    }

    public async Task<List<MobileDeviceStockItem>> GetDeviceStocksForSaleAsync(int cihazUrunId, CancellationToken cancellationToken)
    {
        // A passive card throws instead of returning an empty list; units come oldest intake
        // first.
        var urun = await _context.CihazUrunleri.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == cihazUrunId, cancellationToken)
            ?? throw new InvalidOperationException("Cihaz urunu bulunamadi.");

        if (!urun.AktifMi)
            throw new InvalidOperationException("Pasif cihaz urunleri icin satis yapilamaz.");

        return await _context.CihazStoklari
            .AsNoTracking()
            .Where(x => x.CihazUrunId == cihazUrunId && x.StokDurumu == CihazStokDurumu.Stokta)
            .OrderBy(x => x.GirisTarihi)
            .Select(x => new MobileDeviceStockItem(x.Id, x.CihazUrunId, x.IMEI1, x.IMEI2, x.SeriNo, x.Barkod, x.AlisFiyati, x.CihazSatisTipi))
            .ToListAsync(cancellationToken);
    }

    public async Task SaveDeviceSaleAsync(RemoteDeviceSaleRequest request, CancellationToken cancellationToken)
    {
        // Read untracked; the card only supplies its Id, name and condition to the sale and its
        // account movement.
        var urun = await _context.CihazUrunleri
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == request.CihazUrunId, cancellationToken)
            ?? throw new InvalidOperationException("Cihaz urunu bulunamadi.");

        if (!urun.AktifMi)
            throw new InvalidOperationException("Pasif cihaz urunleri icin satis yapilamaz.");

        request.SatinAlanAdSoyad = (request.SatinAlanAdSoyad ?? string.Empty).Trim();
        request.TelefonNumarasi = NormalizeOptional(request.TelefonNumarasi);
        request.FaturaNumarasi = NormalizeOptional(request.FaturaNumarasi);
        // A blank sale number is generated as CS-<year>-<six digits>; that number was already
        // checked as unused when it was made, before the check below.
        request.CihazSatisNumarasi = NormalizeOptional(request.CihazSatisNumarasi) ?? await GenerateCihazSatisNumarasiAsync(cancellationToken);
        request.Not = NormalizeOptional(request.Not);
        request.OdemeTipi = (request.OdemeTipi ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(request.SatinAlanAdSoyad))
            throw new InvalidOperationException("Satin alan bilgisi zorunludur.");

        if (request.SatisFiyati < 0)
            throw new InvalidOperationException("Satis fiyati gecersiz.");

        if (string.IsNullOrWhiteSpace(request.OdemeTipi))
            throw new InvalidOperationException("Odeme tipi seciniz.");

        var duplicateSaleNumber = await _context.CihazSatislari.AnyAsync(
            x => x.CihazSatisNumarasi == request.CihazSatisNumarasi,
            cancellationToken);

        if (duplicateSaleNumber)
            throw new InvalidOperationException("Bu cihaz satis numarasi zaten kullaniliyor.");

        // New (Sifir) devices also need a phone and an invoice number.
        if (urun.CihazDurumu == CihazDurumu.Sifir)
        {
            if (string.IsNullOrWhiteSpace(request.TelefonNumarasi))
                throw new InvalidOperationException("Sifir cihaz satisinda telefon numarasi zorunludur.");

            if (string.IsNullOrWhiteSpace(request.FaturaNumarasi))
                throw new InvalidOperationException("Sifir cihaz satisinda fatura numarasi zorunludur.");
        }

        // Payment type "Cari" in any case needs an account; an account may also be given with
        // other payment types.
        if (string.Equals(request.OdemeTipi, "Cari", StringComparison.OrdinalIgnoreCase))
        {
            if (!request.CariId.HasValue)
                throw new InvalidOperationException("Cari satis icin cari secimi zorunludur.");
        }

        // A given account must exist and be active.
        if (request.CariId.HasValue)
        {
            var cariExists = await _context.Cariler.AnyAsync(
                x => x.Id == request.CariId.Value && x.AktifMi,
                cancellationToken);

            if (!cariExists)
                throw new InvalidOperationException("Secilen cari kullanilabilir degil.");
        }

        // Availability is pre-checked here, then checked again inside the transaction with the
        // unit's sales loaded.
        var stockAvailable = await _context.CihazStoklari.AnyAsync(
            x => x.Id == request.CihazStokId
                 && x.CihazUrunId == request.CihazUrunId
                 && x.StokDurumu == CihazStokDurumu.Stokta,
            cancellationToken);

        if (!stockAvailable)
            throw new InvalidOperationException("Secilen cihaz stogu satisa uygun degil.");

        await using var transaction = await _context.Database.BeginTransactionAsync(cancellationToken);

        var stock = await _context.CihazStoklari
            .Include(x => x.Satislar)
            .FirstOrDefaultAsync(
                x => x.Id == request.CihazStokId
                     && x.CihazUrunId == request.CihazUrunId
                     && x.StokDurumu == CihazStokDurumu.Stokta,
                cancellationToken);

        // Inside the transaction the unit must still be Stokta and have no non-cancelled sale;
        // otherwise the transaction is rolled back and the sale refused.
        if (stock == null || stock.Satislar.Any(x => !x.IptalMi))
        {
            await transaction.RollbackAsync(cancellationToken);
            throw new InvalidOperationException("Bu stok kaydi artik satisa uygun degil.");
        }

        var now = DateTime.Now;
        var normalizedSalePrice = decimal.Round(request.SatisFiyati, 2);
        // Profit uses the rounded sale price and the unit's stored purchase price, e.g. 12000.456
        // against 9500 gives 12000.46 and a profit of 2500.46.
        var profit = decimal.Round(normalizedSalePrice - stock.AlisFiyati, 2);

        // The device type comes from the unit, not the request, and SatisYapanKullaniciId is fixed
        // to "mobile".
        var sale = new CihazSatis
        {
            CihazUrunId = urun.Id,
            CihazStokId = stock.Id,
            CariId = request.CariId,
            SatisTarihi = now,
            SatisFiyati = normalizedSalePrice,
            AlisFiyati = stock.AlisFiyati,
            Kar = profit,
            CihazSatisTipi = stock.CihazSatisTipi,
            OdemeTipi = request.OdemeTipi,
            SatinAlanAdSoyad = request.SatinAlanAdSoyad,
            TelefonNumarasi = request.TelefonNumarasi ?? string.Empty,
            FaturaNumarasi = request.FaturaNumarasi ?? string.Empty,
            CihazSatisNumarasi = request.CihazSatisNumarasi ?? string.Empty,
            Not = request.Not ?? string.Empty,
            SatisYapanKullaniciId = "mobile"
        };

        // Marking the unit Satildi takes it out of every Stokta query, so it cannot be offered
        // again.
        stock.StokDurumu = CihazStokDurumu.Satildi;
        stock.SatisTarihi = now;

        _context.CihazSatislari.Add(sale);

        // A movement is written whenever an account is chosen, whatever the payment type;
        // BuildDeviceSaleCariHareket decides its kind and amount.
        if (request.CariId.HasValue)
        {
            _context.CariHareketler.Add(BuildDeviceSaleCariHareket(request, urun, stock, now));
        }

        // Sale, unit status and account movement are saved together and committed as one.
        await _context.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    public async Task<List<Servis>> GetServicesAsync(CancellationToken cancellationToken)
    {
        var items = await _context.Servisler
            .AsNoTracking()
            .Include(x => x.Islemler)
            .OrderByDescending(x => x.GirisTarihi)
            .ToListAsync(cancellationToken);

        // ToplamUcret is recomputed from the operation fees on the untracked copies, so returned
        // totals are current without a database write.
        foreach (var item in items)
            item.ToplamUcret = item.Islemler?.Sum(x => x.Ucret) ?? 0;

        return items;
    }

    public async Task<List<CariListeItemViewModel>> GetCariAccountsAsync(string? search, CancellationToken cancellationToken)
    {
        // Loads every account with all movements and works in memory, so the search below runs
        // after balances are computed.
        var cariListesi = await _context.Cariler
            .AsNoTracking()
            .Include(x => x.Hareketler)
            .ToListAsync(cancellationToken);

        var items = cariListesi.Select(cari =>
        {
            var hareketler = cari.Hareketler.Where(x => !x.IptalMi).ToList();
            // Debt counts BakiyeEkleme, CariStokFisiBorc and ServisBorc; payment counts OdemeAlma;
            // other kinds count in neither. E.g. 300 debt, a 200 slip and a 150 payment give 350.
            var borc = hareketler.Where(x => x.IslemTuru is CariIslemTuru.BakiyeEkleme or CariIslemTuru.CariStokFisiBorc or CariIslemTuru.ServisBorc).Sum(x => x.Tutar);
            var odeme = hareketler.Where(x => x.IslemTuru == CariIslemTuru.OdemeAlma).Sum(x => x.Tutar);

            return new CariListeItemViewModel
            {
                Id = cari.Id,
                AdSoyad = cari.AdSoyad,
                Telefon = cari.Telefon,
                AktifMi = cari.AktifMi,
                OlusturmaTarihi = cari.OlusturmaTarihi,
                GuncelBakiye = borc - odeme
            };
        });

        if (!string.IsNullOrWhiteSpace(search))
        {
            var normalizedSearch = search.Trim();
            // The in-memory search ignores case and matches the name or phone anywhere.
            items = items.Where(x =>
                x.AdSoyad.Contains(normalizedSearch, StringComparison.OrdinalIgnoreCase) ||
                (x.Telefon ?? string.Empty).Contains(normalizedSearch, StringComparison.OrdinalIgnoreCase));
        }

        // Active accounts first, then by name.
        return items.OrderByDescending(x => x.AktifMi).ThenBy(x => x.AdSoyad).ToList();
    }

    public async Task<int> CreateCariAsync(RemoteCariCreateRequest request, CancellationToken cancellationToken)
    {
        var adSoyad = !string.IsNullOrWhiteSpace(request.AdSoyad)
            ? request.AdSoyad.Trim()
            : throw new InvalidOperationException("Cari ad soyad zorunludur.");

        // Blank optional fields are stored as null rather than empty strings; new accounts start
        // active.
        var cari = new Cari
        {
            AdSoyad = adSoyad,
            Telefon = string.IsNullOrWhiteSpace(request.Telefon) ? null : request.Telefon.Trim(),
            Adres = string.IsNullOrWhiteSpace(request.Adres) ? null : request.Adres.Trim(),
            Not = string.IsNullOrWhiteSpace(request.Not) ? null : request.Not.Trim(),
            AktifMi = true,
            OlusturmaTarihi = DateTime.Now
        };

        _context.Cariler.Add(cari);
        await _context.SaveChangesAsync(cancellationToken);
        return cari.Id;
    }

    public async Task<CariDetayViewModel> GetCariDetailAsync(int cariId, CancellationToken cancellationToken)
    {
        var cari = await _context.Cariler
            .AsNoTracking()
            .Include(x => x.Hareketler)
            .FirstOrDefaultAsync(x => x.Id == cariId, cancellationToken)
            ?? throw new InvalidOperationException("Cari bulunamadi.");

        // All movements, cancelled ones included, newest first with Id breaking ties on the same
        // date; the totals use only non-cancelled ones.
        var hareketler = cari.Hareketler.OrderByDescending(x => x.Tarih).ThenByDescending(x => x.Id).ToList();
        var aktifHareketler = hareketler.Where(x => !x.IptalMi).ToList();
        var toplamBorc = aktifHareketler.Where(x => x.IslemTuru is CariIslemTuru.BakiyeEkleme or CariIslemTuru.CariStokFisiBorc or CariIslemTuru.ServisBorc).Sum(x => x.Tutar);
        var toplamTahsilat = aktifHareketler.Where(x => x.IslemTuru == CariIslemTuru.OdemeAlma).Sum(x => x.Tutar);

        var servisKayitlari = await _context.Servisler
            .AsNoTracking()
            .Where(x => x.CariId == cariId)
            .OrderByDescending(x => x.GirisTarihi)
            .ThenByDescending(x => x.Id)
            .ToListAsync(cancellationToken);

        // No filter is applied here, so the Filterli fields repeat the overall totals.
        return new CariDetayViewModel
        {
            Cari = cari,
            Hareketler = hareketler,
            ToplamBorc = toplamBorc,
            ToplamTahsilat = toplamTahsilat,
            GuncelBakiye = toplamBorc - toplamTahsilat,
            FilterliToplamBorc = toplamBorc,
            FilterliToplamTahsilat = toplamTahsilat,
            FilterliNetHareket = toplamBorc - toplamTahsilat,
            FiltreGirildi = false,
            GecerliFiltreUygulandi = true,
            ServisKayitlari = servisKayitlari
        };
    }

    public async Task AddCariBalanceAsync(int cariId, RemoteCariHareketRequest request, CancellationToken cancellationToken)
    {
        var cari = await _context.Cariler.FirstOrDefaultAsync(x => x.Id == cariId, cancellationToken)
            ?? throw new InvalidOperationException("Cari bulunamadi.");

        // Passive accounts take no new movements; BuildCariHareket then throws on a blank
        // description or a non-positive amount.
        if (!cari.AktifMi)
            throw new InvalidOperationException("Pasif cari icin yeni islem eklenemez.");

        var hareket = BuildCariHareket(cariId, CariIslemTuru.BakiyeEkleme, request);
        _context.CariHareketler.Add(hareket);
        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task AddCariPaymentAsync(int cariId, RemoteCariHareketRequest request, CancellationToken cancellationToken)
    {
        var cari = await _context.Cariler.FirstOrDefaultAsync(x => x.Id == cariId, cancellationToken)
            ?? throw new InvalidOperationException("Cari bulunamadi.");

        if (!cari.AktifMi)
            throw new InvalidOperationException("Pasif cari icin yeni islem eklenemez.");

        // Same rules as a debt entry, recorded as OdemeAlma so it lowers the balance.
        var hareket = BuildCariHareket(cariId, CariIslemTuru.OdemeAlma, request);
        _context.CariHareketler.Add(hareket);
        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task<List<Urun>> GetCariStockProductsAsync(int cariId, CancellationToken cancellationToken)
    {
        // The account is read only to refuse passive ones; the list equals the till's sellable
        // products.
        var cari = await _context.Cariler.AsNoTracking().FirstOrDefaultAsync(x => x.Id == cariId, cancellationToken)
            ?? throw new InvalidOperationException("Cari bulunamadi.");

        if (!cari.AktifMi)
            throw new InvalidOperationException("Pasif cari icin stoktan urun verilemez.");

        return await _context.Urunler
            .AsNoTracking()
            .Where(x => x.Aktif && x.Stok > 0)
            .OrderBy(x => x.Ad)
            .ToListAsync(cancellationToken);
    }

    public async Task<object> CreateCariStockFisAsync(int cariId, CariStokFisOlusturRequest request, CancellationToken cancellationToken)
    {
        if (request == null)
            throw new InvalidOperationException("Gecersiz istek.");

        // The route's account id replaces any CariId in the body.
        request.CariId = cariId;

        var cari = await _context.Cariler.FirstOrDefaultAsync(x => x.Id == request.CariId, cancellationToken)
            ?? throw new InvalidOperationException("Cari bulunamadi.");

        if (!cari.AktifMi)
            throw new InvalidOperationException("Pasif cari icin stok fisi olusturulamaz.");

        if (request.Kalemler == null || request.Kalemler.Count == 0)
            throw new InvalidOperationException("En az bir urun secilmelidir.");

        // A null line or a product id at or below zero rejects the whole slip.
        var normalizedLines = request.Kalemler.Where(x => x != null).ToList();
        if (normalizedLines.Count != request.Kalemler.Count || normalizedLines.Any(x => x.UrunId <= 0))
            throw new InvalidOperationException("Gecersiz urun secimi var.");

        if (normalizedLines.Any(x => x.Adet <= 0))
            throw new InvalidOperationException("Gecersiz adet. Tum kalemlerde adet 0'dan buyuk olmalidir.");

        // Lines are merged per product: quantities add up and the last given unit price wins, e.g.
        // product 7 with 2 unpriced and 3 at 15 becomes 5 units at 15.
        var gruplanmisKalemler = normalizedLines
            .GroupBy(x => x.UrunId)
            .Select(x => new
            {
                UrunId = x.Key,
                Adet = x.Sum(y => y.Adet),
                BirimFiyat = x.Select(y => y.BirimFiyat).LastOrDefault(y => y.HasValue)
            })
            .ToList();

        var urunIdleri = gruplanmisKalemler.Select(x => x.UrunId).ToList();
        var urunler = await _context.Urunler
            .Where(x => urunIdleri.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, cancellationToken);

        // Every merged product id must exist; one missing id fails the slip.
        if (urunler.Count != urunIdleri.Count)
            throw new InvalidOperationException("Bazi urunler bulunamadi.");

        var fisDetaylari = new List<CariStokFisDetay>();
        decimal toplamTutar = 0;

        foreach (var kalem in gruplanmisKalemler)
        {
            var urun = urunler[kalem.UrunId];
            // Stock is checked against the merged quantity, so split lines cannot exceed it
            // together.
            if (urun.Stok < kalem.Adet)
                throw new InvalidOperationException($"{urun.Ad} icin yeterli stok yok.");

            // Without a request price the product's BayiFiyati is used; having neither, or a price
            // at or below zero, is refused.
            var birimFiyat = kalem.BirimFiyat ?? urun.BayiFiyati;
            if (!birimFiyat.HasValue)
                throw new InvalidOperationException($"{urun.Ad} icin bayi fiyati girilmeli.");
            if (birimFiyat.Value <= 0)
                throw new InvalidOperationException($"{urun.Ad} icin gecerli bayi fiyati girilmeli.");

            // Unit price and line total are each rounded to two decimals before summing.
            var normalizedUnitPrice = decimal.Round(birimFiyat.Value, 2);
            var satirToplam = decimal.Round(normalizedUnitPrice * kalem.Adet, 2);
            toplamTutar += satirToplam;

            fisDetaylari.Add(new CariStokFisDetay
            {
                UrunId = urun.Id,
                Adet = kalem.Adet,
                BirimFiyat = normalizedUnitPrice,
                Toplam = satirToplam
            });
        }

        toplamTutar = decimal.Round(toplamTutar, 2);

        // Validation and pricing finish before the transaction; only the inserts and stock changes
        // run inside it.
        await using var transaction = await _context.Database.BeginTransactionAsync(cancellationToken);

        var fis = new CariStokFis
        {
            CariId = cari.Id,
            Tarih = DateTime.Now,
            ToplamTutar = toplamTutar,
            Aciklama = string.IsNullOrWhiteSpace(request.Aciklama)
                ? $"{cari.AdSoyad} cari hesabina stoktan urun verildi."
                : request.Aciklama.Trim()
        };

        _context.CariStokFisleri.Add(fis);
        // Saved first so the generated Id can form the document number, e.g. Id 42 gives
        // CSF-000042.
        await _context.SaveChangesAsync(cancellationToken);

        var evrakNo = $"CSF-{fis.Id:000000}";

        foreach (var detayKalem in fisDetaylari)
        {
            detayKalem.CariStokFisId = fis.Id;
            _context.CariStokFisDetaylari.Add(detayKalem);
            // Takes stock from the tracked products loaded above.
            urunler[detayKalem.UrunId].Stok -= detayKalem.Adet;
        }

        // The debt movement carries the slip total, the slip's date and the same document number.
        _context.CariHareketler.Add(new CariHareket
        {
            CariId = cari.Id,
            IslemTuru = CariIslemTuru.CariStokFisiBorc,
            Tutar = toplamTutar,
            Aciklama = $"{evrakNo} numarali cari stok fisinden urun verildi.",
            Tarih = fis.Tarih,
            EvrakNo = evrakNo
        });

        await _context.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        return new { message = "Cari stok fisi basariyla olusturuldu.", fisId = fis.Id, evrakNo };
    }

    public async Task<Servis> SaveServiceAsync(Servis input, CancellationToken cancellationToken)
    {
        // An Id above zero edits that job with its operations; otherwise, or if not found, a new
        // job starts with its entry date set to now, and a job in a completed status is refused.
        Servis? service = input.Id > 0
            ? await _context.Servisler.Include(x => x.Islemler).FirstOrDefaultAsync(x => x.Id == input.Id, cancellationToken)
            : null;

        if (service == null)
        {
            service = new Servis { GirisTarihi = DateTime.Now, Islemler = new List<ServisIslem>() };
            _context.Servisler.Add(service);
        }
        else if (ServisDurumHelper.IsCompletedStatus(service.Durum))
        {
            throw new InvalidOperationException("Teslim veya iade edilmis servis genel kayit islemiyle degistirilemez.");
        }

        // A CariId at or below zero means no account; a given account must exist and be active.
        service.CariId = input.CariId.HasValue && input.CariId.Value > 0 ? input.CariId : null;
        var cari = service.CariId.HasValue
            ? await _context.Cariler.FirstOrDefaultAsync(x => x.Id == service.CariId.Value, cancellationToken)
              ?? throw new InvalidOperationException("Secilen cari bulunamadi.")
            : null;

        if (cari != null && !cari.AktifMi)
            throw new InvalidOperationException("Pasif cari hesabina servis kaydi acilamaz.");

        // A blank customer name falls back to the account's name; with neither, the save is
        // refused.
        service.MusteriAd = !string.IsNullOrWhiteSpace(input.MusteriAd)
            ? input.MusteriAd.Trim()
            : cari?.AdSoyad ?? throw new InvalidOperationException("Musteri adi zorunludur.");
        service.Telefon = input.Telefon?.Trim() ?? string.Empty;
        // A blank phone is filled from the account's phone.
        if (string.IsNullOrWhiteSpace(service.Telefon) && !string.IsNullOrWhiteSpace(cari?.Telefon))
            service.Telefon = cari.Telefon;
        service.Marka = input.Marka?.Trim() ?? string.Empty;
        service.Model = input.Model?.Trim() ?? string.Empty;
        service.Cihaz = (service.Marka + " " + service.Model).Trim();
        service.IMEI = input.IMEI?.Trim() ?? string.Empty;
        service.Ariza = input.Ariza?.Trim() ?? string.Empty;
        // The stored status is what ServisDurumHelper.NormalizeStatus returns, not the raw input.
        service.Durum = ServisDurumHelper.NormalizeStatus(input.Durum);
        service.Ucret = input.Ucret;
        service.CihazSifre = input.CihazSifre?.Trim();
        // ToplamUcret comes from the loaded operations, not the input; a new job has none, so it
        // starts at 0.
        service.ToplamUcret = service.Islemler?.Sum(x => x.Ucret) ?? 0;

        await _context.SaveChangesAsync(cancellationToken);
        return service;
    }

    public async Task AddServiceOperationAsync(int serviceId, RemoteAddServiceOperationRequest request, CancellationToken cancellationToken)
    {
        var service = await _context.Servisler
            .Include(x => x.Islemler)
            .FirstOrDefaultAsync(x => x.Id == serviceId, cancellationToken)
                      ?? throw new InvalidOperationException("Servis kaydi bulunamadi.");

        if (ServisDurumHelper.IsCompletedStatus(service.Durum))
            throw new InvalidOperationException("Teslim veya iade edilmis servise genel islem eklenemez.");

        // A blank description becomes "Servis Islemi"; the fee is taken as given.
        var line = new ServisIslem
        {
            ServisId = serviceId,
            Aciklama = string.IsNullOrWhiteSpace(request.Description) ? "Servis Islemi" : request.Description.Trim(),
            Ucret = request.Fee,
            Tarih = DateTime.Now
        };

        _context.ServisIslemleri.Add(line);
        // The new line is not in service.Islemler yet, so its fee is added on top, e.g. existing
        // 100 and 50 plus a new 30 gives 180.
        service.ToplamUcret = (service.Islemler?.Sum(x => x.Ucret) ?? 0) + request.Fee;
        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task UpdateServiceStatusAsync(int serviceId, RemoteUpdateServiceStatusRequest request, CancellationToken cancellationToken)
    {
        var service = await _context.Servisler
            .FirstOrDefaultAsync(x => x.Id == serviceId, cancellationToken)
                      ?? throw new InvalidOperationException("Servis kaydi bulunamadi.");

        if (ServisDurumHelper.IsCompletedStatus(service.Durum))
            throw new InvalidOperationException("Teslim veya iade edilmis servisin durumu degistirilemez.");

        var normalized = ServisDurumHelper.NormalizeStatus(request.NewStatus);
        // Only statuses that ServisDurumHelper.CanUpdateDirectly accepts can be set here;
        // completion goes through DeliverServiceAsync.
        if (!ServisDurumHelper.CanUpdateDirectly(normalized))
            throw new InvalidOperationException("Gecersiz servis durumu. Teslim islemi teslim uzerinden yapilmalidir.");

        service.Durum = normalized;
        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task<string> DeliverServiceAsync(int serviceId, RemoteDeliverServiceRequest request, CancellationToken cancellationToken)
    {
        var service = await _context.Servisler
            .Include(x => x.Islemler)
            .FirstOrDefaultAsync(x => x.Id == serviceId, cancellationToken)
                      ?? throw new InvalidOperationException("Servis kaydi bulunamadi.");

        // Delivering a completed job again returns a message instead of an error and books nothing
        // a second time.
        if (ServisDurumHelper.IsCompletedStatus(service.Durum))
            return "Servis zaten teslim edilmis.";

        // The fee is the sum of the operations; the fallback applies only when the list is null.
        service.ToplamUcret = service.Islemler?.Sum(x => x.Ucret) ?? service.ToplamUcret;
        // GetCompletionStatus picks the final status from the current one; an earlier TeslimTarihi
        // is kept.
        service.Durum = ServisDurumHelper.GetCompletionStatus(service.Durum);
        service.TeslimTarihi ??= DateTime.Now;
        service.TeslimSonrasiIslemAcik = true;

        // "Cari" counts only when the job has an account; otherwise the delivery is booked as a
        // till sale.
        var isCariPayment = string.Equals(request.PaymentType, "Cari", StringComparison.OrdinalIgnoreCase) && service.CariId.HasValue;
        // A zero total books nothing, neither a sale nor a movement.
        if (service.ToplamUcret > 0)
        {
            if (isCariPayment)
            {
                // The movement uses the job's document number, e.g. job 57 gives SRV-000057, dated
                // at delivery.
                var evrakNo = BuildServisEvrakNo(service.Id);
                _context.CariHareketler.Add(new CariHareket
                {
                    CariId = service.CariId!.Value,
                    IslemTuru = CariIslemTuru.ServisBorc,
                    Tutar = service.ToplamUcret,
                    Aciklama = $"{evrakNo} numarali servis kaydi cari hesaba aktarildi.",
                    Tarih = service.TeslimTarihi.Value,
                    EvrakNo = evrakNo
                });
            }
            else
            {
                // The sale has no lines; its Toplam carries the fee and ServisId ties it to the
                // job.
                _context.Satislar.Add(new Satis
                {
                    Kaynak = "Servis",
                    ServisId = service.Id,
                    Tarih = DateTime.Now,
                    OdemeTipi = "Servis",
                    Toplam = service.ToplamUcret,
                    Kalemler = new List<SatisKalem>()
                });
            }
        }

        await _context.SaveChangesAsync(cancellationToken);
        return "Servis teslim edildi.";
    }

    public async Task DeleteServiceAsync(int serviceId, CancellationToken cancellationToken)
    {
        var service = await _context.Servisler
            .Include(x => x.Islemler)
            .FirstOrDefaultAsync(x => x.Id == serviceId, cancellationToken)
                      ?? throw new InvalidOperationException("Servis kaydi bulunamadi.");

        if (ServisDurumHelper.IsCompletedStatus(service.Durum))
            throw new InvalidOperationException("Teslim veya iade edilmis servis kaydi silinemez.");

        // Operation lines are removed together with the job; completed jobs cannot be deleted.
        _context.ServisIslemleri.RemoveRange(service.Islemler);
        _context.Servisler.Remove(service);
        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task<List<Gider>> GetExpensesAsync(CancellationToken cancellationToken)
    {
        return await _context.Giderler
            .AsNoTracking()
            .OrderByDescending(x => x.Tarih)
            .ToListAsync(cancellationToken);
    }

    public async Task<decimal> GetTodayExpenseTotalAsync(CancellationToken cancellationToken)
    {
        var today = DateTime.Today;
        // Everything dated from local midnight on is summed, with no upper bound.
        var items = await _context.Giderler
            .AsNoTracking()
            .Where(x => x.Tarih >= today)
            .ToListAsync(cancellationToken);

        return items.Sum(x => x.Tutar);
    }

    public async Task SaveExpenseAsync(RemoteSaveExpenseRequest request, CancellationToken cancellationToken)
    {
        // Amounts at or below zero are refused; blank text becomes "-" and a blank category
        // "Genel".
        if (request.Amount <= 0)
            throw new InvalidOperationException("Gider tutari sifirdan buyuk olmalidir.");

        _context.Giderler.Add(new Gider
        {
            Aciklama = string.IsNullOrWhiteSpace(request.Description) ? "-" : request.Description.Trim(),
            Kategori = string.IsNullOrWhiteSpace(request.Category) ? "Genel" : request.Category.Trim(),
            Tutar = request.Amount,
            Tarih = DateTime.Now
        });

        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteExpenseAsync(int expenseId, CancellationToken cancellationToken)
    {
        var expense = await _context.Giderler.FirstOrDefaultAsync(x => x.Id == expenseId, cancellationToken)
                     ?? throw new InvalidOperationException("Gider kaydi bulunamadi.");

        // A hard delete; no other record is touched.
        _context.Giderler.Remove(expense);
        await _context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Any sale line, stock receipt or slip line referencing the product counts as use; the checks
    /// stop at the first hit.
    /// </summary>
    private async Task<bool> IsProductInUseAsync(int productId, CancellationToken cancellationToken)
    {
        return await _context.SatisKalemleri.AnyAsync(x => x.UrunId == productId, cancellationToken)
               || await _context.StokGirisleri.AnyAsync(x => x.UrunId == productId, cancellationToken)
               || await _context.CariStokFisDetaylari.AnyAsync(x => x.UrunId == productId, cancellationToken);
    }

    /// <summary>
    /// Validates and builds without adding to the context: description required, amount above zero,
    /// and an optional document number trimmed or null.
    /// </summary>
    private static CariHareket BuildCariHareket(int cariId, CariIslemTuru islemTuru, RemoteCariHareketRequest request)
    {
        var aciklama = !string.IsNullOrWhiteSpace(request.Aciklama)
            ? request.Aciklama.Trim()
            : throw new InvalidOperationException("Aciklama zorunludur.");

        if (request.Tutar <= 0)
            throw new InvalidOperationException("Tutar 0'dan buyuk olmalidir.");

        return new CariHareket
        {
            CariId = cariId,
            IslemTuru = islemTuru,
            Tutar = request.Tutar,
            Aciklama = aciklama,
            Tarih = DateTime.Now,
            EvrakNo = string.IsNullOrWhiteSpace(request.EvrakNo) ? null : request.EvrakNo.Trim()
        };
    }

    /// <summary>
    /// On account ("Cari") the movement is a debt of the rounded sale price, e.g. 9999.999 booked
    /// as 10000.00; with any other payment it is CihazSatisUrunTeslim with amount 0.
    /// </summary>
    private static CariHareket BuildDeviceSaleCariHareket(
        RemoteDeviceSaleRequest request,
        CihazUrun urun,
        CihazStok stok,
        DateTime satisTarihi)
    {
        var isCariPayment = string.Equals(request.OdemeTipi, "Cari", StringComparison.OrdinalIgnoreCase);
        var islemTuru = isCariPayment ? CariIslemTuru.CihazSatisBorc : CariIslemTuru.CihazSatisUrunTeslim;
        // The description names IMEI1 when present, otherwise the unit's Id.
        var stokReferansi = !string.IsNullOrWhiteSpace(stok.IMEI1) ? $"IMEI1: {stok.IMEI1}" : $"Stok #{stok.Id}";
        var aciklama = $"{urun.UrunAdi} cihaz satisi. {stokReferansi}. Odeme: {request.OdemeTipi}.";

        // The document number is the invoice number, or the sale number when no invoice was given.
        return new CariHareket
        {
            CariId = request.CariId!.Value,
            IslemTuru = islemTuru,
            Tutar = isCariPayment ? decimal.Round(request.SatisFiyati, 2) : 0,
            Aciklama = aciklama,
            Tarih = satisTarihi,
            EvrakNo = request.FaturaNumarasi ?? request.CihazSatisNumarasi
        };
    }

    /// <summary>
    /// Zero-padded to six digits; longer ids print in full.
    /// </summary>
    private static string BuildServisEvrakNo(int servisId) => $"SRV-{servisId:000000}";

    /// <summary>
    /// Blank or whitespace becomes null; anything else is trimmed.
    /// </summary>
    private static string? NormalizeOptional(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Keeps digits only, e.g. " 35 1234-56 " becomes "35123456"; no digits at all gives null.
    /// </summary>
    private static string? NormalizeImei(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var digits = new string(value.Where(char.IsDigit).ToArray());
        return string.IsNullOrWhiteSpace(digits) ? null : digits;
    }

    /// <summary>
    /// Exactly 15 characters, all digits.
    /// </summary>
    private static bool IsValidImei(string value)
        => value.Length == 15 && value.All(char.IsDigit);

    /// <summary>
    /// Numbering restarts each year: the count of this year's numbers plus one is tried first, then
    /// raised until unused, e.g. with 12 numbers already this year, CS-&lt;year&gt;-000013 is tried
    /// first.
    /// </summary>
    private async Task<string> GenerateCihazSatisNumarasiAsync(CancellationToken cancellationToken)
    {
        var prefix = $"CS-{DateTime.Now:yyyy}-";
        var nextNumber = await _context.CihazSatislari.CountAsync(x => x.CihazSatisNumarasi.StartsWith(prefix), cancellationToken) + 1;

        while (true)
        {
            var candidate = $"{prefix}{nextNumber:000000}";
            var exists = await _context.CihazSatislari.AnyAsync(x => x.CihazSatisNumarasi == candidate, cancellationToken);
            if (!exists)
                return candidate;

            nextNumber++;
        }
    }

    /// <summary>
    /// Each IMEI is checked against both IMEI columns, so no unit's first or second IMEI can reuse
    /// another unit's; serials are compared only with serials.
    /// </summary>
    private async Task EnsureDeviceStockIdentityIsUniqueAsync(
        string imei1,
        string? imei2,
        string? serialNumber,
        CancellationToken cancellationToken)
    {
        var imei1Exists = await _context.CihazStoklari.AnyAsync(
            x => x.IMEI1 == imei1 || x.IMEI2 == imei1,
            cancellationToken);

        if (imei1Exists)
            throw new InvalidOperationException("Bu IMEI1 zaten baska bir stok kaydinda kullaniliyor.");

        if (!string.IsNullOrWhiteSpace(imei2))
        {
            var imei2Exists = await _context.CihazStoklari.AnyAsync(
                x => x.IMEI1 == imei2 || x.IMEI2 == imei2,
                cancellationToken);

            if (imei2Exists)
                throw new InvalidOperationException("Bu IMEI2 zaten baska bir stok kaydinda kullaniliyor.");
        }

        if (!string.IsNullOrWhiteSpace(serialNumber))
        {
            var serialExists = await _context.CihazStoklari.AnyAsync(
                x => x.SeriNo == serialNumber,
                cancellationToken);

            if (serialExists)
                throw new InvalidOperationException("Bu seri no zaten baska bir stok kaydinda kullaniliyor.");
        }
    }

    /// <summary>
    /// Trims in place; required texts become empty strings so validation rejects them, optional
    /// ones become null.
    /// </summary>
    private static void NormalizeDeviceRequest(RemoteDeviceProductCreateRequest request)
    {
        request.UrunAdi = (request.UrunAdi ?? string.Empty).Trim();
        request.Marka = (request.Marka ?? string.Empty).Trim();
        request.Model = (request.Model ?? string.Empty).Trim();
        request.IMEI1 = NormalizeImei(request.IMEI1) ?? string.Empty;
        request.IMEI2 = NormalizeImei(request.IMEI2);
        request.SeriNo = NormalizeOptional(request.SeriNo);
        request.Barkod = NormalizeOptional(request.Barkod);
        request.Tedarikci = (request.Tedarikci ?? string.Empty).Trim();
        request.RafKodu = NormalizeOptional(request.RafKodu);
        request.Not = NormalizeOptional(request.Not);
    }

    /// <summary>
    /// Runs on normalized values; IMEI2 is optional but must also be 15 digits and differ from
    /// IMEI1, purchase price must be positive, and sale price may be zero.
    /// </summary>
    private static void ValidateDeviceRequest(RemoteDeviceProductCreateRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.UrunAdi))
            throw new InvalidOperationException("Cihaz urun adi zorunludur.");

        if (string.IsNullOrWhiteSpace(request.IMEI1))
            throw new InvalidOperationException("IMEI1 zorunludur.");

        if (!IsValidImei(request.IMEI1))
            throw new InvalidOperationException("IMEI1 sadece 15 haneli sayi olmalidir.");

        if (!string.IsNullOrWhiteSpace(request.IMEI2) && !IsValidImei(request.IMEI2))
            throw new InvalidOperationException("IMEI2 sadece 15 haneli sayi olmalidir.");

        if (!string.IsNullOrWhiteSpace(request.IMEI2) && string.Equals(request.IMEI1, request.IMEI2, StringComparison.Ordinal))
            throw new InvalidOperationException("IMEI1 ve IMEI2 ayni olamaz.");

        if (request.AlisFiyati <= 0)
            throw new InvalidOperationException("Alis fiyati zorunludur.");

        if (request.SatisFiyati < 0)
            throw new InvalidOperationException("Satis fiyati gecersiz.");

        if (string.IsNullOrWhiteSpace(request.Tedarikci))
            throw new InvalidOperationException("Tedarikci / firma bilgisi zorunludur.");

        if (request.CihazSatisTipi == CihazSatisTipi.Belirsiz)
            throw new InvalidOperationException("Cihaz tipi secimi zorunludur.");
    }

    /// <summary>
    /// Same normalization as a card request, without name, brand and model.
    /// </summary>
    private static void NormalizeDeviceStockRequest(RemoteDeviceStockCreateRequest request)
    {
        request.IMEI1 = NormalizeImei(request.IMEI1) ?? string.Empty;
        request.IMEI2 = NormalizeImei(request.IMEI2);
        request.SeriNo = NormalizeOptional(request.SeriNo);
        request.Barkod = NormalizeOptional(request.Barkod);
        request.Tedarikci = (request.Tedarikci ?? string.Empty).Trim();
        request.RafKodu = NormalizeOptional(request.RafKodu);
        request.Not = NormalizeOptional(request.Not);
    }

    /// <summary>
    /// Same rules as ValidateDeviceRequest minus the sale price, plus a required positive card id.
    /// </summary>
    private static void ValidateDeviceStockRequest(RemoteDeviceStockCreateRequest request)
    {
        if (request.CihazUrunId <= 0)
            throw new InvalidOperationException("Stok eklenecek cihaz urunu secilmelidir.");

        if (string.IsNullOrWhiteSpace(request.IMEI1))
            throw new InvalidOperationException("IMEI1 zorunludur.");

        if (!IsValidImei(request.IMEI1))
            throw new InvalidOperationException("IMEI1 sadece 15 haneli sayi olmalidir.");

        if (!string.IsNullOrWhiteSpace(request.IMEI2) && !IsValidImei(request.IMEI2))
            throw new InvalidOperationException("IMEI2 sadece 15 haneli sayi olmalidir.");

        if (!string.IsNullOrWhiteSpace(request.IMEI2) && string.Equals(request.IMEI1, request.IMEI2, StringComparison.Ordinal))
            throw new InvalidOperationException("IMEI1 ve IMEI2 ayni olamaz.");

        if (request.AlisFiyati <= 0)
            throw new InvalidOperationException("Alis fiyati zorunludur.");

        if (string.IsNullOrWhiteSpace(request.Tedarikci))
            throw new InvalidOperationException("Tedarikci / firma bilgisi zorunludur.");

        if (request.CihazSatisTipi == CihazSatisTipi.Belirsiz)
            throw new InvalidOperationException("Cihaz tipi secimi zorunludur.");
    }
    /// <summary>
    /// Card summary for a sale picker; StoktaAdedi counts units still in stock.
    /// </summary>
    public sealed record MobileDeviceSaleProductItem(
        int CihazUrunId,
        string UrunAdi,
        string Marka,
        string Model,
        CihazDurumu CihazDurumu,
        decimal SatisFiyati,
        int StoktaAdedi);

    /// <summary>
    /// One sellable unit as sent to clients, purchase price included.
    /// </summary>
    public sealed record MobileDeviceStockItem(
        int CihazStokId,
        int CihazUrunId,
        string IMEI1,
        string? IMEI2,
        string? SeriNo,
        string? Barkod,
        decimal AlisFiyati,
        CihazSatisTipi CihazSatisTipi);
}
