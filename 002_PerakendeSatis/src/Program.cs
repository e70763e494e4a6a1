using Microsoft.EntityFrameworkCore;
using PerakendeSatis.Data;
using PerakendeSatis.Helpers;
using PerakendeSatis.Models;
using PerakendeSatis.Security;
using PerakendeSatis.Services;

var builder = WebApplication.CreateBuilder(args);
// The desktop shell opens http://localhost:7047 (IPv6 or IPv4 loopback); LAN terminals reach the same port on the LAN address.
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://*:7047");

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
// The restore state is Fresh when this start creates the database; it then gates the pages until restore or skip.
builder.Services.AddSingleton(new CloudRestoreLocalState(builder.Environment.ContentRootPath, !File.Exists(databasePath)));
builder.Services.AddSingleton<CloudRestoreRemoteClient>();
builder.Services.AddScoped<DatabaseBackupService>();
builder.Services.AddScoped<CloudRestoreService>();
builder.Services.AddHostedService<DesktopControlWorker>();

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
// Restore gate: /CloudRestore/* is exempt (Apply waits for the other requests to end); while the fresh-start choice is open, pages go to its screen.
app.Use(async (context, next) =>
{
    if (context.Request.Path.StartsWithSegments("/CloudRestore")) { await next(context); return; }
    using var lease = CloudRestoreRuntime.EnterRequest();
    if (lease is null) context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
    else if (HttpMethods.IsGet(context.Request.Method) && !context.Request.Path.StartsWithSegments("/api") && context.RequestServices.GetRequiredService<CloudRestoreLocalState>().GateStartup) context.Response.Redirect("/CloudRestore/Startup");
    else await next(context);
});
app.UseRouting();
app.Use(ClientTerminalMiddleware.InvokeAsync);
app.Use(MobileAccessMiddleware.InvokeAsync);
app.UseSession();
app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");

app.Run();
