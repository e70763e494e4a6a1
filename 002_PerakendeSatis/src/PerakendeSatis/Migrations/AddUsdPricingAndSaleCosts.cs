/*
 * Adds nullable columns to existing tables by walking the triples of table, column and store type
 * listed in Services.FinanceSchema.Columns. Each column's CLR type is picked from its store type
 * and column name.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PerakendeSatis.Migrations;

[DbContext(typeof(PerakendeSatis.Data.AppDbContext))]
[Migration("20261130000100_AddUsdPricingAndSaleCosts")]
public sealed class AddUsdPricingAndSaleCosts : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        foreach (var (table, column, type) in Services.FinanceSchema.Columns)
        {
            // INTEGER entries become int columns, and the continue skips the text/decimal choice
            // below.
            if (type == "INTEGER")
            {
                migrationBuilder.AddColumn<int>(column, table, type, nullable: true);
                continue;
            }

            // Among the remaining entries, only these three column names map to string. Every
            // other entry becomes decimal, and its type string is still passed through as the
            // store type.
            var text = column is "FiyatParaBirimi" or "Kaynak" or "KurTarihi";
            if (text)
                migrationBuilder.AddColumn<string>(column, table, type, nullable: true);
            else
                migrationBuilder.AddColumn<decimal>(column, table, type, nullable: true);
        }
    }

    /// <summary>
    /// Rollback is refused: reverting throws instead of dropping the columns and the finance data
    /// in them.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
        => throw new NotSupportedException(
        "Finans verilerini korumak icin bu migration geri alinamaz. Gerekirse guncelleme oncesi DB yedegini kontrollu olarak geri yukleyin.");
}
