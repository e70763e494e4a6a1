using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using PerakendeSatis.Data;

namespace PerakendeSatis.Tests;

/// <summary>Starts the real Program on a fresh temporary content root, so each factory has its own perakende.db.</summary>
public sealed class ServerFactory : WebApplicationFactory<Program>
{
    public string Root { get; } = Directory.CreateTempSubdirectory("perakende-test-").FullName;

    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseContentRoot(Root);

    public void WithDb(Action<AppDbContext> action)
    {
        using var scope = Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        action(db);
        db.SaveChanges();
    }
}
