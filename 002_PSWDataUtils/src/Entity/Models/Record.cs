/*
 * Row of the Records table: an Nsr with its Pis, IdentifierType and Afd text from one machine,
 * plus a Sent flag and CreatedAt.
 */
namespace PSWData.Entity.Models
{
    public class Record
    {
        public int Id { get; set; }
        public int Machine { get; set; }
        public string DorbetraMachine { get; set; }
        public int Nsr { get; set; }
        public string Pis { get; set; }
        public string IdentifierType { get; set; }
        public string Afd { get; set; }
        public bool Sent { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
