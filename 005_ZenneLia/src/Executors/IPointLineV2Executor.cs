/*
 * Runs server commands against a device through IIPointLineV2Communicator, whose queued calls do
 * the device work. Setup must come first: it stores the Machine and passes host, port, password
 * and user identifier to the communicator, and later code reads _machine for logs and reports.
 * ExecuteCommandAsync copies the command's identity into a CmdFinishedPayload and switches on
 * command.type. Each case deserializes command.data into the input type it expects and maps the
 * communicator's answer into output data. Any exception inside that switch becomes success false
 * with the message as reason. ReporMachineConnectionAsync asks whether the device is connected and
 * sets inError when that check throws.
 */
using Microsoft.Extensions.Logging;
using PSWCore;
using PSWData.Entity.Models;
using ZenneLia.Executors.Interfaces;
using ZenneLia.Utils.Constants;
using ZenneLia.Utils.Configurations;
using ZenneLia.Socket.Input;
using ZenneLia.Utils;
using ZenneLia.Utils.ExtensionMethods;
using ZenneLia.Communicators.IPointLineV2.Interfaces;
using SocketIOClient;
using ZenneLia.Socket.Output;
using ZenneLia.Communicators.IPointLineV2;
using ZenneLia.Communicators.IPointLineV2.Response;
using ZenneLia.Communicators.IPointLineV2.Request;

namespace ZenneLia.Executors
{
    /// <summary>
    /// ExecutorFactory resolves this class for the I_POINT_LINE_V2 model and calls Setup before
    /// handing it out.
    /// </summary>
    public class IPointLineV2Executor : IExecutor
    {
        /// <summary>
        /// Created once in the constructor, so it stays the same for the whole life of the
        /// instance.
        /// </summary>
        private readonly Guid _uniqueId;
        private readonly ILogger<IPointLineV2Executor> _logger;
        private readonly IIPointLineV2Communicator _pointLineCommunicator;
        /// <summary>
        /// Null until Setup runs. The status-error log and ReporMachineConnectionAsync dereference
        /// it, so calling them before Setup throws NullReferenceException.
        /// </summary>
        private Machine _machine = null!;

        public IPointLineV2Executor(ILogger<IPointLineV2Executor> logger, IIPointLineV2Communicator pointLineCommunicator)
        {
            _uniqueId = Guid.NewGuid();
            _logger = logger;
            _pointLineCommunicator = pointLineCommunicator;
        }

        /// <summary>
        /// Identificador único que será utilizado como ID no Reporter
        /// </summary>
        public Guid UniqueId
        {
            get { return _uniqueId; }
        }

        /// <summary>
        /// Configura host e credenciais para conexão com o equipamento
        /// </summary>
        public void Setup(Machine machine)
        {
            _machine = machine;

            // Null Host, Password and UserIdentifier become empty strings; the port is passed on
            // as text.
            IPointLineV2CommunicatorSettings settings = new()
            {
                Host = machine.Host ?? "",
                Port = machine.Port.ToString(),
                Password = machine.Password ?? "",
                Cpf = machine.UserIdentifier ?? "",
            };

            _pointLineCommunicator.Setup(settings);
        }


