/*
 * Translates commands received over a Socket.IO connection into calls on an IdX communicator,
 * whose device calls used here all end in Queued, and reports each outcome as a
 * CmdFinishedPayload. Setup keeps the Machine and gives the communicator its host, port and
 * password. The command and connection-report methods then use that configured communicator and
 * the stored machine. ExecuteCommandAsync switches on command.type, deserializes command.data into
 * that case's input model, calls the device and maps the response into the server's output model.
 * Device errors become a failed payload with the message as reason; a null command is thrown.
 */
using PSWData.Entity.Models;
using ZenneLia.Communicators.IdX;
using ZenneLia.Communicators.IdX.Interfaces;
using ZenneLia.Communicators.IdX.Request;
using ZenneLia.Executors.Interfaces;
using ZenneLia.Socket.Input;
using ZenneLia.Socket.Output;
using ZenneLia.Utils.Configurations;
using ZenneLia.Utils.ExtensionMethods;
using SocketIOClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Controlid;
using CommandTypes = ZenneLia.Utils.Constants.CommandType;
using Constant = PSWCore.Constant;

namespace ZenneLia.Executors
{
    /// <summary>
    /// Executa os comandos do servidor nos equipamentos ID_X através do IdXCommunicator
    /// </summary>
    public class IdXExecutor : IExecutor
    {
        /// <summary>
        /// Drawn once in the constructor and returned by UniqueId; it identifies this executor
        /// instance, not the machine.
        /// </summary>
        private readonly Guid _uniqueId;
        private readonly ILogger<IdXExecutor> _logger;
        /// <summary>
        /// Every device call below goes through this communicator, which gets its connection
        /// settings only in Setup.
        /// </summary>
        private readonly IIdXCommunicator _idXCommunicator;

        /// <summary>
        /// Null until Setup. The connection report reads MachineId from it directly, while the
        /// status case uses ?. for its log message.
        /// </summary>
        private Machine? _machine;

        /// <summary>
        /// Only stores the dependencies and draws the id; this constructor makes no device call.
        /// </summary>
        public IdXExecutor(ILogger<IdXExecutor> logger, IIdXCommunicator idXCommunicator)
        {
            _uniqueId = Guid.NewGuid();
            _logger = logger;
            _idXCommunicator = idXCommunicator;
        }

        public Guid UniqueId
        {
            get { return _uniqueId; }
        }

        /// <summary>
        /// Stores the machine and configures the communicator from it. Only host, port and password
        /// are passed; a null host or password becomes an empty string, and the port goes as its
        /// ToString() text.
        /// </summary>
        public void Setup(Machine machine)
        {
            _machine = machine;

            var settings = new IdXCommunicatorSettings()
            {
                Host = machine.Host ?? "",
                Port = machine.Port.ToString(),
                Password = machine.Password ?? ""
            };

            _idXCommunicator.Setup(settings);
        }

