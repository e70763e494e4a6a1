using Microsoft.EntityFrameworkCore;
using PerakendeSatis.Data;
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
app.UseSession();
app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");

app.Run();
