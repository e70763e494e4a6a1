/*
 * Adds cancellation state to sales rows. Its migration id sorts just before the device-sale
 * cancellation step, so EF Core applies the two in that order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PerakendeSatis.Migrations
{
    /// <summary>
    /// Satislar tablosuna iptal alanlari ekler: IptalMi, IptalTarihi, IptalAciklama.
    /// </summary>
    [DbContext(typeof(PerakendeSatis.Data.AppDbContext))]
    [Migration("20261201000000_SatisIptalAlanlari")]
    public class SatisIptalAlanlari : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Stored as an integer 0/1. The false default marks all existing sales as active.
            migrationBuilder.AddColumn<bool>(
                name: "IptalMi",
                table: "Satislar",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Stays NULL until a sale is cancelled.
            migrationBuilder.AddColumn<DateTime>(
                name: "IptalTarihi",
                table: "Satislar",
                type: "TEXT",
                nullable: true);

            // NOT NULL with an empty default, so existing rows and uncancelled sales hold an empty
            // note rather than null.
            migrationBuilder.AddColumn<string>(
                name: "IptalAciklama",
                table: "Satislar",
                type: "TEXT",
                nullable: false,
                defaultValue: "");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops all three columns, which loses any recorded cancellation data.
            migrationBuilder.DropColumn(name: "IptalMi", table: "Satislar");
            migrationBuilder.DropColumn(name: "IptalTarihi", table: "Satislar");
            migrationBuilder.DropColumn(name: "IptalAciklama", table: "Satislar");
        }
    }
}
