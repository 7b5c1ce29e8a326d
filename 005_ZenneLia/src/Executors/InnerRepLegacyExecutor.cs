/*
 * Turns server commands into calls on an Inner Rep legacy communicator and reports each outcome as
 * a CmdFinishedPayload. Setup must run first: it keeps the machine and hands its host, port and
 * password to the communicator, which every later call goes through. ExecuteCommandAsync copies
 * the command's identity fields into the payload and runs the matching case. It turns any
 * exception thrown inside its try into success false, with the exception message as reason.
 * ReporMachineConnectionAsync opens a session only to tell the server whether the clock answers.
 */
using Microsoft.Extensions.Logging;
using PSWData.Entity.Models;
using Sdk_Inner_Rep;
using SocketIOClient;
using ZenneLia.Communicators.InnerRepLegacy;
using ZenneLia.Communicators.InnerRepLegacy.Interfaces;
using ZenneLia.Executors.Interfaces;
using ZenneLia.Socket.Input;
using ZenneLia.Socket.Output;
using ZenneLia.Utils.Configurations;
using ZenneLia.Utils.ExtensionMethods;
using CommandTypes = ZenneLia.Utils.Constants.CommandType;
using Constant = PSWCore.Constant;

namespace ZenneLia.Executors
{
    /// <summary>
    /// Runs server commands against an older Inner Rep clock: status, information, serial number, date
    /// and time and employees; every other command ends as not available for the clock.
    /// </summary>
    public class InnerRepLegacyExecutor : IExecutor
    {
        /// <summary>
        /// Made once per instance in the constructor, so UniqueId tells executor instances apart.
        /// </summary>
        private readonly Guid _uniqueId;
        private readonly ILogger<InnerRepLegacyExecutor> _logger;
        private readonly IInnerRepLegacyCommunicator _innerRepCommunicator;

        /// <summary>
        /// Set by Setup; the status and connection reports read it for the machine name and id.
        /// </summary>
        private Machine? _machine;

        public InnerRepLegacyExecutor(ILogger<InnerRepLegacyExecutor> logger, IInnerRepLegacyCommunicator innerRepCommunicator)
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
        /// A null host or password is sent as an empty string and the port as its text form; the
        /// communicator is configured once here and reused by every command.
        /// </summary>
        public void Setup(Machine machine)
        {
            _machine = machine;

            var settings = new InnerRepLegacyCommunicatorSettings()
            {
                Host = machine.Host ?? "",
                Port = machine.Port.ToString(),
                Password = machine.Password ?? "",
            };

            _innerRepCommunicator.Setup(settings);
        }

