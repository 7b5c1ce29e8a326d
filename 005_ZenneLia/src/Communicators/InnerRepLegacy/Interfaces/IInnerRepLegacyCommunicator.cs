/*
 * Declares a smaller contract for an InnerRepSdk session. It has no hardware, DST, employer or
 * employee-change members. It adds a serial-number read that returns a string, and its employee
 * read takes no argument.
 */
using ZenneLia.Communicators.InnerRepLegacy.Response;
using Sdk_Inner_Rep;

namespace ZenneLia.Communicators.InnerRepLegacy.Interfaces;

public interface IInnerRepLegacyCommunicator
{
    void Setup(InnerRepLegacyCommunicatorSettings settings);
    Task<InnerRepSdk> GetSessionAsync();
    Task<InnerRepSdk> GetSessionQueued();
    Task<InnerRepSdk> GetFreshSessionAsync(bool? retry = null);
    Task<int> GetMachineLastNsrQueued();
    Task<MachinePaperStatusResponse> GetMachinePaperStatusQueued();
    Task<MachineUserTotalResponse> GetMachineUserTotalQueued();
    Task<string> GetMachineSerialNumberQueued();
    Task<MachineDatetimeResponse> GetMachineDatetimeQueued();
    Task<MachineDatetimeResponse> UpdateMachineDatetimeQueued();
    Task<EmployeeResponse> GetEmployeesQueued();
    Task<GetAfdResponse> GetAfdQueued(int initialNsr);
    void ResetQueue();
}
