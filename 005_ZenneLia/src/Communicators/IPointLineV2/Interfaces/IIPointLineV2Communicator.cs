/*
 * Has the same operation set and names as the V1 contract but uses the V2 request, response and
 * settings types. This keeps the two device generations on separate types behind identical method
 * names. As in V1, every device operation ends in Queued, and ResetQueue is the only other
 * synchronous member besides Setup.
 */
using ZenneLia.Communicators.IPointLineV2.Request;
using ZenneLia.Communicators.IPointLineV2.Response;
using System.Threading.Tasks;

namespace ZenneLia.Communicators.IPointLineV2.Interfaces;

public interface IIPointLineV2Communicator {
	void Setup(IPointLineV2CommunicatorSettings settings);
	Task<bool> IsConnectedQueued();
	Task<MachineDatetimeResponse> UpdateMachineDatetimeQueued();
	Task<MachineDstResponse> GetMachineDstQueued();
	Task<MachineDstResponse> UpdateMachineDstQueued(UpdateMachineDstRequest payload);
	Task<EmployerResponse> UpdateEmployerQueued(UpdateEmployerRequest payload);
	Task<EmployeeResponse> GetEmployeesQueued();
	Task SyncMachineEmployeeQueued(SyncEmployeeRequest payload);
	Task RemoveMachineEmployeeQueued(RemoveEmployeeRequest payload);
	Task<GetAfdResponse> GetAfdQueued(int initialNsr);
	void ResetQueue();

}