        public async Task<CmdFinishedPayload> ExecuteCommandAsync(SocketIO socket, CommandInput command)
        {
            // The id is read with ?. so a null command is still logged before the check below
            // rejects it.
            _logger.AppDebug($"[{nameof(InnerRepLegacyExecutor)}] Iniciando execução do comando " + command?.id);
            // This exception is thrown before the try block, so it reaches the caller instead of
            // becoming a failed payload.
            if (command == null)
            {
                throw new Exception("Comando inválido");
            }

            // The payload echoes id, machineId, origin, type and trace so the server can match the
            // reply to its command; success, data and reason are filled in later.
            var finishedPayload = new CmdFinishedPayload()
            {
                id = command.id,
                machineId = command.machineId,
                origin = command.origin,
                type = command.type,
                trace = command.trace,
            };

            // Each case either sets success and data or throws; a type with no case here passes
            // the switch without setting either and is still logged as executed.
            try
            {
                switch (command.type)
                {
                    #region Employee
                    case CommandTypes.GET_MACHINE_EMPLOYEES:

                        // Pis, Rfid and Code arrive as strings and are parsed to long; a
                        // non-numeric or empty value throws FormatException, which the outer catch
                        // turns into a failed payload for the whole list.
                        await Task.Run(async () =>
                        {
                            var employeesResponse = await _innerRepCommunicator.GetEmployeesQueued();
                            finishedPayload.success = true;
                            finishedPayload.data = new CmdGetMachineEmployeesOutputData()
                            {
                                count = employeesResponse.Count,
                                employees = employeesResponse.Employees.Select(x => new MachineEmployee
                                {
                                    pis = long.Parse(x.Pis),
                                    name = x.Name,
                                    rfid = long.Parse(x.Rfid),
                                    bars = x.Bars,
                                    code = long.Parse(x.Code),
                                    password = x.Password
                                }).ToList()
                            };
                        });

                        break;

                    // These commands are rejected by throwing inside the try, so the server gets
                    // success false with the not-available message as reason.
                    case CommandTypes.SEND_MACHINE_EMPLOYEE:
                    case CommandTypes.REMOVE_MACHINE_EMPLOYEE:
                    case CommandTypes.REMOVE_MACHINE_EMPLOYEES_BIOMETRICS:
                    case CommandTypes.REMOVE_MACHINE_EMPLOYEES_FACES:
                        throw new Exception($"Comando {command.type} não disponível para o equipamento");
                    #endregion

                    #region Machine
                    case CommandTypes.GET_MACHINE_STATUS:

                        await Task.Run(async () =>
                        {
                            // Only the logs flag is read from the input; when commandData is null
                            // the flag counts as false.
                            var commandData = ((object)command.data).TryDeserialize<CmdGetMachineStatusInputData>();

                            InnerRepSdk? session = null;
                            try
                            {
                                // A failed login is caught here rather than by the outer catch, so
                                // a status reply is still built with connected false.
                                session = await _innerRepCommunicator.GetSessionQueued();
                            }
                            catch (Exception ex)
                            {
                                // With logs requested, the reply with collector logs still reaches the server.
                                finishedPayload.success = (commandData?.logs ?? false);

                                _logger.LogError($"[{nameof(InnerRepLegacyExecutor)}] Erro ao logar no equipamento {{machine}}", _machine?.MachineName);
                                _logger.LogError(ex.StackTrace);
                            }

                            // A session overrides the value set in the catch; for example a failed
                            // login with logs requested gives success true and connected false,
                            // and without logs it gives success false.
                            if (session != null)
                            {
                                finishedPayload.success = true;
                            }

                            var responseData = new CmdGetMachineStatusOutputData()
                            {
                                connected = session is not null,
                                collectorVersion = Constant.VERSION,
                                collectorStatus = "CONNECTED",
                            };

                            if (commandData?.logs ?? false)
                            {
                                // Adds the scraper and sender switches from the worker
                                // configuration, then the collector's own recent logs as text.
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
                            // The three queries run one after another; a failure in any of them
                            // throws and discards the results already read.
                            var lastNsr = await _innerRepCommunicator.GetMachineLastNsrQueued();
                            var paperStatus = await _innerRepCommunicator.GetMachinePaperStatusQueued();
                            var machineInfo = await _innerRepCommunicator.GetMachineUserTotalQueued();

                            finishedPayload.success = true;
                            // Paper roll sizes, memory and used MRP are sent as null because none
                            // of the three replies carry them.
                            finishedPayload.data = new CmdGetMachineInfoOutputData()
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
                        });

                        break;

                    case CommandTypes.GET_MACHINE_HARDWARE_INFORMATION:

                        await Task.Run(async () =>
                        {
                            // This clock reports only its serial number.
                            var serialNumber = await _innerRepCommunicator.GetMachineSerialNumberQueued();

                            finishedPayload.success = true;
                            finishedPayload.data = new CmdGetMachineHardwareInfoOutputData()
                            {
                                nSerie = serialNumber,
                            };
                        });

                        break;

                    case CommandTypes.GET_MACHINE_DATETIME:

                        await Task.Run(async () =>
                        {
                            // TickCount is in milliseconds, so processingTime is the round trip of
                            // the clock query; for example a start of 1000 and an end of 1350
                            // gives 350.
                            var start = Environment.TickCount;
                            var datetimeResponse = await _innerRepCommunicator.GetMachineDatetimeQueued();
                            var processingTime = Environment.TickCount - start;

                            finishedPayload.success = true;
                            // The clock's DateTime is sent split into day, month, year, hour,
                            // minute and second fields.
                            finishedPayload.data = new CmdGetMachineDatetimeOutputData()
                            {
                                machineDateTime = new SplittedMachineDatetime()
                                {
                                    day = datetimeResponse.DateTime.Day,
                                    month = datetimeResponse.DateTime.Month,
                                    year = datetimeResponse.DateTime.Year,
                                    hour = datetimeResponse.DateTime.Hour,
                                    minute = datetimeResponse.DateTime.Minute,
                                    second = datetimeResponse.DateTime.Second
                                },
                                processingTime = processingTime
                            };
                        });

                        break;

                    case CommandTypes.UPDATE_MACHINE_DATETIME:

                        await Task.Run(async () =>
                        {
                            // The call takes no time value from the command; the DateTime in its
                            // reply is what gets split into the output fields.
                            var datetimeResponse = await _innerRepCommunicator.UpdateMachineDatetimeQueued();

                            finishedPayload.success = true;
                            finishedPayload.data = new CmdUpdateMachineDatetimeOutputData()
                            {
                                day = datetimeResponse.DateTime.Day,
                                month = datetimeResponse.DateTime.Month,
                                year = datetimeResponse.DateTime.Year,
                                hour = datetimeResponse.DateTime.Hour,
                                minute = datetimeResponse.DateTime.Minute,
                                second = datetimeResponse.DateTime.Second
                            };
                        });

                        break;

                    case CommandTypes.GET_MACHINE_DST:
                    case CommandTypes.UPDATE_MACHINE_DST:
                    case CommandTypes.UPDATE_MACHINE_EMPLOYER:
                        throw new Exception($"Comando {command.type} não disponível para o equipamento");
                    #endregion
                }

                // Reached after a supported case finishes or when the type matches no case.
                _logger.LogInformation($"[{nameof(InnerRepLegacyExecutor)}] Comando {command.type} ({command.id}) executado");
            }
            catch (Exception ex)
            {
                // Message, inner message and stack trace are logged separately; only the outer
                // message goes back as the reason.
                _logger.AppDebug($"[{nameof(InnerRepLegacyExecutor)}] Erro ao executar comando {command.type} ({command.id}). Error: " + ex.Message);
                _logger.AppDebug($"[{nameof(InnerRepLegacyExecutor)}] Erro ao executar comando {command.type} ({command.id}). Inner Error: " + ex.InnerException?.Message);
                _logger.AppDebug($"[{nameof(InnerRepLegacyExecutor)}] Erro ao executar comando {command.type} ({command.id}). Stack Trace: " + ex.StackTrace);

                finishedPayload.success = false;
                finishedPayload.reason = ex.Message;
            }

            return finishedPayload;
        }

        /// <summary>
        /// Connected when a session reaches the clock; an error reports disconnected with inError.
        /// </summary>
        public async Task<ReportMachineStatusPayload> ReporMachineConnectionAsync(SocketIO socket)
        {
            var response = new ReportMachineStatusPayload()
            {
                id = _machine.MachineId,
                connected = false,
            };
            try
            {
                var session = await _innerRepCommunicator.GetSessionQueued();
                // A null session without an exception also reports disconnected, but leaves
                // inError unset.
                response.connected = session is not null;
            }
            catch (Exception ex)
            {
                response.inError = true;
                _logger.LogError($"[{nameof(InnerRepLegacyExecutor)}] Houve um erro ao recuperar sessão do equipamento {{id}}", _machine.MachineId);
                _logger.AppDebug(ex.Message);
            }

            return response;
        }
    }
}