        /// <summary>
        /// Executa comando recebido
        /// </summary>
        public async Task<CmdFinishedPayload> ExecuteCommandAsync(SocketIOClient.SocketIO socket, CommandInput command)
        {
            // Uses command?.id because the log runs before the null check below.
            _logger.AppDebug($"[{nameof(IPointLineV2Executor)}] Iniciando execução do comando {command?.id}");

            // This throw is outside the try, so a null command reaches the caller as an exception
            // instead of a failed payload.
            if (command == null)
            {
                throw new Exception("Comando inválido");
            }

            // The reply echoes id, machineId, origin, type and trace so the server can match it to
            // its command.
            var finishedPayload = new CmdFinishedPayload
            {
                id = command.id,
                machineId = command.machineId,
                origin = command.origin,
                type = command.type,
                trace = command.trace,
            };

            // Wraps the whole switch, so any case's exception is turned into a failure payload
            // instead of escaping.
            try
            {
                // A type with no case here leaves the payload with only the copied fields, and it
                // still reaches the "executado" log.
                switch (command.type)
                {
                    case CommandType.GET_MACHINE_EMPLOYEES:
                        // Each case's body runs inside Task.Run. Awaiting it rethrows the body's
                        // exception into the catch below.
                        await Task.Run(async () =>
                        {
                            EmployeeResponse employeeList = await _pointLineCommunicator.GetEmployeesQueued();
                            var outputData = new CmdGetMachineEmployeesOutputData
                            {
                                count = employeeList.Count,
                                employees = employeeList.Employees.Select(x =>
                                {
                                    MachineEmployee employee;

                                    try
                                    {
                                        employee = new MachineEmployee
                                        {
                                            pis = string.IsNullOrEmpty(x.Pis) ? 0 : long.Parse(x.Pis),
                                            name = x.Name ?? "",
                                            rfid = string.IsNullOrEmpty(x.Rfid) ? 0 : long.Parse(x.Rfid),
                                            bars = x.Rfid,
                                            code = x.Code ?? default(long),
                                            password = x.Password?.ToString(),
                                            admin = x.Admin ?? default(bool)
                                        };
                                    }
                                    catch (Exception)
                                    {
                                        // Logs the raw fields of the employee that failed and
                                        // rethrows, so one bad entry fails the whole command.
                                        // ToList forces the mapping to run here, inside this
                                        // Task.Run.
                                        _logger.AppDebug($"[{nameof(IPointLineV2Executor)}] Erro ao parsear employee:");
                                        _logger.AppDebug("=> " + x.Name);
                                        _logger.AppDebug("=> " + x.Pis);
                                        _logger.AppDebug("=> " + x.Rfid);
                                        _logger.AppDebug("=> " + x.Code);
                                        _logger.AppDebug("=> " + x.Password);
                                        _logger.AppDebug("=> " + x.Admin);

                                        throw;
                                    }

                                    return employee;
                                }).ToList()
                            };

                            // Set only after every employee has been mapped.
                            finishedPayload.success = true;
                            finishedPayload.data = outputData;
                        });

                        break;

                    case CommandType.SEND_MACHINE_EMPLOYEE:
                        await Task.Run(async () =>
                        {
                            var input = ((object)command.data).TryDeserialize<CmdAddMachineEmployeeInput>();

                            // Keeps the first employee for each pis. Entries whose pis is null
                            // count as one key, so only the first of them stays.
                            var ms1 = input.employees.DistinctBy(x => x.pis).ToList();

                            var employeesToSend = new List<EmployeeToAdd>
                            {
                            };

                            // Missing pis and code become "0"; missing name, bars and password
                            // become empty; missing admin becomes false.
                            employeesToSend = ms1.Select((employee) =>
                            {
                                return new EmployeeToAdd
                                {
                                    Name = employee.name ?? "",
                                    Pis = employee.pis.GetValueOrDefault().ToString(),
                                    Bars = (employee.bars ?? "").ToString(),
                                    Code = employee.code.GetValueOrDefault().ToString(),
                                    Password = (employee.password ?? "").ToString(),
                                    Admin = employee.admin.GetValueOrDefault()
                                };
                            }).ToList();

                            var syncEmployeesResponse = new SyncEmployeeRequest
                            {
                                Employees = employeesToSend
                            };

                            // The whole deduplicated list goes to the device in a single request.
                            await _pointLineCommunicator.SyncMachineEmployeeQueued(syncEmployeesResponse);

                            finishedPayload.success = true;
                        });
                        break;

                    case CommandType.REMOVE_MACHINE_EMPLOYEES_BIOMETRICS:
                        // Both removal types report success without contacting the device.
                        finishedPayload.success = true;
                        break;

                    case CommandType.REMOVE_MACHINE_EMPLOYEES_FACES:
                        finishedPayload.success = true;
                        break;

                    case CommandType.REMOVE_MACHINE_EMPLOYEE:
                        await Task.Run(async () =>
                        {
                            var input = ((object)command.data).TryDeserialize<CmdRemoveMachineEmployeeInput>();

                            // Remover possíveis índices duplicados
                            var mapped = input.employees
                                .Distinct()
                                .Select(x => x.ToString())
                                .ToList();

                            var request = new RemoveEmployeeRequest
                            {
                                Employees = mapped!
                            };

                            await _pointLineCommunicator.RemoveMachineEmployeeQueued(request);
                            finishedPayload.success = true;
                        });
                        break;

                    case CommandType.GET_MACHINE_STATUS:
                        await Task.Run(async () =>
                        {
                            // With no data, or without logs, commandData?.logs is treated as
                            // false.
                            var commandData = ((object)command.data).TryDeserialize<CmdGetMachineStatusInputData>();

                            // Stays false when the connection check throws, and that false value
                            // is what gets reported.
                            bool connected = false;

                            try
                            {
                                connected = await _pointLineCommunicator.IsConnectedQueued();

                                finishedPayload.success = true;
                            }
                            catch (Exception ex)
                            {
                                // When logs were requested, success stays true even though the
                                // device check failed, so the logs still go back. Otherwise the
                                // failure is reported as false. In both cases the output data
                                // below is still built.
                                finishedPayload.success = ((commandData?.logs ?? false)) ? true : false;

                                _logger.LogError($"[{nameof(IPointLineV2Executor)}] Erro ao verificar status do equipamento {{machine}}", _machine.MachineName);
                                _logger.LogError(ex.StackTrace!);
                            }

                            var outputData = new CmdGetMachineStatusOutputData
                            {
                                connected = connected,
                                collectorVersion = Constant.VERSION,
                                collectorStatus = "CONNECTED",
                            };

                            if (commandData?.logs == true)
                            {
                                // Adds the scraper and sender switches from Configuration.Worker
                                // and the logger's LogsAsString(3) text, one item per line.
                                outputData.collectorLogs = $"Scraper: { (Configuration.Worker.MachineScraperActive ? "Ativo" : "Inativo") }{Environment.NewLine}Sender: { (Configuration.Worker.MachineSenderActive ? "Ativo" : "Inativo") }{Environment.NewLine}Logs do Coletor: {Environment.NewLine}{_logger.LogsAsString(3)}";
                            }

                            finishedPayload.data = outputData;
                        });
                        break;

                    case CommandType.GET_MACHINE_INFORMATION:
                        // These three types throw at once; the catch below turns that into success
                        // false, with the message naming the command type.
                        throw new Exception(
                                    $"Comando {CommandType.GET_MACHINE_INFORMATION} não disponível para o equipamento"
                                );
                    case CommandType.GET_MACHINE_HARDWARE_INFORMATION:
                        throw new Exception(
                                    $"Comando {CommandType.GET_MACHINE_HARDWARE_INFORMATION} não disponível para o equipamento"
                                );

                    case CommandType.GET_MACHINE_DATETIME:
                        throw new Exception(
                                    $"Comando {CommandType.GET_MACHINE_DATETIME} não disponível para o equipamento"
                                );

                    case CommandType.UPDATE_MACHINE_DATETIME:
                        await Task.Run(async () =>
                        {
                            MachineDatetimeResponse machineDatetimeData = await _pointLineCommunicator.UpdateMachineDatetimeQueued();

                            // Splits the DateTime that the communicator returns into fields; none
                            // of them come from command data.
                            var outputData = new CmdUpdateMachineDatetimeOutputData
                            {
                                day = machineDatetimeData.DateTime.Day,
                                month = machineDatetimeData.DateTime.Month,
                                year = machineDatetimeData.DateTime.Year,
                                hour = machineDatetimeData.DateTime.Hour,
                                minute = machineDatetimeData.DateTime.Minute,
                                second = machineDatetimeData.DateTime.Second,
                            };

                            finishedPayload.success = true;
                            finishedPayload.data = outputData;
                        });
                        break;

                    case CommandType.GET_MACHINE_DST:
                        await Task.Run(async () =>
                        {
                            MachineDstResponse machineDstData = await _pointLineCommunicator.GetMachineDstQueued();

                            // A null start or end in the response gives all-zero fields instead of
                            // throwing.
                            var start = new SplittedMachineDatetime
                            {
                                day = machineDstData.StartDateTime?.Day ?? 0,
                                month = machineDstData.StartDateTime?.Month ?? 0,
                                year = machineDstData.StartDateTime?.Year ?? 0,
                                hour = machineDstData.StartDateTime?.Hour ?? 0,
                                minute = machineDstData.StartDateTime?.Minute ?? 0,
                                second = machineDstData.StartDateTime?.Second ?? 0
                            };

                            var end = new SplittedMachineDatetime
                            {
                                day = machineDstData.EndDateTime?.Day ?? 0,
                                month = machineDstData.EndDateTime?.Month ?? 0,
                                year = machineDstData.EndDateTime?.Year ?? 0,
                                hour = machineDstData.EndDateTime?.Hour ?? 0,
                                minute = machineDstData.EndDateTime?.Minute ?? 0,
                                second = machineDstData.EndDateTime?.Second ?? 0
                            };

                            var outputData = new CmdGetMachineDstOutputData
                            {
                                start = start,
                                end = end,
                            };
                            finishedPayload.success = true;
                            finishedPayload.data = outputData;
                        });
                        break;

                    case CommandType.UPDATE_MACHINE_DST:
                        await Task.Run(async () =>
                        {
                            var inputData = ((object)command.data).TryDeserialize<CmdUpdateMachineDstInput>();

                            // The requested start and end are passed on as given. The reply is
                            // built from the communicator's response, not from this input.
                            var updateMachineDstRequest = new UpdateMachineDstRequest
                            {
                                StartDateTime = inputData.start,
                                EndDateTime = inputData.end
                            };

                            MachineDstResponse machineDstData = await _pointLineCommunicator.UpdateMachineDstQueued(updateMachineDstRequest);

                            var start = new SplittedMachineDatetime
                            {
                                day = machineDstData.StartDateTime?.Day ?? 0,
                                month = machineDstData.StartDateTime?.Month ?? 0,
                                year = machineDstData.StartDateTime?.Year ?? 0,
                                hour = machineDstData.StartDateTime?.Hour ?? 0,
                                minute = machineDstData.StartDateTime?.Minute ?? 0,
                                second = machineDstData.StartDateTime?.Second ?? 0
                            };

                            var end = new SplittedMachineDatetime
                            {
                                day = machineDstData.EndDateTime?.Day ?? 0,
                                month = machineDstData.EndDateTime?.Month ?? 0,
                                year = machineDstData.EndDateTime?.Year ?? 0,
                                hour = machineDstData.EndDateTime?.Hour ?? 0,
                                minute = machineDstData.EndDateTime?.Minute ?? 0,
                                second = machineDstData.EndDateTime?.Second ?? 0
                            };

                            var outputData = new CmdGetMachineDstOutputData
                            {
                                start = start,
                                end = end,
                            };
                            finishedPayload.success = true;
                            finishedPayload.data = outputData;
                        });
                        break;

                    case CommandType.UPDATE_MACHINE_EMPLOYER:
                        await Task.Run(async () =>
                        {
                            var inputData = ((object)command.data).TryDeserialize<CmdUpdateEmployerInputData>();

                            // The requested values go to the device, and the output below is built
                            // from the employer the communicator returns.
                            var employerRequest = new UpdateEmployerRequest
                            {
                                Name = inputData.name,
                                Address = inputData.address,
                                DocumentationType = inputData.documentationType,
                                NationalIdentity = inputData.nationalIdentity,
                                Cei = (long)inputData.cei,
                            };

                            EmployerResponse employer = await _pointLineCommunicator.UpdateEmployerQueued(employerRequest);

                            var outputData = new CmdUpdateEmployerOutputData
                            {
                                name = employer.Name,
                                address = employer.Address ?? "",
                                documentationType = employer.DocumentationType,
                                nationalIdentity = employer.NationalIdentity,
                                cei = employer.Cei ?? default(long),
                            };

                            finishedPayload.success = true;
                            finishedPayload.data = outputData;
                        });
                        break;
                }

                // Reached for every type that didn't throw, including those with no case.
                _logger.LogInformation($"[{nameof(IPointLineV2Executor)}] Comando {command.type} ({command.id}) executado");
            }
            catch (Exception e)
            {
                // Message, inner message and stack trace are logged at debug level only; the
                // server receives just e.Message.
                _logger.AppDebug($"[{nameof(IPointLineV2Executor)}] Erro ao executar comando {command.type} ({command.id}). Error: {e.Message}");
                _logger.AppDebug($"[{nameof(IPointLineV2Executor)}] Erro ao executar comando {command.type} ({command.id}). Inner Error: {e.InnerException?.Message}");
                _logger.AppDebug($"[{nameof(IPointLineV2Executor)}] Erro ao executar comando {command.type} ({command.id}). Stack Trace: {e.StackTrace}");

                finishedPayload.success = false;
                finishedPayload.reason = e.Message;
            }

            // Always returns the payload once the command is non-null, whether or not its case
            // succeeded.
            return finishedPayload;
        }

        /// <summary>
        /// Avisa o server se a máquina esta conectada
        /// </summary>
        public async Task<ReportMachineStatusPayload> ReporMachineConnectionAsync(SocketIO socket)
        {
            // Starts as not connected. MachineId is read outside the try, so this line needs Setup
            // to have run.
            ReportMachineStatusPayload response = new() { id = _machine.MachineId, connected = false };

            try
            {
                response.connected = await _pointLineCommunicator.IsConnectedQueued();
            }
            catch (Exception e)
            {
                // connected stays false and inError marks that the check itself failed; the
                // exception message is logged only at debug level.
                response.inError = true;
                _logger.LogError($"[{nameof(IPointLineV2Executor)}] Houve um erro ao recuperar sessão do equipamento {{id}}",
                    _machine.MachineId);
                _logger.AppDebug(e.Message);
            }

            return response;
        }
    }
}
