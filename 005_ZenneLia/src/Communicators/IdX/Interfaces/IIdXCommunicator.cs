/*
 * Contract for an IdX device communicator that works with the Controlid library's RepCid type.
 * Setup gives the settings. Session methods return a RepCid, either directly or queued, and most
 * device reads and writes are exposed as Queued tasks, including a user total and a PIS-filtered
 * employee read. ResetQueue is synchronous.
 */
using Controlid;
using ZenneLia.Communicators.IdX.Request;
using ZenneLia.Communicators.IdX.Response;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZenneLia.Communicators.IdX.Interfaces;

public interface IIdXCommunicator {
	Guid UniqueId { get; }
	void Setup(IdXCommunicatorSettings settings);
	Task<RepCid> GetSessionAsync();
	Task<RepCid> GetSessionQueued();
	/// <summary>
	/// retry is a nullable bool that defaults to null, so a caller can leave it unset rather than
	/// choosing true or false.
	/// </summary>
	Task<RepCid> GetFreshSessionAsync(bool? retry = null);
	Task<MachineInformationResponse> GetMachineInformationQueued();
	Task<MachineHardwareInformationResponse> GetMachineHardwareInformationQueued();
	Task<MachineDatetimeResponse> GetMachineDatetimeQueued();
	Task<MachineDatetimeResponse> UpdateMachineDatetimeQueued();
	Task<MachineDstResponse> GetMachineDstQueued();
	Task<MachineDstResponse> UpdateMachineDstQueued(UpdateMachineDstRequest payload);
	Task<MachineUserTotalResponse> GetMachineUserTotalQueued();
	Task<EmployerResponse> UpdateEmployerQueued(UpdateEmployerRequest payload);
	Task<EmployeeResponse> GetEmployeesQueued(bool retrieveTemplates);
	Task<EmployeeResponse> GetEmployeesByPisQueued(List<long> pis, bool retrieveTemplates);
	Task AddMachineEmployeeQueued(AddEmployeeRequest payload);
	Task UpdateMachineEmployeeQueued(UpdateEmployeeRequest payload);
	Task RemoveMachineEmployeeQueued(RemoveEmployeeRequest payload);
	Task<GetAfdResponse> GetAfdQueued(int initialNsr);
	void ResetQueue();
}
