/*
 * Creates two approval tables tied to service records, one for photo saves and one for photo
 * transfers. Each table gets an index on ServisId.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
namespace PerakendeSatis.Migrations;
/// <summary>Fotoğraf kayıt onayı ve fotoğraf aktarım onayı tabloları.</summary>
[DbContext(typeof(PerakendeSatis.Data.AppDbContext))]
[Migration("20261011010000_ServisFotoAktarimOnaylari")]
public sealed class ServisFotoAktarimOnaylari : Migration
{
    protected override void Up(MigrationBuilder builder)
    {
        // IF NOT EXISTS leaves tables or indexes that are already present untouched. Id is a TEXT
        // key with no autoincrement, so the code that inserts rows must supply it. Deleting a
        // Servisler row removes its approvals by cascade.
        builder.Sql("CREATE TABLE IF NOT EXISTS \"ServisFotoKayitOnaylari\" (\n    \"Id\" TEXT NOT NULL PRIMARY KEY, \"ServisId\" INTEGER NOT NULL, \"Ekleyen\" TEXT NOT NULL,\n    FOREIGN KEY (\"ServisId\") REFERENCES \"Servisler\" (\"Id\") ON DELETE CASCADE);\nCREATE INDEX IF NOT EXISTS \"IX_ServisFotoKayitOnaylari_ServisId\" ON \"ServisFotoKayitOnaylari\" (\"ServisId\");\nCREATE TABLE IF NOT EXISTS \"ServisFotoAktarimOnaylari\" (\n    \"Id\" TEXT NOT NULL PRIMARY KEY, \"ServisId\" INTEGER NOT NULL, \"Asama\" TEXT NOT NULL,\n    FOREIGN KEY (\"ServisId\") REFERENCES \"Servisler\" (\"Id\") ON DELETE CASCADE);\nCREATE INDEX IF NOT EXISTS \"IX_ServisFotoAktarimOnaylari_ServisId\" ON \"ServisFotoAktarimOnaylari\" (\"ServisId\");", false);
    }
    protected override void Down(MigrationBuilder builder)
    {
        // Dropping each table also removes its index.
        builder.DropTable("ServisFotoAktarimOnaylari");
        builder.DropTable("ServisFotoKayitOnaylari");
    }
}
