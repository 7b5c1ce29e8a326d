/*
 * Row of the Machines table: a machine's identity, its optional host and login settings,
 * SyncTimeout, the LastRecoveredNsr and LastSentNsr counters and the Active, Idle and Hidden
 * flags. The string? properties are the columns the migration makes nullable.
 */
namespace PSWData.Entity.Models
{
    public class Machine
    {
        public int Id { get; set; }
        public string MachineId { get; set; }
        public string MachineName { get; set; }
        public string? MachineModel { get; set; }
        public string? Host { get; set; }
        public int Port { get; set; }
        public string? Username { get; set; }
        public string? Password { get; set; }
        public string? UserIdentifier { get; set; }
        public int SyncTimeout { get; set; }
        public int LastRecoveredNsr { get; set; }
        public int LastSentNsr { get; set; }
        public bool Active { get; set; }
        public bool Idle { get; set; }
        public bool Hidden { get; set; }
        public string? ClientIdentifier { get; set; }
    }
}
