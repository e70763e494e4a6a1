/*
 * Creates the service photo table, with one row per stored file name holding its stage, who added
 * it and when, linked to Servisler.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
namespace PerakendeSatis.Migrations;
/// <summary>Servis fotoğraf kayıtları tablosu.</summary>
[DbContext(typeof(PerakendeSatis.Data.AppDbContext))]
[Migration("20261011003000_ServisFotograflari")]
public class ServisFotograflari : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // IF NOT EXISTS makes this a no-op where the table already exists. Id autoincrements,
        // Tarih is stored as TEXT, and photo rows are deleted by cascade along with their service.
        migrationBuilder.Sql("CREATE TABLE IF NOT EXISTS \"ServisFotograflari\" (\n    \"Id\" INTEGER NOT NULL CONSTRAINT \"PK_ServisFotograflari\" PRIMARY KEY AUTOINCREMENT,\n    \"ServisId\" INTEGER NOT NULL,\n    \"Asama\" TEXT NOT NULL,\n    \"DosyaAdi\" TEXT NOT NULL,\n    \"Ekleyen\" TEXT NOT NULL,\n    \"Tarih\" TEXT NOT NULL,\n    CONSTRAINT \"FK_ServisFotograflari_Servisler_ServisId\" FOREIGN KEY (\"ServisId\") REFERENCES \"Servisler\" (\"Id\") ON DELETE CASCADE\n);\nCREATE INDEX IF NOT EXISTS \"IX_ServisFotograflari_ServisId\" ON \"ServisFotograflari\" (\"ServisId\");", suppressTransaction: false);
    }

    /// <summary>
    /// Down discards every photo record.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
        => migrationBuilder.DropTable("ServisFotograflari");
}
