/*
 * Serves the settings page for shop details, the service lock, mobile pairing, cloud backup and
 * database backup and restore. Each POST action changes state through the EF context or an
 * injected service, writes a one-shot TempData message and redirects back to Index, so the next
 * GET shows the outcome. A failed form validation renders Index directly instead, so the submitted
 * values and errors stay on screen. BuildSettingsViewModel is the one place that assembles the
 * page, filling any section the caller did not supply from the first Ayarlar row and reading the
 * TempData keys that the POST actions left behind.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using PerakendeSatis.Filters;
using PerakendeSatis.Models;
using PerakendeSatis.Services;
using PerakendeSatis.ViewModels;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.IO;
using PerakendeSatis.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace PerakendeSatis.Controllers
{
    public class AyarlarController : Controller
    {
        /// <summary>
        /// Settings live in a table that the code always treats as a single row, read with
        /// FirstOrDefault and created on first save.
        /// </summary>
        private readonly AppDbContext _context;
        private readonly MobileAccessService _mobileAccessService;
        private readonly PairingRegistryClientService _pairingRegistryClientService;
        private readonly ServisKilitGuvenlikService _servisKilitGuvenlikService;
        private readonly CloudBackupSyncService _cloudBackup;

        /// <summary>
        /// Every dependency arrives through constructor injection and is kept for the lifetime of
        /// the request.
        /// </summary>
        public AyarlarController(AppDbContext context, MobileAccessService mobileAccessService, PairingRegistryClientService pairingRegistryClientService, ServisKilitGuvenlikService servisKilitGuvenlikService, CloudBackupSyncService cloudBackup)
        {
            _context = context;
            _mobileAccessService = mobileAccessService;
            _pairingRegistryClientService = pairingRegistryClientService;
            _servisKilitGuvenlikService = servisKilitGuvenlikService;
            _cloudBackup = cloudBackup;
        }

        public async Task<IActionResult> Index(CancellationToken cancellationToken)
        {
            // The page still renders when the backup server is unreachable or the sync times out,
            // because only those two exception types are swallowed; any other exception escapes to
            // the caller.
            try { await _cloudBackup.SyncAsync(force: false, cancellationToken); }
            catch (System.Net.Http.HttpRequestException) { }
            catch (System.Threading.Tasks.TaskCanceledException) { }

            return View(BuildSettingsViewModel());
        }

        [HttpPost]
        [ValidateAntiForgeryTokenUnlessClientTerminal]
        public IActionResult Index(AyarlarViewModel model)
        {
            // The posted form can omit the Ayar section entirely, so an empty instance is created
            // first and the trims below never dereference null.
            model.Ayar ??= new Ayar();

            // Null becomes empty and surrounding spaces are dropped, so "  Acme  " is stored as
            // "Acme".
            model.Ayar.FirmaAdi = (model.Ayar.FirmaAdi ?? string.Empty).Trim();
            model.Ayar.Telefon = (model.Ayar.Telefon ?? string.Empty).Trim();
            model.Ayar.Adres = (model.Ayar.Adres ?? string.Empty).Trim();
            model.Ayar.FisMesaj = (model.Ayar.FisMesaj ?? string.Empty).Trim();

            // The whole AyarlarViewModel is bound here, including the three service lock sections
            // that this form never fills. Their validation errors are removed so that only the
            // Ayar fields decide ModelState.IsValid.
            RemoveModelStatePrefix(nameof(AyarlarViewModel.ServisKilidi));
            RemoveModelStatePrefix(nameof(AyarlarViewModel.ServisKilidiSifirlama));
            RemoveModelStatePrefix(nameof(AyarlarViewModel.ServisKilidiDegistirme));

            if (!ModelState.IsValid)
            {
                TempData["error"] = "Lutfen eksik veya hatali alanlari duzeltin.";
                return View(BuildSettingsViewModel(
                    model.Ayar,
                    model.ServisKilidi,
                    model.ServisKilidiSifirlama,
                    model.ServisKilidiDegistirme));
            }

            // The fields are copied one by one rather than attaching the posted entity, so service
            // lock columns on the existing row are left untouched.
            var ayar = _context.Ayarlar.FirstOrDefault();

            if (ayar == null)
            {
                _context.Ayarlar.Add(new Ayar
                {
                    FirmaAdi = model.Ayar.FirmaAdi,
                    Telefon = model.Ayar.Telefon,
                    Adres = model.Ayar.Adres,
                    FisMesaj = model.Ayar.FisMesaj
                });
            }
            else
            {
                ayar.FirmaAdi = model.Ayar.FirmaAdi;
                ayar.Telefon = model.Ayar.Telefon;
                ayar.Adres = model.Ayar.Adres;
                ayar.FisMesaj = model.Ayar.FisMesaj;
            }

            _context.SaveChanges();
            TempData["ok"] = "Ayarlar kaydedildi.";
            // Redirecting after the save lets the GET action show the TempData message and stops a
            // browser refresh from posting again.
            return RedirectToAction(nameof(Index));
        }

        [HttpPost]
        [ValidateAntiForgeryTokenUnlessClientTerminal]
        public IActionResult KaydetServisKilidi([Bind(Prefix = nameof(AyarlarViewModel.ServisKilidi))] ServisKilitAyarViewModel model)
        {
            model.YeniSifre = (model.YeniSifre ?? string.Empty).Trim();
            model.SifreTekrar = (model.SifreTekrar ?? string.Empty).Trim();
            model.GuvenlikSorusu = (model.GuvenlikSorusu ?? string.Empty).Trim();
            model.GuvenlikCevabi = (model.GuvenlikCevabi ?? string.Empty).Trim();

            var ayar = _context.Ayarlar.FirstOrDefault();
            var hasExistingLock = HasServiceLock(ayar);
            // The flag is set on the model so that the view, if it is rendered again, knows
            // whether a lock already exists.
            model.ServisKilidiVarMi = hasExistingLock;

            // The existing-lock check runs before validation, so a second create attempt redirects
            // even when the form is invalid.
            if (hasExistingLock)
            {
                TempData["error"] = "Servis kilit sifresi zaten olusturulmus. Bu fazda sadece altyapi hazirlandi, guncelleme akisi daha sonra acilacak.";
                return RedirectToAction(nameof(Index));
            }

            if (!ModelState.IsValid)
            {
                TempData["error"] = "Servis kilit alani eksik veya hatali. Lutfen alanlari kontrol edin.";
                return View("Index", BuildSettingsViewModel(ayar, model));
            }

            // With no settings row yet, a blank one is built so the lock can be saved before any
            // shop details exist.
            ayar ??= new Ayar
            {
                FirmaAdi = string.Empty,
                Telefon = string.Empty,
                Adres = string.Empty,
                FisMesaj = string.Empty
            };

            // Only the hash of the recovery code is stored. The plain code leaves through TempData
            // for a single display and cannot be recovered later.
            var plainRecoveryCode = _servisKilitGuvenlikService.GenerateRecoveryCode();

            ayar.ServisKilitSifreHash = _servisKilitGuvenlikService.HashSecret(model.YeniSifre);
            ayar.ServisKilitGuvenlikSorusu = model.GuvenlikSorusu;
            ayar.ServisKilitGuvenlikCevapHash = _servisKilitGuvenlikService.HashSecret(model.GuvenlikCevabi);
            ayar.ServisKilitKurtarmaKodHash = _servisKilitGuvenlikService.HashSecret(plainRecoveryCode);
            ayar.ServisKilitAktifMi = true;
            ayar.ServisKilitOlusturmaTarihi = DateTime.Now;

            // An Id of 0 means the row was created just above and is not yet tracked. An existing
            // row is already tracked, so SaveChanges updates it without Add.
            if (ayar.Id == 0)
            {
                _context.Ayarlar.Add(ayar);
            }

            _context.SaveChanges();
            TempData["ok"] = "Servis kilit ayarlari olusturuldu.";
            // BuildSettingsViewModel reads this key into OlusturulanKurtarmaKodu on the next GET,
            // and TempData then discards it.
            TempData["ServisKilitKurtarmaKodu"] = plainRecoveryCode;
            return RedirectToAction(nameof(Index));
        }

        [HttpPost]
        [ValidateAntiForgeryTokenUnlessClientTerminal]
        public IActionResult SifirlaServisKilidiGuvenlikSorusu([Bind(Prefix = nameof(AyarlarViewModel.ServisKilidiSifirlama))] ServisKilitSifirlamaViewModel model)
        {
            var ayar = _context.Ayarlar.FirstOrDefault();
            NormalizeResetModel(model);
            // The reset form has both a security answer and a recovery code field. Dropping the
            // recovery code entry, under both its bare and its prefixed key, lets this path
            // validate without it.
            RemoveModelStateKey(nameof(AyarlarViewModel.ServisKilidiSifirlama), nameof(ServisKilitSifirlamaViewModel.KurtarmaKodu));

            if (!HasServiceLock(ayar))
            {
                TempData["error"] = "Servis kilidi tanimli degil.";
                return RedirectToAction(nameof(Index));
            }

            if (!ModelState.IsValid)
            {
                TempData["error"] = "Gerekli alanlari doldurun.";
                return View("Index", BuildSettingsViewModel(ayar, servisKilidiSifirlama: model));
            }

            // The null-forgiving operator holds because HasServiceLock above returned true only
            // for a non-null row.
            if (!_servisKilitGuvenlikService.IsSecretValid(ayar!.ServisKilitGuvenlikCevapHash, model.GuvenlikCevabi))
            {
                ModelState.AddModelError(nameof(ServisKilitSifirlamaViewModel.GuvenlikCevabi), "Guvenlik cevabi hatali.");
                TempData["error"] = "Guvenlik cevabi hatali.";
                return View("Index", BuildSettingsViewModel(ayar, servisKilidiSifirlama: model));
            }

            // The reset issues a fresh recovery code, so any earlier code stops matching once
            // SaveChanges stores the new hash.
            var recoveryCode = ApplyServiceLockReset(ayar, model);
            _context.SaveChanges();

            TempData["ok"] = "Servis kilit sifresi yenilendi.";
            TempData["ServisKilitKurtarmaKodu"] = recoveryCode;
            return RedirectToAction(nameof(Index));
        }

        [HttpPost]
        [ValidateAntiForgeryTokenUnlessClientTerminal]
        public IActionResult SifirlaServisKilidiKurtarmaKodu([Bind(Prefix = nameof(AyarlarViewModel.ServisKilidiSifirlama))] ServisKilitSifirlamaViewModel model)
        {
            var ayar = _context.Ayarlar.FirstOrDefault();
            NormalizeResetModel(model);
            RemoveModelStateKey(nameof(AyarlarViewModel.ServisKilidiSifirlama), nameof(ServisKilitSifirlamaViewModel.GuvenlikCevabi));

            if (!HasServiceLock(ayar))
            {
                TempData["error"] = "Servis kilidi tanimli degil.";
                return RedirectToAction(nameof(Index));
            }

            if (!ModelState.IsValid)
            {
                TempData["error"] = "Gerekli alanlari doldurun.";
                return View("Index", BuildSettingsViewModel(ayar, servisKilidiSifirlama: model));
            }

            // The recovery code is checked against its stored hash. A successful reset then
            // replaces that hash, so each recovery code works for one reset at most.
            if (!_servisKilitGuvenlikService.IsSecretValid(ayar!.ServisKilitKurtarmaKodHash, model.KurtarmaKodu))
            {
                ModelState.AddModelError(nameof(ServisKilitSifirlamaViewModel.KurtarmaKodu), "Kurtarma kodu hatali.");
                TempData["error"] = "Kurtarma kodu hatali.";
                return View("Index", BuildSettingsViewModel(ayar, servisKilidiSifirlama: model));
            }

            var recoveryCode = ApplyServiceLockReset(ayar, model);
            _context.SaveChanges();

            TempData["ok"] = "Servis kilit sifresi yenilendi.";
            TempData["ServisKilitKurtarmaKodu"] = recoveryCode;
            return RedirectToAction(nameof(Index));
        }

        [HttpPost]
        [ValidateAntiForgeryTokenUnlessClientTerminal]
        public IActionResult DegistirServisKilidi([Bind(Prefix = nameof(AyarlarViewModel.ServisKilidiDegistirme))] ServisKilitDegistirmeViewModel model)
        {
            var ayar = _context.Ayarlar.FirstOrDefault();
            // Normalizing runs before the lock check so that a redisplayed form shows trimmed
            // values.
            NormalizeChangeModel(model);

            if (!HasServiceLock(ayar))
            {
                TempData["error"] = "Servis kilidi tanimli degil.";
                return RedirectToAction(nameof(Index));
            }

            if (!ModelState.IsValid)
            {
                TempData["error"] = "Gerekli alanlari doldurun.";
                return View("Index", BuildSettingsViewModel(ayar, servisKilidiDegistirme: model));
            }

            if (!_servisKilitGuvenlikService.IsSecretValid(ayar!.ServisKilitSifreHash, model.MevcutSifre))
            {
                ModelState.AddModelError(nameof(ServisKilitDegistirmeViewModel.MevcutSifre), "Mevcut sifre hatali.");
                TempData["error"] = "Mevcut sifre hatali.";
                return View("Index", BuildSettingsViewModel(ayar, servisKilidiDegistirme: model));
            }

            var recoveryCode = ApplyServiceLockUpdate(ayar, model.YeniSifre, model.YeniGuvenlikSorusu, model.YeniGuvenlikCevabi);
            _context.SaveChanges();

            TempData["ok"] = "Servis kilit sifresi guncellendi.";
            TempData["ServisKilitKurtarmaKodu"] = recoveryCode;
            return RedirectToAction(nameof(Index));
        }

        [HttpPost]
        [ValidateAntiForgeryTokenUnlessClientTerminal]
        public IActionResult YenileMobilEslestirmeKodu()
        {
            // Creates a new local pairing code inside MobileAccessService. The page picks it up
            // again through GetOverview on the next GET.
            _mobileAccessService.RotatePairingCode();
            TempData["ok"] = "Mobil eslestirme kodu yenilendi.";
            return RedirectToAction(nameof(Index));
        }

        [HttpPost]
        [ValidateAntiForgeryTokenUnlessClientTerminal]
        public async Task<IActionResult> MobilErisimPairingKoduOlustur(CancellationToken cancellationToken)
        {
            // Asks the remote pairing registry for a code. On success the code and its expiry are
            // carried to the next GET through TempData, because the redirect drops everything
            // else.
            var result = await _pairingRegistryClientService.StartPairingAsync(cancellationToken);

            if (result.Success)
            {
                TempData["ok"] = "Mobil erisim pairing kodu olusturuldu.";
                TempData["RemotePairingCode"] = result.PairCode;
                // The expiry is stored as a round-trip "O" string. A missing expiry stores null.
                TempData["RemotePairingExpiresAtUtc"] = result.ExpiresAtUtc?.ToString("O");
            }
            else
            {
                TempData["error"] = string.IsNullOrWhiteSpace(result.Message)
                    ? "Mobil erisim pairing kodu olusturulamadi."
                    : result.Message;
            }

            return RedirectToAction(nameof(Index));
        }

        [HttpPost]
        [ValidateAntiForgeryTokenUnlessClientTerminal]
        public async Task<IActionResult> BulutYedekTalebiOlustur(bool sozlesmeKabul, CancellationToken cancellationToken)
        {
            if (!sozlesmeKabul)
            {
                TempData["error"] = "Bulut yedek talebi icin sozlesme metnini kabul etmelisiniz.";
                return RedirectToAction(nameof(Index));
            }

            var ok = await _cloudBackup.SubmitAsync(cancellationToken);
            // One boolean picks both the TempData key and the message, so exactly one of "ok" or
            // "error" is set.
            TempData[ok ? "ok" : "error"] = ok
                ? "Talebiniz lisans paneline ulasti. Onay sonrasi bulut yedegi otomatik etkinlesecek."
                : "Talep panele ulasamadi. Baglanti kurulunca otomatik yeniden gonderilecek.";
            return RedirectToAction(nameof(Index));
        }

        [HttpPost]
        [ValidateAntiForgeryTokenUnlessClientTerminal]
        public IActionResult SilMobilEslestirilmisCihaz(string deviceFingerprint)
        {
            // The service reports whether a device with that fingerprint was found and removed,
            // and that result picks the message.
            if (_mobileAccessService.RemovePairedDevice(deviceFingerprint))
            {
                TempData["ok"] = "Eslestirilmis cihaz silindi.";
            }
            else
            {
                TempData["error"] = "Silinecek eslestirilmis cihaz bulunamadi.";
            }

            return RedirectToAction(nameof(Index));
        }

        /// <summary>
        /// Downloads a copy of the live SQLite database. A separate connection is opened on the
        /// same file that EF uses, found through the DataSource of its connection.
        /// </summary>
        public IActionResult Yedekle()
        {
            try
            {
                var connection = _context.Database.GetDbConnection();
                var dataSource = connection.DataSource;
                // A GUID in the file name keeps simultaneous downloads from writing to the same
                // temp file.
                var tempBackupPath = Path.Combine(Path.GetTempPath(), $"parakende_yedek_{Guid.NewGuid():N}.db");

                using (var source = new SqliteConnection("Data Source=" + dataSource))
                using (var destination = new SqliteConnection("Data Source=:memory:"))
                {
                    source.Open();
                    destination.Open();
                    // The SQLite online backup API copies every page into an in-memory database.
                    // This gives a consistent snapshot without holding the live file open during
                    // the export.
                    source.BackupDatabase(destination);

                    using (var cmd = destination.CreateCommand())
                    {
                        // The path is placed inside a SQL string literal, so each single quote is
                        // doubled. For example, a path containing O'Brien becomes O''Brien in the
                        // VACUUM INTO statement.
                        var escapedPath = tempBackupPath.Replace("'", "''");
                        // VACUUM INTO writes the in-memory snapshot to a new, compacted file at
                        // the temp path.
                        cmd.CommandText = "VACUUM INTO '" + escapedPath + "';";
                        cmd.ExecuteNonQuery();
                    }
                }

                // The file is read fully into memory before it is deleted, so the response does
                // not depend on the temp file still existing.
                var bytes = System.IO.File.ReadAllBytes(tempBackupPath);
                System.IO.File.Delete(tempBackupPath);
                return File(bytes, "application/octet-stream", "parakende_yedek.db");
            }
            catch
            {
                // Any failure in the steps above, whether opening, backing up, vacuuming or
                // reading, returns 400 with a fixed message.
                return BadRequest("Veritabani yedegi alinirken beklenmeyen bir hata olustu.");
            }
        }

        [HttpPost]
        [ValidateAntiForgeryTokenUnlessClientTerminal]
        public IActionResult YedekYukle(IFormFile file)
        {
            // A missing upload and a zero-byte upload are both refused before any file is touched.
            if (file == null || file.Length == 0)
            {
                TempData["error"] = "Geri yuklemek icin bir yedek dosyasi secin.";
                return RedirectToAction(nameof(Index));
            }

            try
            {
                var connection = _context.Database.GetDbConnection();
                var dataSource = connection.DataSource;
                var tempRestorePath = Path.Combine(Path.GetTempPath(), $"restore_{Guid.NewGuid():N}.db");

                // The upload is written to disk first because SqliteConnection opens a database by
                // file path, not by stream.
                using (var stream = new FileStream(tempRestorePath, FileMode.Create, FileAccess.Write))
                {
                    file.CopyTo(stream);
                }

                using (var source = new SqliteConnection("Data Source=" + tempRestorePath))
                using (var destination = new SqliteConnection("Data Source=" + dataSource))
                {
                    source.Open();
                    destination.Open();
                    // The backup API overwrites the destination, the live database file, page by
                    // page with the uploaded database, so all current data is replaced.
                    source.BackupDatabase(destination);
                }

                // A failure while deleting the temp file is ignored, so a restore that has already
                // succeeded still reports success.
                try { System.IO.File.Delete(tempRestorePath); } catch { }
            }
            catch
            {
                TempData["error"] = "Veritabani geri yuklenirken beklenmeyen bir hata olustu.";
                return RedirectToAction(nameof(Index));
            }

            TempData["ok"] = "Veritabani geri yuklendi.";
            return RedirectToAction(nameof(Index));
        }

        /// <summary>
        /// Builds the full page model. Any section passed in, usually a posted model with its
        /// errors, is reused as-is, and any section left null is rebuilt from the database.
        /// </summary>
        private AyarlarViewModel BuildSettingsViewModel(
            Ayar? ayar = null,
            ServisKilitAyarViewModel? servisKilidi = null,
            ServisKilitSifirlamaViewModel? servisKilidiSifirlama = null,
            ServisKilitDegistirmeViewModel? servisKilidiDegistirme = null)
        {
            // The overview is fetched once and supplies both the pairing code and the device list.
            var mobilOverview = _mobileAccessService.GetOverview();

            if (ayar is null)
            {
                // The posted Ayar is kept when given, so the user's unsaved edits are shown again
                // after a validation failure. Otherwise a blank Ayar is used when no row exists
                // yet.
                ayar = _context.Ayarlar.FirstOrDefault() ?? new Ayar();
            }

            // A blank BulutYedekAyari stands in when no cloud backup row exists, so the view never
            // receives null.
            var bulutAyar = _context.BulutYedekAyarlari.FirstOrDefault() ?? new BulutYedekAyari();

            return new AyarlarViewModel
            {
                Ayar = ayar,
                BulutYedekAyari = bulutAyar,
                ServisKilidi = servisKilidi ?? new ServisKilitAyarViewModel
                {
                    ServisKilidiVarMi = HasServiceLock(ayar),
                    GuvenlikSorusu = ayar.ServisKilitGuvenlikSorusu ?? string.Empty
                },
                ServisKilidiSifirlama = servisKilidiSifirlama ?? new ServisKilitSifirlamaViewModel
                {
                    ServisKilidiVarMi = HasServiceLock(ayar),
                    MevcutGuvenlikSorusu = ayar.ServisKilitGuvenlikSorusu ?? string.Empty,
                    YeniGuvenlikSorusu = ayar.ServisKilitGuvenlikSorusu ?? string.Empty
                },
                ServisKilidiDegistirme = servisKilidiDegistirme ?? new ServisKilitDegistirmeViewModel
                {
                    ServisKilidiVarMi = HasServiceLock(ayar),
                    YeniGuvenlikSorusu = ayar.ServisKilitGuvenlikSorusu ?? string.Empty
                },
                MobilePairingCode = mobilOverview.PairingCode,
                RemotePairingResult = BuildRemotePairingResultFromTempData(),
                RemotePairingStatus = _pairingRegistryClientService.ResolveCurrentStatus(),
                OlusturulanKurtarmaKodu = TempData["ServisKilitKurtarmaKodu"] as string,
                PairedMobileDevices = mobilOverview.PairedDevices.ToList()
            };
        }

        /// <summary>
        /// Rebuilds the remote pairing result that MobilErisimPairingKoduOlustur stored before its
        /// redirect. The method returns null when no code was stored.
        /// </summary>
        private Models.MobilePairingResult? BuildRemotePairingResultFromTempData()
        {
            var pairCode = TempData["RemotePairingCode"] as string;
            if (string.IsNullOrWhiteSpace(pairCode))
            {
                return null;
            }

            DateTime? expiresAtUtc = null;
            var expiresAt = (TempData["RemotePairingExpiresAtUtc"] as DateTime?)?.ToString("O");
            if (DateTime.TryParse(expiresAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
            {
                expiresAtUtc = parsed;
            }

            // Success is set to true without checking, because the code is placed in TempData only
            // on the success branch.
            return new Models.MobilePairingResult
            {
                Success = true,
                PairCode = pairCode,
                ExpiresAtUtc = expiresAtUtc,
                Message = "Bu kodu mobil uygulamada girin."
            };
        }

        /// <summary>
        /// Every reset field becomes a trimmed, non-null string, so " 1234 " and "1234" give the
        /// same input to HashSecret and IsSecretValid.
        /// </summary>
        private void NormalizeResetModel(ServisKilitSifirlamaViewModel model)
        {
            model.GuvenlikCevabi = (model.GuvenlikCevabi ?? string.Empty).Trim();
            model.KurtarmaKodu = (model.KurtarmaKodu ?? string.Empty).Trim();
            model.YeniSifre = (model.YeniSifre ?? string.Empty).Trim();
            model.SifreTekrar = (model.SifreTekrar ?? string.Empty).Trim();
            model.YeniGuvenlikSorusu = (model.YeniGuvenlikSorusu ?? string.Empty).Trim();
            model.YeniGuvenlikCevabi = (model.YeniGuvenlikCevabi ?? string.Empty).Trim();
        }

        /// <summary>
        /// Applies the same null-to-empty and trim rule to the change form before the current
        /// password is checked.
        /// </summary>
        private void NormalizeChangeModel(ServisKilitDegistirmeViewModel model)
        {
            model.MevcutSifre = (model.MevcutSifre ?? string.Empty).Trim();
            model.YeniSifre = (model.YeniSifre ?? string.Empty).Trim();
            model.SifreTekrar = (model.SifreTekrar ?? string.Empty).Trim();
            model.YeniGuvenlikSorusu = (model.YeniGuvenlikSorusu ?? string.Empty).Trim();
            model.YeniGuvenlikCevabi = (model.YeniGuvenlikCevabi ?? string.Empty).Trim();
        }

        /// <summary>
        /// Both reset actions take the new password, question and answer from the reset form and
        /// share one update path with the change action.
        /// </summary>
        private string ApplyServiceLockReset(Ayar ayar, ServisKilitSifirlamaViewModel model)
        {
            return ApplyServiceLockUpdate(ayar, model.YeniSifre, model.YeniGuvenlikSorusu, model.YeniGuvenlikCevabi);
        }

        /// <summary>
        /// Overwrites all lock fields on the tracked entity and returns the plain recovery code.
        /// The caller must still call SaveChanges for anything to be stored.
        /// </summary>
        private string ApplyServiceLockUpdate(Ayar ayar, string yeniSifre, string yeniGuvenlikSorusu, string yeniGuvenlikCevabi)
        {
            var plainRecoveryCode = _servisKilitGuvenlikService.GenerateRecoveryCode();

            ayar.ServisKilitSifreHash = _servisKilitGuvenlikService.HashSecret(yeniSifre);
            ayar.ServisKilitGuvenlikSorusu = yeniGuvenlikSorusu;
            ayar.ServisKilitGuvenlikCevapHash = _servisKilitGuvenlikService.HashSecret(yeniGuvenlikCevabi);
            ayar.ServisKilitKurtarmaKodHash = _servisKilitGuvenlikService.HashSecret(plainRecoveryCode);
            ayar.ServisKilitAktifMi = true;
            // DateTime.Now records local server time, not UTC.
            ayar.ServisKilitOlusturmaTarihi = DateTime.Now;
            return plainRecoveryCode;
        }

        /// <summary>
        /// A lock counts as set only when the active flag is on and all three hashes are present. A
        /// row with the flag on but any hash blank is treated as having no lock.
        /// </summary>
        private static bool HasServiceLock(Ayar? ayar)
        {
            return ayar is not null
                && ayar.ServisKilitAktifMi
                && !string.IsNullOrWhiteSpace(ayar.ServisKilitSifreHash)
                && !string.IsNullOrWhiteSpace(ayar.ServisKilitGuvenlikCevapHash)
                && !string.IsNullOrWhiteSpace(ayar.ServisKilitKurtarmaKodHash);
        }

        /// <summary>
        /// Matches the prefix itself or keys that start with prefix plus a dot, ignoring case.
        /// "ServisKilidi" therefore removes "ServisKilidi.YeniSifre" but not
        /// "ServisKilidiSifirlama.YeniSifre".
        /// </summary>
        private void RemoveModelStatePrefix(string prefix)
        {
            var keys = ModelState.Keys
                .Where(key => key.Equals(prefix, StringComparison.OrdinalIgnoreCase)
                              || key.StartsWith(prefix + ".", StringComparison.OrdinalIgnoreCase))
                .ToList();

            foreach (var key in keys)
            {
                ModelState.Remove(key);
            }
        }

        /// <summary>
        /// Both the bare key and the prefixed key are removed, because the bound prefix decides
        /// which form the validation entry was recorded under.
        /// </summary>
        private void RemoveModelStateKey(string prefix, string key)
        {
            ModelState.Remove(key);
            ModelState.Remove($"{prefix}.{key}");
        }
    }
}
