/*
 * Declares what a V1 device communicator offers. Setup takes the connection settings. The other
 * calls return tasks: a connection check, clock and DST reads and writes, employer and employee
 * changes, and AFD retrieval starting from an integer NSR. ResetQueue is the one synchronous
 * operation besides Setup.
 */
using ZenneLia.Communicators.IPointLineV1.Request;
using ZenneLia.Communicators.IPointLineV1.Response;
using System.Threading.Tasks;

namespace ZenneLia.Communicators.IPointLineV1.Interfaces;

public interface IIPointLineV1Communicator {
	void Setup(IPointLineV1CommunicatorSettings settings);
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
