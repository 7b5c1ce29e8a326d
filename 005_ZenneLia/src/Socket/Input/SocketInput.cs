/*
 * Data classes for messages that arrive over the socket: the result of an AFD send, and a
 * machine-sync request whose data lists each machine's connection settings, credentials, timeout
 * and NSR positions.
 */
namespace ZenneLia.Socket.Input
{
    public class SendAfdDataResponse
    {
        public bool success { get; set; }
        public string reason { get; set; }
    }

    public class SyncMachinesInput
    {
        /// <summary>
        /// The empty-string and new() defaults mean a message that omits these members still yields
        /// non-null values, so callers can read data.machines without a null check.
        /// </summary>
        public string licenseId { get; set; } = "";
        public string date { get; set; } = "";

        public SyncMachinesInputData data { get; set; } = new();
    }

    public class SyncMachinesInputData
    {
        public bool force { get; set; }
        public string triggerMachineId { get; set; }
        public string triggerAction { get; set; }

        public List<SyncMachinesMachine> machines { get; set; } = new();
    }

    public class SyncMachinesMachine
    {
        public string id { get; set; }
        public string name { get; set; }
        public string clientIdentifier { get; set; }
        public string model { get; set; }
        public string host { get; set; }
        public int port { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string userIdentifier { get; set; }
        public int syncTimeout { get; set; }
        public int initialNsr { get; set; }
        public int lastRecoveredNsr { get; set; }
    }
}