        /// <summary>
        /// Returns a payload echoing the command's ids, with success and data set by the matching
        /// case. Exceptions from any case are caught and reported as success = false with the
        /// message as reason. A command type with no case returns the payload with success never
        /// set.
        /// </summary>
        public async Task<CmdFinishedPayload> ExecuteCommandAsync(SocketIO socket, CommandInput command)
        {
            _logger.AppDebug($"[{nameof(IdXExecutor)}] Iniciando execução do comando " + command?.id);
            if (command == null)
            {
                // Thrown before the try, so a null command reaches the caller rather than a failed
                // payload; the log above already used command?.id to avoid throwing.
                throw new Exception("Comando inválido");
            }

            var finishedPayload = new CmdFinishedPayload()
            {
                id = command.id,
                machineId = command.machineId,
                origin = command.origin,
                type = command.type,
                trace = command.trace,
            };

            try
            {
                // Each case awaits its work inside Task.Run, so an exception thrown in the lambda
                // surfaces at the await and lands in the outer catch.
                switch (command.type)
                {
                    #region Employee
                    case CommandTypes.GET_MACHINE_EMPLOYEES:

                        await Task.Run(async () =>
                        {
                            var inputData = ((object)command.data).TryDeserialize<CmdGetMachineEmployeesInput>();

                            // With no input from command.data, ?. and ?? fall back to
                            // retrieveTemplates = false.
                            var employeesResponse = await _idXCommunicator.GetEmployeesQueued(inputData?.retrieveTemplates ?? false);

                            // count is copied from the response. Each employee maps onto
                            // MachineEmployee with its templates list, and no cpf, face or image
                            // fields are filled.
                            var responseData = new CmdGetMachineEmployeesOutputData()
                            {
                                count = employeesResponse.count,
                                employees = employeesResponse.employees.Select(x => new MachineEmployee
                                {
                                    pis = x.pis,
                                    name = x.name,
                                    rfid = x.rfid,
                                    bars = x.bars,
                                    code = x.code,
                                    password = x.password,
                                    admin = x.admin,
                                    templates = x.templates
                                }).ToList()
                            };

                            finishedPayload.success = true;
                            finishedPayload.data = responseData;
                        });

                        break;

                    case CommandTypes.SEND_MACHINE_EMPLOYEE:

                        await Task.Run(async () =>
                        {
                            // Os que já estão no equipamento (pelo PIS) são atualizados, os demais incluídos
                            var machineEmployeeCommands = ((object)command.data).TryDeserialize<CmdAddMachineEmployeeInput>();

                            // DistinctBy keeps the first entry per pis, so a repeated pis in one
                            // command is sent once. lastPis plays no part here: a changed PIS is
                            // looked up under its new value.
                            var reducedList = machineEmployeeCommands.employees.DistinctBy(x => x.pis).ToList();

                            // One lookup covers the whole batch; a null pis becomes 0 through
                            // GetValueOrDefault.
                            var existing = await _idXCommunicator.GetEmployeesByPisQueued(reducedList.Select(x => x.pis.GetValueOrDefault()).ToList(), false);
                            // Both filters below test each employee against this set with opposite
                            // conditions, so each lands in exactly one list.
                            var existingPis = existing.employees.Select(x => x.pis).ToHashSet();

                            // Missing fields fall back to defaults or empty strings, and null
                            // templates become an empty list, so the request always carries a
                            // list.
                            var employeesToAdd = reducedList.Where(x => !existingPis.Contains(x.pis.GetValueOrDefault())).Select(employee => new EmployeeToAdd()
                            {
                                pis = employee.pis.GetValueOrDefault(),
                                name = employee.name ?? "",
                                rfid = employee.rfid.GetValueOrDefault(),
                                bars = employee.bars ?? "",
                                code = employee.code.GetValueOrDefault(),
                                password = employee.password ?? "",
                                admin = employee.admin.GetValueOrDefault(),
                                templates = employee.templates ?? new List<string>()
                            }).ToList();

                            // Existing employees carry the same defaults as additions, including
                            // an empty templates list when none is given.
                            var employeesToUpdate = reducedList.Where(x => existingPis.Contains(x.pis.GetValueOrDefault())).Select(employee => new EmployeeToUpdate()
                            {
                                pis = employee.pis.GetValueOrDefault(),
                                name = employee.name ?? "",
                                rfid = employee.rfid.GetValueOrDefault(),
                                bars = employee.bars ?? "",
                                code = employee.code.GetValueOrDefault(),
                                password = employee.password ?? "",
                                admin = employee.admin.GetValueOrDefault(),
                                templates = employee.templates ?? new List<string>()
                            }).ToList();

                            // Adds are sent before updates, and an empty list sends no request. If
                            // the add throws, the update is not attempted and the catch reports
                            // failure.
                            if (employeesToAdd.Count > 0)
                            {
                                await _idXCommunicator.AddMachineEmployeeQueued(new AddEmployeeRequest() { employees = employeesToAdd });
                            }

                            if (employeesToUpdate.Count > 0)
                            {
                                await _idXCommunicator.UpdateMachineEmployeeQueued(new UpdateEmployeeRequest() { employees = employeesToUpdate });
                            }

                            finishedPayload.success = true;
                        });

                        break;

                    case CommandTypes.REMOVE_MACHINE_EMPLOYEES_BIOMETRICS:

                        await Task.Run(async () =>
                        {
                            // Somente os funcionários do equipamento que têm templates são atualizados, sem eles
                            var cmdRemoveMachineEmployeeInput = ((object)command.data).TryDeserialize<CmdRemoveMachineEmployeeInput>();

                            // Distinct drops repeated PIS values before one lookup; PIS values the
                            // device does not return are ignored.
                            var employeesResponse = await _idXCommunicator.GetEmployeesByPisQueued(cmdRemoveMachineEmployeeInput.employees.Distinct().ToList(), false);

                            // Each selected employee is resent with its current device data and
                            // remove_templates = true. Example: found employees holding 2, 0 and 1
                            // templates give two updates in one request.
                            var employeesToUpdate = employeesResponse.employees.Where(x => x.totalTemplates > 0).Select(x => new EmployeeToUpdate()
                            {
                                pis = x.pis,
                                name = x.name,
                                rfid = x.rfid,
                                bars = x.bars,
                                code = x.code,
                                password = x.password,
                                admin = x.admin,
                                remove_templates = true
                            }).ToList();

                            // When no employee found holds templates, no request is sent and
                            // success is still true.
                            if (employeesToUpdate.Count > 0)
                            {
                                await _idXCommunicator.UpdateMachineEmployeeQueued(new UpdateEmployeeRequest() { employees = employeesToUpdate });
                            }

                            finishedPayload.success = true;
                        });

                        break;

                    // Equipamento sem reconhecimento facial: nada a remover
                    case CommandTypes.REMOVE_MACHINE_EMPLOYEES_FACES:

                        finishedPayload.success = true;

                        break;

                    case CommandTypes.REMOVE_MACHINE_EMPLOYEE:

                        await Task.Run(async () =>
                        {
                            var cmdRemoveMachineEmployeeInput = ((object)command.data).TryDeserialize<CmdRemoveMachineEmployeeInput>();

                            // No lookup is made first: the deduplicated PIS list goes out in one
                            // request, and unknown values are left to the communicator.
                            await _idXCommunicator.RemoveMachineEmployeeQueued(new RemoveEmployeeRequest()
                            {
                                employees = cmdRemoveMachineEmployeeInput.employees.Distinct().ToList()
                            });

                            finishedPayload.success = true;
                        });

                        break;
                    #endregion

                    #region Machine

                    case CommandTypes.GET_MACHINE_STATUS:

                        await Task.Run(async () =>
                        {
                            // Read before the login attempt so the catch can consult the logs
                            // flag; missing input counts as logs = false.
                            var commandData = ((object)command.data).TryDeserialize<CmdGetMachineStatusInputData>();

                            // The session stays null when login throws, which makes connected
                            // false below.
                            RepCid? session = null;
                            try
                            {
                                session = await _idXCommunicator.GetSessionQueued();
                            }
                            catch (Exception ex)
                            {
                                // Login errors stop here rather than in the outer catch. With logs
                                // requested, success is true so the reply with the collector logs
                                // still goes out.
                                finishedPayload.success = (commandData?.logs ?? false);

                                _logger.LogError($"[{nameof(IdXExecutor)}] Erro ao logar no equipamento {{machine}}", _machine?.MachineName);
                                _logger.LogError(ex.StackTrace);
                            }

                            // Outcomes: a session obtained gives true, and a login that threw
                            // gives the logs flag. A null session without an exception leaves
                            // success as it was.
                            if (session != null)
                            {
                                finishedPayload.success = true;
                            }

                            // collectorStatus is the fixed text "CONNECTED"; only connected
                            // follows the session result. Constant is PSWCore.Constant through the
                            // alias at the top.
                            var responseData = new CmdGetMachineStatusOutputData()
                            {
                                connected = session is not null,
                                collectorVersion = Constant.VERSION,
                                collectorStatus = "CONNECTED",
                            };

                            if (commandData?.logs ?? false)
                            {
                                // Shows the scraper and sender flags from Configuration.Worker as
                                // Ativo or Inativo, followed by the text of LogsAsString(3), each
                                // part on its own line.
                                responseData.collectorLogs = "Scraper: " + (Configuration.Worker.MachineScraperActive ? "Ativo" : "Inativo") + Environment.NewLine +
                                                             "Sender: " + (Configuration.Worker.MachineSenderActive ? "Ativo" : "Inativo") + Environment.NewLine +
                                                             "Logs do Coletor: " + Environment.NewLine + _logger.LogsAsString(3);
                            }

                            finishedPayload.data = responseData;
                        });

                        break;

                    case CommandTypes.GET_MACHINE_INFORMATION:

                        await Task.Run(async () =>
                        {
                            // Makes two device calls in sequence; if either throws, no data is set
                            // and the outer catch reports failure.
                            var machineInfo = await _idXCommunicator.GetMachineInformationQueued();
                            var userTotal = await _idXCommunicator.GetMachineUserTotalQueued();

                            // user_count and template_count come from the user totals (total and
                            // digital), the rest from the information call. Fields such as
                            // number_of_faces, memory and used_mrp are not set.
                            var machineData = new CmdGetMachineInfoOutputData()
                            {
                                uptime = machineInfo.uptime,
                                user_count = userTotal.total,
                                template_count = userTotal.digital,
                                cuts = machineInfo.cuts,
                                coil_paper = machineInfo.coil_paper,
                                total_paper = machineInfo.total_paper,
                                paper_ok = machineInfo.paper_ok,
                                last_nsr = machineInfo.last_nsr,
                            };

                            finishedPayload.success = true;
                            finishedPayload.data = machineData;
                        });

                        break;

                    case CommandTypes.GET_MACHINE_HARDWARE_INFORMATION:

                        await Task.Run(async () =>
                        {
                            var machineHardwareInformationResult = await _idXCommunicator.GetMachineHardwareInformationQueued();

                            finishedPayload.success = true;
                            // The serial number and versions are copied as returned; mac is not
                            // set here.
                            finishedPayload.data = new CmdGetMachineHardwareInfoOutputData()
                            {
                                nSerie = machineHardwareInformationResult.nSerie,
                                versionFW = machineHardwareInformationResult.versionFW,
                                versionMRP = machineHardwareInformationResult.versionMRP,
                            };
                        });

                        break;

                    case CommandTypes.GET_MACHINE_DATETIME:

                        await Task.Run(async () =>
                        {
                            // Reading TickCount around the call gives the round trip in
                            // milliseconds; for example, start 1000 and end 1180 give
                            // processingTime 180. No machineTimezone is set here.
                            var start = Environment.TickCount;

                            var datetimeResponse = await _idXCommunicator.GetMachineDatetimeQueued();

                            var end = Environment.TickCount;

                            var responseData = new CmdGetMachineDatetimeOutputData()
                            {
                                machineDateTime = new SplittedMachineDatetime()
                                {
                                    day = datetimeResponse.day,
                                    month = datetimeResponse.month,
                                    year = datetimeResponse.year,
                                    hour = datetimeResponse.hour,
                                    minute = datetimeResponse.minute,
                                    second = datetimeResponse.second
                                },
                                processingTime = end - start
                            };

                            finishedPayload.success = true;
                            finishedPayload.data = responseData;
                        });

                        break;

                    case CommandTypes.UPDATE_MACHINE_DATETIME:

                        await Task.Run(async () =>
                        {
                            // Takes no time argument; the reply copies the day-to-second fields of
                            // the response.
                            var datetimeResponse = await _idXCommunicator.UpdateMachineDatetimeQueued();

                            finishedPayload.success = true;
                            finishedPayload.data = new CmdUpdateMachineDatetimeOutputData()
                            {
                                day = datetimeResponse.day,
                                month = datetimeResponse.month,
                                year = datetimeResponse.year,
                                hour = datetimeResponse.hour,
                                minute = datetimeResponse.minute,
                                second = datetimeResponse.second
                            };
                        });

                        break;

                    case CommandTypes.GET_MACHINE_DST:

                        await Task.Run(async () =>
                        {
                            // The reply copies the start and end date-times reported by the
                            // device.
                            var machineDstResponse = await _idXCommunicator.GetMachineDstQueued();

                            finishedPayload.success = true;
                            finishedPayload.data = new CmdGetMachineDstOutputData()
                            {
                                start = machineDstResponse.start_date_time,
                                end = machineDstResponse.end_date_time
                            };
                        });

                        break;

                    case CommandTypes.UPDATE_MACHINE_DST:

                        await Task.Run(async () =>
                        {
                            var inputData = ((object)command.data).TryDeserialize<CmdUpdateMachineDstInput>();

                            // start and end are copied from the input; the reply reports the dates
                            // the device returned.
                            var machineDstResponse = await _idXCommunicator.UpdateMachineDstQueued(new UpdateMachineDstRequest()
                            {
                                start_date_time = inputData.start,
                                end_date_time = inputData.end,
                            });

                            finishedPayload.success = true;
                            finishedPayload.data = new CmdUpdateMachineDstOutputData()
                            {
                                start = machineDstResponse.start_date_time,
                                end = machineDstResponse.end_date_time
                            };
                        });

                        break;

                    case CommandTypes.UPDATE_MACHINE_EMPLOYER:

                        await Task.Run(async () =>
                        {
                            var inputData = ((object)command.data).TryDeserialize<CmdUpdateEmployerInputData>();

                            // Request fields keep the server's names; userIdentifier is not sent
                            // in this case.
                            var employerResponse = await _idXCommunicator.UpdateEmployerQueued(new UpdateEmployerRequest()
                            {
                                name = inputData.name,
                                address = inputData.address,
                                documentationType = inputData.documentationType,
                                nationalIdentity = inputData.nationalIdentity,
                                cei = inputData.cei
                            });

                            finishedPayload.success = true;
                            // A null address in the reply becomes an empty string, and a null cei
                            // becomes 0.
                            finishedPayload.data = new CmdUpdateEmployerOutputData()
                            {
                                name = employerResponse.name,
                                address = employerResponse.address ?? "",
                                documentationType = employerResponse.documentationType,
                                nationalIdentity = employerResponse.nationalIdentity,
                                cei = employerResponse.cei ?? 0
                            };
                        });

                        break;

                    #endregion
                }

                // Reached only when the switch finishes without an exception, including a type
                // with no case.
                _logger.LogInformation($"[{nameof(IdXExecutor)}] Comando {command.type} ({command.id}) executado");
            }
            catch (Exception ex)
            {
                _logger.AppDebug($"[{nameof(IdXExecutor)}] Erro ao executar comando {command.type} ({command.id}). Error: " + ex.Message);
                _logger.AppDebug($"[{nameof(IdXExecutor)}] Erro ao executar comando {command.type} ({command.id}). Inner Error: " + ex.InnerException?.Message);
                _logger.AppDebug($"[{nameof(IdXExecutor)}] Erro ao executar comando {command.type} ({command.id}). Stack Trace: " + ex.StackTrace);

                // Overrides any success = true already set, for example when the add succeeded and
                // the following update threw.
                finishedPayload.success = false;
                finishedPayload.reason = ex.Message;
            }

            return finishedPayload;
        }

        /// <summary>
        /// Sem sessão o equipamento é informado desconectado; um erro informa desconectado com inError = true
        /// </summary>
        public async Task<ReportMachineStatusPayload> ReporMachineConnectionAsync(SocketIO socket)
        {
            // MachineId is read outside the try, so this report needs Setup to have run; a missing
            // machine throws to the caller instead of setting inError.
            var response = new ReportMachineStatusPayload()
            {
                id = _machine.MachineId,
                connected = false,
            };
            try
            {
                var session = await _idXCommunicator.GetSessionQueued();

                // A null session without an exception leaves connected false and inError unset.
                if (session is not null)
                {
                    response.connected = true;
                }
            }
            catch (Exception ex)
            {
                response.inError = true;
                _logger.LogError($"[{nameof(IdXExecutor)}] Houve um erro ao recuperar sessão do equipamento {{id}}", _machine.MachineId);
                // Only the message is written to the debug log; the stack trace is not.
                _logger.AppDebug(ex.Message);
            }

            return response;
        }
    }
}
