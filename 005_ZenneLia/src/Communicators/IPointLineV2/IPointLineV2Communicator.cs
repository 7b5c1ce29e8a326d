/*
 * Exposes the same operations as IPointLineV1Communicator, taking its settings from
 * IPointLineV2CommunicatorSettings and its request and response shapes from the V2 namespaces.
 * Every method forwards to a private IPointLineClient, which queues the call under the host+port
 * key and throws on a non-success status. Setup has to be called before any request.
 */
using System.Text.Json;
using ZenneLia.Communicators.IPointLine;
using ZenneLia.Communicators.IPointLine.Interfaces;
using ZenneLia.Communicators.IPointLineV2.Interfaces;
using ZenneLia.Communicators.IPointLineV2.Request;
using ZenneLia.Communicators.IPointLineV2.Response;

namespace ZenneLia.Communicators.IPointLineV2
{
    /// <summary>
    /// Same requests as IPointLineV1Communicator, with V2's settings and types.
    /// </summary>
    public class IPointLineV2Communicator : IIPointLineV2Communicator
    {
        /// <summary>
        /// A private client per instance, configured by Setup from the V2 settings.
        /// </summary>
        private readonly IPointLineClient _client;

        public IPointLineV2Communicator(ILogger<IPointLineV2Communicator> logger, IIPointLineQueue queue)
        {
            _client = new IPointLineClient(logger, queue);
        }

        public void Setup(IPointLineV2CommunicatorSettings settings)
        {
            _client.Setup(settings.Host, settings.Port, settings.Cpf, settings.Password);
        }

        /// <summary>
        /// A successful status request yields true; any failure comes back as an exception, never
        /// as false.
        /// </summary>
        public async Task<bool> IsConnectedQueued()
        {
            await _client.ExecuteRequestQueued<JsonElement>(HttpMethod.Get, "/ipointline/status");
            return true;
        }

        public Task<MachineDatetimeResponse> UpdateMachineDatetimeQueued()
        {
            // The lambda defers DateTime.Now until the queue admits the request, so the time sent
            // is the time of sending.
            return _client.ExecuteRequestQueued<MachineDatetimeResponse>(HttpMethod.Put, "/ipointline/datetime", () => new MachineDatetimeResponse { DateTime = DateTime.Now });
        }

        public Task<MachineDstResponse> GetMachineDstQueued()
        {
            return _client.ExecuteRequestQueued<MachineDstResponse>(HttpMethod.Get, "/ipointline/dst");
        }

        public Task<MachineDstResponse> UpdateMachineDstQueued(UpdateMachineDstRequest payload)
        {
            return _client.ExecuteRequestQueued<MachineDstResponse>(HttpMethod.Put, "/ipointline/dst", payload);
        }

        public Task<EmployerResponse> UpdateEmployerQueued(UpdateEmployerRequest payload)
        {
            return _client.ExecuteRequestQueued<EmployerResponse>(HttpMethod.Put, "/ipointline/employer", payload);
        }

        public Task<EmployeeResponse> GetEmployeesQueued()
        {
            return _client.ExecuteRequestQueued<EmployeeResponse>(HttpMethod.Get, "/ipointline/employees");
        }

        public Task SyncMachineEmployeeQueued(SyncEmployeeRequest payload)
        {
            // The JsonElement answer is discarded; only success or an exception reaches the
            // caller.
            return _client.ExecuteRequestQueued<JsonElement>(HttpMethod.Post, "/ipointline/employees", payload);
        }

        public Task RemoveMachineEmployeeQueued(RemoveEmployeeRequest payload)
        {
            return _client.ExecuteRequestQueued<JsonElement>(HttpMethod.Post, "/ipointline/employees/remove", payload);
        }

        public Task<GetAfdResponse> GetAfdQueued(int initialNsr)
        {
            // The start NSR is appended to the query; for example, 0 requests
            // /ipointline/afd?initialNsr=0.
            return _client.ExecuteRequestQueued<GetAfdResponse>(HttpMethod.Get, "/ipointline/afd?initialNsr=" + initialNsr);
        }

        public void ResetQueue()
        {
            _client.ResetQueue();
        }
    }
}
