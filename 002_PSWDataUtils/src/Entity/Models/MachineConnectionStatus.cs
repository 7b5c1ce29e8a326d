/*
 * Connected and Transient flags of one MachineId with their UpdatedAt time, stored in
 * MachineConnectionStatuses.
 */
namespace PSWData.Entity.Models
{
    public class MachineConnectionStatus
    {
        public int Id { get; set; }
        public string MachineId { get; set; }
        public bool Connected { get; set; }
        public bool Transient { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
