/*
 * Declares how the program works with an Inner Rep device through an InnerRepPlusSDK session from
 * Sdk_Inner_Rep. Setup takes the settings. Three members return the session, and the members whose
 * names end in Queued read or update machine data, employers, employees and AFD. Their requests
 * and responses are InnerRep Request and Response types.
 */
using ZenneLia.Communicators.InnerRep.Request;
using ZenneLia.Communicators.InnerRep.Response;
using Sdk_Inner_Rep;

namespace ZenneLia.Communicators.InnerRep.Interfaces;

public interface IInnerRepCommunicator
{
    void Setup(InnerRepCommunicatorSettings settings);
    Task<InnerRepPlusSDK> GetSessionAsync();
    Task<InnerRepPlusSDK> GetSessionQueued();
    /// <summary>
    /// retry is a nullable bool that defaults to null, so callers may leave it out.
    /// </summary>
    Task<InnerRepPlusSDK> GetFreshSessionAsync(bool? retry = null);
    Task<int> GetMachineLastNsrQueued();
    Task<MachinePaperStatusResponse> GetMachinePaperStatusQueued();
    Task<MachineUserTotalResponse> GetMachineUserTotalQueued();
    Task<MachineHardwareInformationResponse> GetMachineHardwareInformationQueued();
    Task<MachineDatetimeResponse> GetMachineDatetimeQueued();
    Task<MachineDatetimeResponse> UpdateMachineDatetimeQueued();
    Task<MachineDstResponse> GetMachineDstQueued();
    Task<MachineDstResponse> UpdateMachineDstQueued(UpdateMachineDstRequest payload);
    Task<EmployerResponse> UpdateEmployerQueued(UpdateEmployerRequest payload);
    Task<EmployeeResponse> GetEmployeesQueued(bool retrieveTemplates);
    Task SyncMachineEmployeeQueued(SyncEmployeeRequest payload);
    Task RemoveMachineEmployeeQueued(RemoveEmployeeRequest payload);
    Task RemoveMachineEmployeeBiometricsQueued(RemoveEmployeeBiometricsRequest payload);
    /// <summary>
    /// initialNsr is the int starting NSR passed to the AFD read.
    /// </summary>
    Task<GetAfdResponse> GetAfdQueued(int initialNsr);
    /// <summary>
    /// Takes no arguments and returns nothing, so it gives the caller no result.
    /// </summary>
    void ResetQueue();
}
