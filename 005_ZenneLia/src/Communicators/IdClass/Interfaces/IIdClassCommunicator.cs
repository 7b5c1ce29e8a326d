/*
 * Contract for an IdClass device communicator. Setup supplies the settings. Three methods obtain,
 * refresh or check a session string, and the rest read or change the device clock, DST, employer,
 * employees and AFD records asynchronously. UniqueId exposes a Guid, and ResetQueue is the
 * synchronous entry point for clearing pending work.
 */
using ZenneLia.Communicators.IdClass.Request;
using ZenneLia.Communicators.IdClass.Response;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZenneLia.Communicators.IdClass.Interfaces;

public interface IIdClassCommunicator {
	Guid UniqueId { get; }
	void Setup(IdClassCommunicatorSettings settings);
	Task<string> GetSessionAsync();
	Task<string> GetFreshSessionAsync(bool fastResponse = false);
	/// <summary>
	/// Validates a given session string; fastResponse defaults to false here, as it does for
	/// GetFreshSessionAsync.
	/// </summary>
	Task<bool> CheckSessionIsValidAsync(string session, bool fastResponse = false);
	Task<MachineInformationResponse> GetMachineInformationAsync();
	Task<MachineHardwareInformationResponse> GetMachineHardwareInformationAsync();
	Task<MachineDatetimeResponse> GetMachineDatetimeAsync();
	Task<MachineDatetimeResponse> UpdateMachineDatetimeAsync();
	Task<MachineDstResponse> GetMachineDstAsync();
	Task<MachineDstResponse> UpdateMachineDstAsync(UpdateMachineDstRequest payload);
	Task<EmployerResponse> UpdateEmployerAsync(UpdateEmployerRequest payload);
	Task<EmployeeResponse> GetEmployeesAsync(bool retrieveTemplates);
	/// <summary>
	/// Narrows the employee read to a list of long PIS values, with retrieveTemplates passed
	/// through as in GetEmployeesAsync.
	/// </summary>
	Task<EmployeeResponse> GetEmployeesByIdentifierAsync(List<long> pis, bool retrieveTemplates);
	Task AddMachineEmployeeAsync(AddEmployeeRequest payload);
	Task UpdateMachineEmployeeAsync(UpdateEmployeeRequest payload);
	Task RemoveMachineEmployeeAsync(RemoveEmployeeRequest payload);
	Task<GetAfdResponse> GetAfdAsync(int initialNsr);
	void ResetQueue();
}
