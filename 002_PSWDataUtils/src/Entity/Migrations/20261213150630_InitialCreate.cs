/*
 * Creates the five SQLite tables behind PSWDataContext's DbSets when the migration is applied, and
 * drops them again when it is reverted. Each table's only key is an autoincrementing integer Id.
 * No foreign keys, unique constraints or indexes are declared, so links such as Records.Machine or
 * the MachineId columns are plain values. Booleans are stored as INTEGER and DateTime values as
 * TEXT.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PSWData.Entity.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // ConnectionStatuses holds an Active flag and its UpdatedAt time.
            // ConnectionStatusService reads only the row with the lowest Id.
            migrationBuilder.CreateTable(
                name: "ConnectionStatuses",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Active = table.Column<bool>(type: "INTEGER", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ConnectionStatuses", x => x.Id);
                });

            // MachineId here is TEXT with no uniqueness rule, so the schema allows more than one
            // status row per machine.
            migrationBuilder.CreateTable(
                name: "MachineConnectionStatuses",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MachineId = table.Column<string>(type: "TEXT", nullable: false),
                    Connected = table.Column<bool>(type: "INTEGER", nullable: false),
                    Transient = table.Column<bool>(type: "INTEGER", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MachineConnectionStatuses", x => x.Id);
                });

            // The nullable columns match the string? properties of Machine. Port, SyncTimeout and
            // both NSR counters are NOT NULL, so an entity that never sets them inserts 0.
            migrationBuilder.CreateTable(
                name: "Machines",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MachineId = table.Column<string>(type: "TEXT", nullable: false),
                    MachineName = table.Column<string>(type: "TEXT", nullable: false),
                    MachineModel = table.Column<string>(type: "TEXT", nullable: true),
                    Host = table.Column<string>(type: "TEXT", nullable: true),
                    Port = table.Column<int>(type: "INTEGER", nullable: false),
                    Username = table.Column<string>(type: "TEXT", nullable: true),
                    Password = table.Column<string>(type: "TEXT", nullable: true),
                    UserIdentifier = table.Column<string>(type: "TEXT", nullable: true),
                    SyncTimeout = table.Column<int>(type: "INTEGER", nullable: false),
                    LastRecoveredNsr = table.Column<int>(type: "INTEGER", nullable: false),
                    LastSentNsr = table.Column<int>(type: "INTEGER", nullable: false),
                    Active = table.Column<bool>(type: "INTEGER", nullable: false),
                    Idle = table.Column<bool>(type: "INTEGER", nullable: false),
                    Hidden = table.Column<bool>(type: "INTEGER", nullable: false),
                    ClientIdentifier = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Machines", x => x.Id);
                });

            // Every text column in Records is NOT NULL, so saving a Record with Pis,
            // IdentifierType, Afd or DorbetraMachine left null fails at the database.
            migrationBuilder.CreateTable(
                name: "Records",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Machine = table.Column<int>(type: "INTEGER", nullable: false),
                    DorbetraMachine = table.Column<string>(type: "TEXT", nullable: false),
                    Nsr = table.Column<int>(type: "INTEGER", nullable: false),
                    Pis = table.Column<string>(type: "TEXT", nullable: false),
                    IdentifierType = table.Column<string>(type: "TEXT", nullable: false),
                    Afd = table.Column<string>(type: "TEXT", nullable: false),
                    Sent = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Records", x => x.Id);
                });

            // Nothing ties a Sendings row's MachineId to a Machines row; the pair FirstNsr and
            // LastNsr is stored as given.
            migrationBuilder.CreateTable(
                name: "Sendings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MachineId = table.Column<string>(type: "TEXT", nullable: false),
                    FirstNsr = table.Column<int>(type: "INTEGER", nullable: false),
                    LastNsr = table.Column<int>(type: "INTEGER", nullable: false),
                    Completed = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Sendings", x => x.Id);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops the same five tables. With no foreign keys between them the drop order
            // does not matter, and all their rows are lost.
            migrationBuilder.DropTable(
                name: "ConnectionStatuses");

            migrationBuilder.DropTable(
                name: "MachineConnectionStatuses");

            migrationBuilder.DropTable(
                name: "Machines");

            migrationBuilder.DropTable(
                name: "Records");

            migrationBuilder.DropTable(
                name: "Sendings");
        }
    }
}
