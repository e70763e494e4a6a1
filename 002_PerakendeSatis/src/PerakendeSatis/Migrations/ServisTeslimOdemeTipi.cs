/*
 * Adds an optional delivery payment type text column to Servisler.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable
namespace PerakendeSatis.Migrations;
/// <summary>Servis teslim ödeme tipi alanı eklenir.</summary>
[DbContext(typeof(PerakendeSatis.Data.AppDbContext))]
[Migration("20261010202500_ServisTeslimOdemeTipi")]
public class ServisTeslimOdemeTipi : Migration
{
    /// <summary>
    /// Nullable, so existing service rows get NULL instead of a default value.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
        => migrationBuilder.AddColumn<string>("TeslimOdemeTipi", "Servisler", "TEXT", nullable: true);
    /// <summary>
    /// Rolling back drops the column and any stored payment types.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
        => migrationBuilder.DropColumn("TeslimOdemeTipi", "Servisler");
}
