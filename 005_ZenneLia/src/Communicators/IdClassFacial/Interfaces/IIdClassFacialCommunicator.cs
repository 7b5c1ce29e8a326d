/*
 * Contract for an IdClassFacial device communicator. After Setup, session methods obtain, refresh
 * or validate a session string. The other methods read or change the clock, DST, employer,
 * employees and AFD records. Employee reads take a retrieveFace flag, and there are image calls
 * keyed by cpf. UniqueId exposes a Guid, and ResetQueue is synchronous.
 */
using ZenneLia.Communicators.IdClassFacial.Request;
using ZenneLia.Communicators.IdClassFacial.Response;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZenneLia.Communicators.IdClassFacial.Interfaces;

public interface IIdClassFacialCommunicator {
	Guid UniqueId { get; }
	void Setup(IdClassFacialCommunicatorSettings settings);
	Task<string> GetSessionAsync();
	Task<string> GetFreshSessionAsync(bool fastResponse = false);
	Task<bool> CheckSessionIsValidAsync(string session, bool fastResponse = false);
	Task<MachineInformationResponse> GetMachineInformationAsync();
	Task<MachineHardwareInformationResponse> GetMachineHardwareInformationAsync();
	Task<MachineDatetimeResponse> GetMachineDatetimeAsync();
	Task<MachineDatetimeResponse> UpdateMachineDatetimeAsync();
	Task<MachineDstResponse> GetMachineDstAsync();
	Task<MachineDstResponse> UpdateMachineDstAsync(UpdateMachineDstRequest payload);
	Task<EmployerResponse> UpdateEmployerAsync(UpdateEmployerRequest payload);
	Task<EmployeeResponse> GetEmployeesAsync(bool retrieveFace);
	Task<EmployeeResponse> GetEmployeesByIdentifierAsync(List<long> pis, bool retrieveFace);
	Task AddMachineEmployeeAsync(AddEmployeeRequest payload);
	Task UpdateMachineEmployeeAsync(UpdateEmployeeRequest payload);
	Task RemoveMachineEmployeeAsync(RemoveEmployeeRequest payload);
	/// <summary>
	/// The image calls identify an employee by a long cpf, whereas GetEmployeesByIdentifierAsync
	/// takes a list of PIS values.
	/// </summary>
	Task<string> GetMachineEmployeeImageAsync(long cpf);
	Task RemoveMachineEmployeeImageAsync(long cpf);
	Task<GetAfdResponse> GetAfdAsync(int initialNsr);
	void ResetQueue();
}
