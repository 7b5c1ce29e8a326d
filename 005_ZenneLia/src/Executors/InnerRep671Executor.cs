/*
 * Runs commands that arrive over a Socket.IO connection against one time-clock device, reached
 * through an IInnerRep671Communicator. Each command's payload becomes a communicator request, and
 * the device's reply becomes an output payload. Setup must run first: it stores the Machine and
 * configures the communicator from that machine's host, port, password and user identifier.
 * ExecuteCommandAsync picks a branch by command.type and fills a CmdFinishedPayload that carries
 * the command's identifying fields. An exception inside the switch becomes success = false, with
 * the exception message as the reason. ReporMachineConnectionAsync opens a device session only to
 * report whether the machine is reachable.
 */
using PSWCore;
using PSWData.Entity.Models;
using ZenneLia.Communicators.InnerRep671.Interfaces;
using ZenneLia.Communicators.InnerRep671;
using ZenneLia.Executors.Interfaces;
using ZenneLia.Socket.Input;
using ZenneLia.Socket.Output;
using ZenneLia.Utils.ExtensionMethods;
using SocketIOClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ZenneLia.Communicators.InnerRep671.Request;
using ZenneLia.Utils.Configurations;
using Sdk_Inner_Rep;
using Constant = PSWCore.Constant;

namespace ZenneLia.Executors
{
    /// <summary>
    /// Each instance holds one communicator and, after Setup, one Machine; every command run
    /// through the instance uses both.
    /// </summary>
    public class InnerRep671Executor : IExecutor
    {
        /// <summary>
        /// Set once in the constructor and never changed, so UniqueId stays the same for the life
        /// of the instance.
        /// </summary>
        private readonly Guid _uniqueId;
        private readonly ILogger<InnerRep671Executor> _logger;
        private readonly IInnerRep671Communicator _innerRepCommunicator;
        
        /// <summary>
        /// Null until Setup runs. GET_MACHINE_STATUS reads it with ?. and copes with null, but
        /// ReporMachineConnectionAsync reads MachineId directly and throws a NullReferenceException
        /// if Setup has not run.
        /// </summary>
        private Machine? _machine;

        public InnerRep671Executor(ILogger<InnerRep671Executor> logger, IInnerRep671Communicator innerRepCommunicator)
        {
            _uniqueId = Guid.NewGuid();
            _logger = logger;
            _innerRepCommunicator = innerRepCommunicator;
        }

        public Guid UniqueId
        {
            get { return _uniqueId; }
        }

        /// <summary>
        /// Calling Setup again replaces the stored machine and reconfigures the same communicator
        /// with the new settings.
        /// </summary>
        public void Setup(Machine machine)
        {
            _machine = machine;

            // Null host, password or user identifier become empty strings and the port is passed
            // as text. For example, port 3000 becomes "3000".
            var settings = new InnerRep671CommunicatorSettings()
            {
                Host = machine.Host ?? "",
                Port = machine.Port.ToString(),
                Password = machine.Password ?? "",
                Cpf = machine.UserIdentifier ?? ""
            };

            _innerRepCommunicator.Setup(settings);
        }

