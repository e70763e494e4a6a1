using Microsoft.EntityFrameworkCore;
using PerakendeSatis.Data;
using PerakendeSatis.Helpers;
using PerakendeSatis.Models;
using PerakendeSatis.Security;
using PerakendeSatis.Services;

var builder = WebApplication.CreateBuilder(args);
// The desktop shell opens http://localhost:7047; LAN terminals reach the same port on the LAN address.
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://0.0.0.0:7047");

var databasePath = Path.Combine(builder.Environment.ContentRootPath, "perakende.db");
builder.Services.AddControllersWithViews();
builder.Services.AddDbContext<AppDbContext>(options => options.UseSqlite($"Data Source={databasePath}"));
builder.Services.AddHttpClient();
builder.Services.AddHttpContextAccessor();
builder.Services.AddDistributedMemoryCache();
builder.Services.AddSession(options => options.IdleTimeout = TimeSpan.FromMinutes(30));
builder.Services.AddSingleton<ServisKilitGuvenlikService>();
builder.Services.AddScoped<ServisGeciciYetkiService>();
builder.Services.AddScoped<ServisFotografService>();
builder.Services.AddSingleton<AppOperationLogService>();
builder.Services.AddSingleton<MobileAccessService>();
builder.Services.Configure<PairingRegistrySettings>(builder.Configuration.GetSection("PairingRegistry"));
builder.Services.AddSingleton<PairingRegistryClientService>();
builder.Services.AddHostedService(services => services.GetRequiredService<PairingRegistryClientService>());
// The registry/relay role (PairingController, RelayController) and the center's relay agent that answers through it.
builder.Services.AddSingleton<InMemoryPairingRegistryService>();
builder.Services.AddSingleton<InMemoryRelayHubService>();
builder.Services.AddSingleton<RelayPhotoTrafficService>();
builder.Services.AddHttpClient(nameof(RelayAgentService)).ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false });
builder.Services.AddHostedService<RelayAgentService>();
builder.Services.AddScoped<RetailOperationFacade>();
// The desktop shell's stamped session copy; missing or invalid gives an empty payload, which the licence panel refuses.
builder.Services.AddSingleton(ServerSessionProtector.Load(ServerSessionProtector.SessionFolder, ServerSessionProtector.GetHardwareId()));
builder.Services.AddSingleton<CloudBackupPanelClient>();
builder.Services.AddSingleton<CloudBackupSyncService>();
builder.Services.AddHostedService(services => services.GetRequiredService<CloudBackupSyncService>());
// One HaremMarketService keeps the feed connection and serves the rates sales are priced at.
builder.Services.AddSingleton<HaremMarketService>();
builder.Services.AddSingleton<IMarketRates>(sp => sp.GetRequiredService<HaremMarketService>());
builder.Services.AddHostedService(sp => sp.GetRequiredService<HaremMarketService>());
builder.Services.AddSingleton<ProductPricingService>();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
    if (!File.Exists(databasePath))
    {
        db.Database.EnsureCreated();
    }
    else
    {
        FinanceSchema.BackupBeforeUpgrade(db, app.Environment.ContentRootPath);
        db.Database.ExecuteSqlRaw(ServisFotografService.SchemaSql);
        FinanceSchema.Ensure(db);
        FinanceSchema.ReconcileAppliedMigration(db);
        if (db.Database.SqlQueryRaw<int>("SELECT COUNT(*) AS \"Value\" FROM sqlite_master WHERE type='table' AND name='__EFMigrationsHistory'").AsEnumerable().First() > 0)
            db.Database.Migrate();
    }
}

app.UseExceptionHandler("/Home/Error");
app.UseStaticFiles();
app.UseRouting();
app.Use(ClientTerminalMiddleware.InvokeAsync);
app.Use(MobileAccessMiddleware.InvokeAsync);
app.UseSession();
app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");

app.Run();
