/*
 * Lets one device stock record appear in several device sales. The CihazStokId index loses its
 * uniqueness, and columns for a cancel flag, cancel time and cancel note are added. Down reverses
 * both changes.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PerakendeSatis.Migrations
{
    /// <summary>
    /// Cihaz satisini iptal edip ayni cihazi yeniden satabilmek icin:
    ///  - CihazStokId unique kisitini kaldirir; index unique olmadan yeniden olusturulur.
    ///  - Iptal sutunlarini ekler; veri kaybi olmadan (ekleme).
    /// </summary>
    [DbContext(typeof(PerakendeSatis.Data.AppDbContext))]
    [Migration("20261201000100_CihazSatisIptalVeTekrarSatis")]
    public class CihazSatisIptalVeTekrarSatis : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The index must be dropped before the CreateIndex call below, because the same name
            // is reused and uniqueness can't be changed in place.
            migrationBuilder.DropIndex(
                name: "IX_CihazSatislari_CihazStokId",
                table: "CihazSatislari");

            // Stored as an integer 0/1. The false default gives every existing sale IptalMi = 0,
            // so none of them counts as cancelled.
            migrationBuilder.AddColumn<bool>(
                name: "IptalMi",
                table: "CihazSatislari",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Nullable, because existing sales have no cancel time.
            migrationBuilder.AddColumn<DateTime>(
                name: "IptalTarihi",
                table: "CihazSatislari",
                type: "TEXT",
                nullable: true);

            // The empty-string default satisfies NOT NULL for rows that already exist.
            migrationBuilder.AddColumn<string>(
                name: "IptalAciklama",
                table: "CihazSatislari",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            // The index is recreated without uniqueness, so lookups by stock id stay indexed while
            // repeat sales of the same device are allowed.
            migrationBuilder.CreateIndex(
                name: "IX_CihazSatislari_CihazStokId",
                table: "CihazSatislari",
                column: "CihazStokId",
                unique: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_CihazSatislari_CihazStokId",
                table: "CihazSatislari");

            migrationBuilder.DropColumn(name: "IptalMi", table: "CihazSatislari");
            migrationBuilder.DropColumn(name: "IptalTarihi", table: "CihazSatislari");
            migrationBuilder.DropColumn(name: "IptalAciklama", table: "CihazSatislari");

            // Restoring the unique index needs at most one row per CihazStokId. If a device has
            // been sold again, creating the index fails.
            migrationBuilder.CreateIndex(
                name: "IX_CihazSatislari_CihazStokId",
                table: "CihazSatislari",
                column: "CihazStokId",
                unique: true);
        }
    }
}