        /// <summary>
        /// Each case wraps its device work in Task.Run and awaits it, so the commands run one at a
        /// time. An exception thrown inside the lambda surfaces at the await and reaches the outer
        /// catch.
        /// </summary>
        public async Task<CmdFinishedPayload> ExecuteCommandAsync(SocketIO socket, CommandInput command)
        {
            // This log line runs before the null check and uses command?.id, so a null command is
            // still logged. The throw below is outside the try, so it reaches the caller instead
            // of becoming a failed payload.
            _logger.AppDebug($"[{nameof(InnerRep671Executor)}] Iniciando execução do comando " + command?.id);
            if (command == null)
            {
                throw new Exception("Comando inválido");
            }

            
            
            // The reply carries the command's id, machineId, origin, type and trace, so the
            // receiver can match it to the request it answers.
            var finishedPayload = new CmdFinishedPayload()
            {
                id = command.id,
                machineId = command.machineId,
                origin = command.origin,
                type = command.type,
                trace = command.trace,
            };
            
            // A command type that matches no case leaves success as initialised, returns no data,
            // and is still logged below as executed.
            try
            {
                switch (command.type)
                {
                    #region Employee
                    case "GET_MACHINE_EMPLOYEES":

                        await Task.Run(async () =>
                        {
                            // GET_MACHINE_EMPLOYEES and REMOVE_MACHINE_EMPLOYEES_BIOMETRICS pass
                            // true here; REMOVE_MACHINE_EMPLOYEE passes false.
                            var result = await _innerRepCommunicator.GetEmployeesQueued(true);
                            var employeesResponse = result;
                            var responseData = new CmdGetMachineEmployeesOutputData()
                            {
                                count = employeesResponse.Count,
                                employees = employeesResponse.Employees.Select(x =>
                                {
                                    // long.Parse throws on an empty or non-numeric Cpf, Rfid or
                                    // Code, which fails the whole command rather than skipping one
                                    // employee.
                                    var mappedEmployee = new MachineEmployee
                                    {
                                        cpf = long.Parse(x.Cpf),
                                        name = x.Name,
                                        rfid = long.Parse(x.Rfid),
                                        bars = x.Bars,
                                        code = long.Parse(x.Code),
                                        password = x.Password
                                    };

                                    // The templates list is created only from Template1. A device
                                    // entry with no Template1 keeps templates null.
                                    if (x.Template1 is not null)
                                    {
                                        mappedEmployee.templates = new List<string>
                                        {
                                            x.Template1
                                        };
                                    }

                                    // Template2 is added only when Template1 created the list. An
                                    // entry that has only Template2 therefore reports no templates
                                    // at all.
                                    if (x.Template2 is not null && mappedEmployee.templates is not null)
                                    {
                                        mappedEmployee.templates.Add(x.Template2);
                                    }
                                    
                                    return mappedEmployee;
                                }).ToList()
                            };
                            
                            // success and data are set only after every employee maps; one failed
                            // parse leaves them unset and the outer catch sets success to false.
                            finishedPayload.success = true;
                            finishedPayload.data = responseData;
                        });

                        break;

                    case "SEND_MACHINE_EMPLOYEE":

                        await Task.Run(async () =>
                        {
                            // Duplicates by cpf are dropped, keeping the first entry, so one CPF
                            // is sent to the device only once.
                            var machineEmployeeCommands = ((object)command.data).TryDeserialize<CmdAddMachineEmployeeInput>();
                            
                            // Distinct
                            var reducedList = machineEmployeeCommands.employees.DistinctBy(x => x.cpf).ToList();
                            
                            // This empty list is replaced right away by the projection below.
                            var employeesToAdd = new List<EmployeeToAdd>();

                            // Null fields fall back to defaults. A CPF is zero-padded to 11
                            // digits, so 123 becomes "00000000123" and a null CPF becomes
                            // "00000000000". A null rfid or code becomes "0", and a null name,
                            // bars or password becomes "". Templates are passed on as received.
                            employeesToAdd = reducedList.Select(employee => new EmployeeToAdd()
                            {
                                Name = employee.name ?? "",
                                Cpf = employee.cpf.GetValueOrDefault().ToString("D11"),
                                Rfid = employee.rfid.GetValueOrDefault().ToString(),
                                Bars = (employee.bars ?? "").ToString(), 
                                Code = employee.code.GetValueOrDefault().ToString(),
                                Password = (employee.password ?? "").ToString(),
                                Templates = employee.templates
                            }).ToList();

                            var syncEmployeeRequest = new SyncEmployeeRequest()
                            {
                                Employees = employeesToAdd
                            };
                                    
                            // success is set only after the sync returns, so a device failure here
                            // reports false through the outer catch.
                            await _innerRepCommunicator.SyncMachineEmployeeQueued(syncEmployeeRequest);
                            finishedPayload.success = true;
                            
                        });

                        break;

                    case "REMOVE_MACHINE_EMPLOYEES_BIOMETRICS":

                        await Task.Run(async () =>
                        {
                            // Only employees already on the device that hold at least one template
                            // are sent for biometric removal; unknown CPF values are ignored.
                            var cmdRemoveMachineEmployeeInput = ((object)command.data).TryDeserialize<CmdRemoveMachineEmployeeInput>();

                            // Repeated CPF values are collapsed, so [5, 5, 7] checks only 5 and 7.
                            var cpfToCheck = cmdRemoveMachineEmployeeInput.employees.Distinct().ToList();

                            // The removal list comes from the device's current employee list, not
                            // straight from the input.
                            var employeesCountResult = await _innerRepCommunicator.GetEmployeesQueued(true);

                            // long.Parse on a device CPF that is not numeric throws and fails the
                            // command.
                            var usersWithBiometricsToDelete = employeesCountResult.Employees.Where(x => cpfToCheck.Contains(long.Parse(x.Cpf)) && (x.Template1 is not null || x.Template2 is not null)).ToList();
                            
                            var cpfs = usersWithBiometricsToDelete.Select(x => long.Parse(x.Cpf))
                                .ToList();

                            // When no matching employee has a template, no request is sent to the
                            // device and the command still reports success.
                            if(cpfs.Count > 0)
                            {
                                var removeEmployeeBiometricsRequest = new RemoveEmployeeBiometricsRequest()
                                {
                                    Employees = cpfs
                                };
                                await _innerRepCommunicator.RemoveMachineEmployeeBiometricsQueued(
                                    removeEmployeeBiometricsRequest);
                                
                            }

                            finishedPayload.success = true;
                        });

                        break;

                    // No device call is made here; the command reports success without doing
                    // anything.
                    case "REMOVE_MACHINE_EMPLOYEES_FACES":
                        
                        finishedPayload.success = true;

                        break;

                    case "REMOVE_MACHINE_EMPLOYEE":

                        await Task.Run(async () =>
                        {
                            // CPF values not present on the device are filtered out before the
                            // remove request; the request is sent even when the resulting list is
                            // empty.
                            var cmdRemoveMachineEmployeeInput = ((object)command.data).TryDeserialize<CmdRemoveMachineEmployeeInput>();

                            var cpfToCheck = cmdRemoveMachineEmployeeInput.employees.Distinct().ToList();

                            // Unlike the other employee lookups, this call passes false.
                            var employeesCountResult = await _innerRepCommunicator.GetEmployeesQueued(false);

                            // Every device CPF is parsed with long.Parse, so one non-numeric CPF
                            // on the device fails the whole removal.
                            var usersToDelete =
                                employeesCountResult.Employees.Where(x =>
                                    cpfToCheck.Contains(long.Parse(x.Cpf))).ToList();

                            var cpfs = usersToDelete.Select(x => long.Parse(x.Cpf))
                                .ToList();
                            var removeEmployeeRequest = new RemoveEmployeeRequest()
                            {
                                Employees = cpfs
                            };
                            await _innerRepCommunicator.RemoveMachineEmployeeQueued(
                                removeEmployeeRequest);

                            finishedPayload.success = true;
                        });

                        break;
                    #endregion

                    #region Machine

                    case "GET_MACHINE_STATUS":

                        await Task.Run(async () =>
                        {
                            // commandData can be null, and every later read uses ?. with a false
                            // fallback, so missing data acts as logs = false.
                            var commandData = ((object)command.data).TryDeserialize<CmdGetMachineStatusInputData>();
                            
                            InnerRepPlus_V5? session = null;
                            // A failed login is caught here, not in the outer catch, so this
                            // command still returns a status payload that says the device is not
                            // connected.
                            try
                            {
                                session = await _innerRepCommunicator.GetSessionQueued();
                            }
                            catch (Exception ex)
                            {
                                // When the login fails, success follows the logs flag: true if
                                // logs were requested, false if they were not or the data is
                                // missing.
                                finishedPayload.success = (commandData?.logs ?? false);
                                
                                // {machine} is a structured-logging placeholder filled from
                                // MachineName; the value is null when Setup has not run.
                                _logger.LogError($"[{nameof(InnerRep671Executor)}] Erro ao logar no equipamento {{machine}}", _machine?.MachineName);
                                _logger.LogError(ex.StackTrace);
                            }
                            
                            // A session sets success to true whatever the logs flag says.
                            if (session != null)
                            {
                                finishedPayload.success = true;
                            }

                            // connected comes only from whether a session was obtained.
                            // collectorStatus is always the fixed text "CONNECTED", and
                            // collectorVersion comes from Constant.VERSION.
                            var responseData = new CmdGetMachineStatusOutputData()
                            {
                                connected = session is not null,
                                collectorVersion = Constant.VERSION,
                                collectorStatus = "CONNECTED",
                            };

                            // Logs are attached only when asked for, whether or not the device is
                            // connected. They report the scraper and sender flags from
                            // Configuration.Worker, followed by the logger's recent output.
                            if (commandData?.logs ?? false)
                            {
                                responseData.collectorLogs = "Scraper: " + (Configuration.Worker.MachineScraperActive ? "Ativo" : "Inativo") + Environment.NewLine +
                                                             "Sender: " + (Configuration.Worker.MachineSenderActive ? "Ativo" : "Inativo") + Environment.NewLine +
                                                             "Logs do Coletor: " + Environment.NewLine + _logger.LogsAsString(3);
                            }

                            finishedPayload.data = responseData;
                        });

                        break;
                        
                    case "GET_MACHINE_INFORMATION":
                        
                        await Task.Run(async () =>
                        {
                            // The three device calls run one after another. If any of them fails,
                            // the outer catch fails the whole command and no partial data is
                            // returned.
                            var lastNsr = await _innerRepCommunicator.GetMachineLastNsrQueued();
                            var paperStatus = await _innerRepCommunicator.GetMachinePaperStatusQueued();
                            var machineInfo = await _innerRepCommunicator.GetMachineUserTotalQueued();

                            // user_count and template_count come from the total and digital fields
                            // of the user-total reply. paper_ok and paper_status come from the
                            // paper status, and last_nsr comes from the first call. Fields with no
                            // source are sent as null.
                            var machineData = new CmdGetMachineInfoOutputData()
                            {
                                user_count = machineInfo.total,
                                template_count = machineInfo.digital,
                                coil_paper = null,

                                total_paper = null,

                                paper_ok = paperStatus.IsOk,

                                paper_status = paperStatus.StatusMessage,

                                memory = null,

                                used_mrp = null,
                                last_nsr = lastNsr,
                            };

                            finishedPayload.success = true;
                            finishedPayload.data = machineData;
                        });

                        break;

                    case "GET_MACHINE_HARDWARE_INFORMATION":
                        
                        await Task.Run(async () =>
                        {
                            var machineHardwareInformationResult =
                                await _innerRepCommunicator.GetMachineHardwareInformationQueued();

                            // This maps the device reply field by field: the serial number goes to
                            // nSerie and FrameworkVersion goes to versionFW.
                            var machineHardwareInformationData =
                                new CmdGetMachineHardwareInfoOutputData()
                                {
                                    nSerie = machineHardwareInformationResult.SerialNumber,
                                    versionFW = machineHardwareInformationResult.FrameworkVersion,
                                    biometricReaderModel = machineHardwareInformationResult.BiometricReaderModel,
                                    repStatus = machineHardwareInformationResult.RepStatus,
                                };


                            finishedPayload.success = true;
                            finishedPayload.data = machineHardwareInformationData;
                        });

                        break;
                    
                    case "GET_MACHINE_DATETIME":

                        await Task.Run(async () =>
                        {
                            // Environment.TickCount is in milliseconds. processingTime is the full
                            // time from start to end of the queued call, including any wait in the
                            // queue. For example, start 1000 and end 1250 give 250.
                            var start = Environment.TickCount;

                            var result = await _innerRepCommunicator.GetMachineDatetimeQueued();
                            var datetimeResponse = result;

                            var end = Environment.TickCount;

                            // The int subtraction still gives the right elapsed time when
                            // TickCount wraps past int.MaxValue, as long as the call takes less
                            // than about 24.8 days.
                            var processingTime = end - start;

                            // The device DateTime is split into separate integer parts. For
                            // example, 2 March 2024 08:05:09 gives day 2, month 3, year 2024, hour
                            // 8, minute 5, second 9.
                            var machineDateTime = new SplittedMachineDatetime()
                            {
                                day = datetimeResponse.DateTime.Day,
                                month = datetimeResponse.DateTime.Month,
                                year = datetimeResponse.DateTime.Year,
                                hour = datetimeResponse.DateTime.Hour,
                                minute = datetimeResponse.DateTime.Minute,
                                second = datetimeResponse.DateTime.Second
                            };

                            var responseData = new CmdGetMachineDatetimeOutputData()
                            {
                                machineDateTime = machineDateTime,
                                processingTime = processingTime
                            };
                            
                            finishedPayload.success = true;
                            finishedPayload.data = responseData;
                        });

                        break;

                    case "UPDATE_MACHINE_DATETIME":

                        await Task.Run(async () =>
                        {
                            // No time is passed in; the reply's DateTime is split into parts in
                            // the same way as GET_MACHINE_DATETIME and returned.
                            var result = await _innerRepCommunicator.UpdateMachineDatetimeQueued();
                            var datetimeResponse = result;

                            var responseData = new CmdUpdateMachineDatetimeOutputData()
                            {
                                day = datetimeResponse.DateTime.Day,
                                month = datetimeResponse.DateTime.Month,
                                year = datetimeResponse.DateTime.Year,
                                hour = datetimeResponse.DateTime.Hour,
                                minute = datetimeResponse.DateTime.Minute,
                                second = datetimeResponse.DateTime.Second
                            };
                            
                            finishedPayload.success = true;
                            finishedPayload.data = responseData;
                        });
                        break;
                    
                    case "GET_MACHINE_DST":

                        await Task.Run(async () =>
                        {
                            var result = await _innerRepCommunicator.GetMachineDstQueued();
                            var machineDstResponse = result;

                            // A missing StartDateTime turns every part into 0, so the client
                            // receives day 0, month 0 and year 0 instead of a null start.
                            var startDatetime = new SplittedMachineDatetime
                            {
                                day = machineDstResponse.StartDateTime?.Day ?? 0,
                                month = machineDstResponse.StartDateTime?.Month ?? 0,
                                year = machineDstResponse.StartDateTime?.Year ?? 0,
                                hour = machineDstResponse.StartDateTime?.Hour ?? 0,
                                minute = machineDstResponse.StartDateTime?.Minute ?? 0,
                                second = machineDstResponse.StartDateTime?.Second ?? 0
                            };
                            
                            // A missing EndDateTime is treated the same way, with every part set
                            // to 0.
                            var endDatetime = new SplittedMachineDatetime
                            {
                                day = machineDstResponse.EndDateTime?.Day ?? 0,
                                month = machineDstResponse.EndDateTime?.Month ?? 0,
                                year = machineDstResponse.EndDateTime?.Year ?? 0,
                                hour = machineDstResponse.EndDateTime?.Hour ?? 0,
                                minute = machineDstResponse.EndDateTime?.Minute ?? 0,
                                second = machineDstResponse.EndDateTime?.Second ?? 0
                            };

                            var responseData = new CmdGetMachineDstOutputData()
                            {
                                start = startDatetime,
                                end = endDatetime
                            };

                            finishedPayload.success = true;
                            finishedPayload.data = responseData;
                        });

                        break;

                    case "UPDATE_MACHINE_DST":

                        await Task.Run(async () =>
                        {
                            // The start and end values from the input go to the device unchanged;
                            // no check is made here.
                            var inputData = ((object)command.data).TryDeserialize<CmdUpdateMachineDstInput>();
                            var updateMachineDstRequest = new UpdateMachineDstRequest()
                            {
                                StartDateTime = inputData.start,
                                EndDateTime = inputData.end,
                            };
                            
                            var result = await _innerRepCommunicator.UpdateMachineDstQueued(updateMachineDstRequest);
                            var machineDstResponse = result;

                            // The reply is mapped with the same zero fallbacks as GET_MACHINE_DST.
                            var startDatetime = new SplittedMachineDatetime
                            {
                                day = machineDstResponse.StartDateTime?.Day ?? 0,
                                month = machineDstResponse.StartDateTime?.Month ?? 0,
                                year = machineDstResponse.StartDateTime?.Year ?? 0,
                                hour = machineDstResponse.StartDateTime?.Hour ?? 0,
                                minute = machineDstResponse.StartDateTime?.Minute ?? 0,
                                second = machineDstResponse.StartDateTime?.Second ?? 0
                            };
                            
                            var endDatetime = new SplittedMachineDatetime
                            {
                                day = machineDstResponse.EndDateTime?.Day ?? 0,
                                month = machineDstResponse.EndDateTime?.Month ?? 0,
                                year = machineDstResponse.EndDateTime?.Year ?? 0,
                                hour = machineDstResponse.EndDateTime?.Hour ?? 0,
                                minute = machineDstResponse.EndDateTime?.Minute ?? 0,
                                second = machineDstResponse.EndDateTime?.Second ?? 0
                            };

                            // The update reuses the output type of GET_MACHINE_DST, so both
                            // commands return the same shape.
                            var responseData = new CmdGetMachineDstOutputData()
                            {
                                start = startDatetime,
                                end = endDatetime
                            };
                            
                            finishedPayload.success = true;
                            finishedPayload.data = responseData;
                        });
                        break;
                    
                    case "UPDATE_MACHINE_EMPLOYER":

                        await Task.Run(async () =>
                        {
                            // All five employer fields from the input are passed to the device as
                            // received.
                            var inputData = ((object)command.data).TryDeserialize<CmdUpdateEmployerInputData>();
                            var updateEmployerRequest = new UpdateEmployerRequest()
                            {
                                Name = inputData.name,
                                Address = inputData.address,
                                DocumentationType = inputData.documentationType,
                                NationalIdentity = inputData.nationalIdentity,
                                Cei = inputData.cei
                            };
                            
                            var result = await _innerRepCommunicator.UpdateEmployerQueued(updateEmployerRequest);
                            var machineDstResponse = result;

                            // The device's reply is echoed back. A null Address becomes "" and a
                            // null Cei becomes 0.
                            var responseData = new CmdUpdateEmployerOutputData()
                            {
                                name = machineDstResponse.Name,
                                address = machineDstResponse.Address ?? "",
                                documentationType = machineDstResponse.DocumentationType,
                                nationalIdentity = machineDstResponse.NationalIdentity,
                                cei = machineDstResponse.Cei ?? 0
                            };

                            finishedPayload.success = true;
                            finishedPayload.data = responseData;
                        });
                        break;

                    #endregion
                }
                
                // This line logs any command that did not throw, including types that matched no
                // case.
                _logger.LogInformation($"[{nameof(InnerRep671Executor)}] Comando {command.type} ({command.id}) executado");
            }
            catch (Exception ex)
            {
                // The message, the inner exception's message and the stack trace are written as
                // three separate debug entries.
                _logger.AppDebug($"[{nameof(InnerRep671Executor)}] Erro ao executar comando {command.type} ({command.id}). Error: " + ex.Message);
                _logger.AppDebug($"[{nameof(InnerRep671Executor)}] Erro ao executar comando {command.type} ({command.id}). Inner Error: " + ex.InnerException?.Message);
                _logger.AppDebug($"[{nameof(InnerRep671Executor)}] Erro ao executar comando {command.type} ({command.id}). Stack Trace: " + ex.StackTrace);
                
                finishedPayload.success = false;
                // reason is exactly the exception message, because ParseErrorMessage returns its
                // input unchanged.
                finishedPayload.reason = ParseErrorMessage(ex.Message);
            }

            return finishedPayload;
        }

        public async Task<ReportMachineStatusPayload> ReporMachineConnectionAsync(SocketIO socket)
        {
            // connected starts as false and becomes true only when a session is obtained. Reading
            // _machine.MachineId here throws if Setup has not run.
            var response = new ReportMachineStatusPayload()
            {
                id = _machine.MachineId,
                connected = false,
            };
            try
            {
                var session = await _innerRepCommunicator.GetSessionQueued();

                if (session is not null)
                {
                    response.connected = true;
                }
            }
            catch (Exception ex)
            {
                // inError is set only when the session call throws. A call that returns a null
                // session reports connected = false without inError.
                response.inError = true;
                _logger.LogError($"[{nameof(InnerRep671Executor)}] Houve um erro ao recuperar sessão do equipamento {{id}}", _machine.MachineId);
                _logger.AppDebug(ex.Message);
            }

            return response;
        }

        /// <summary>
        /// Returns the message unchanged. It is the one place where every failed command's reason
        /// text passes through.
        /// </summary>
        private string ParseErrorMessage(string error)
        {
            return error;
        }
    }
}
