/*
 * Declares the same members as IInnerRepCommunicator, but for an InnerRepPlus_V5 session from
 * Sdk_Inner_Rep. Setup takes InnerRep671CommunicatorSettings, and the requests and responses come
 * from the InnerRep671 namespaces. A caller that switches between the two device kinds can use the
 * same member names, but the types do not match.
 */
using ZenneLia.Communicators.InnerRep671.Request;
using ZenneLia.Communicators.InnerRep671.Response;
using Sdk_Inner_Rep;

namespace ZenneLia.Communicators.InnerRep671.Interfaces;

public interface IInnerRep671Communicator
{
    void Setup(InnerRep671CommunicatorSettings settings);
    Task<InnerRepPlus_V5> GetSessionAsync();
    Task<InnerRepPlus_V5> GetSessionQueued();
    /// <summary>
    /// retry defaults to null, so callers may leave it out.
    /// </summary>
    Task<InnerRepPlus_V5> GetFreshSessionAsync(bool? retry = null);
    Task<int> GetMachineLastNsrQueued();
    Task<MachinePaperStatusResponse> GetMachinePaperStatusQueued();
    Task<MachineUserTotalResponse> GetMachineUserTotalQueued();
    Task<MachineHardwareInformationResponse> GetMachineHardwareInformationQueued();
    Task<MachineDatetimeResponse> GetMachineDatetimeQueued();
    Task<MachineDatetimeResponse> UpdateMachineDatetimeQueued();
    Task<MachineDstResponse> GetMachineDstQueued();
    Task<MachineDstResponse> UpdateMachineDstQueued(UpdateMachineDstRequest payload);
    Task<EmployerResponse> UpdateEmployerQueued(UpdateEmployerRequest payload);
    /// <summary>
    /// retrieveTemplates is the only argument of the employee read and must be given.
    /// </summary>
    Task<EmployeeResponse> GetEmployeesQueued(bool retrieveTemplates);
    Task SyncMachineEmployeeQueued(SyncEmployeeRequest payload);
    Task RemoveMachineEmployeeQueued(RemoveEmployeeRequest payload);
    Task RemoveMachineEmployeeBiometricsQueued(RemoveEmployeeBiometricsRequest payload);
    /// <summary>
    /// initialNsr is the int starting NSR for the AFD read.
    /// </summary>
    Task<GetAfdResponse> GetAfdQueued(int initialNsr);
    void ResetQueue();
}
