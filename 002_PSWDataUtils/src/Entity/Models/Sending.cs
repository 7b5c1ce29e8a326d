/*
 * Row of Sendings: a FirstNsr-to-LastNsr pair for one MachineId, with Completed and CreatedAt.
 */
namespace PSWData.Entity.Models
{
    public class Sending
    {
        public int Id { get; set; }
        public string MachineId { get; set; }
        public int FirstNsr { get; set; }
        public int LastNsr { get; set; }
        public bool Completed { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
