/*
 * One Active flag with its UpdatedAt time, stored in ConnectionStatuses.
 */
namespace PSWData.Entity.Models
{
    public class ConnectionStatus
    {
        public int Id { get; set; }
        public bool Active { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
