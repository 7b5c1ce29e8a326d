/*
 * Turns commands received over a Socket.IO connection into calls on an IdClassFacial communicator
 * and wraps each outcome in a CmdFinishedPayload for the server. Setup stores the Machine and
 * hands its host, port, user and password to the communicator. Every later device call depends on
 * that configuration, and the connection report also reads the stored machine's id.
 * ExecuteCommandAsync switches on command.type, deserializes command.data into that case's input
 * model, calls the communicator and maps the device response field by field into the output model.
 * Device and parsing errors become a failed payload with a reason; only a null command is thrown.
 */
using PSWCore;
using PSWData.Entity.Models;
using ZenneLia.Communicators.IdClassFacial;
using ZenneLia.Communicators.IdClassFacial.Interfaces;
using ZenneLia.Communicators.IdClassFacial.Request;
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
using CommandTypes = ZenneLia.Utils.Constants.CommandType;

namespace ZenneLia.Executors
{
    /// <summary>
    /// Runs server commands on an ID_CLASS_FACIAL clock through the IdClassFacial communicator;
    /// Setup must run before ReporMachineConnectionAsync.
    /// </summary>
    public class IdClassFacialExecutor : IExecutor
    {
        /// <summary>
        /// Set once per instance in the constructor and exposed through UniqueId, so two executors
        /// created for the same machine still have distinct ids.
        /// </summary>
        private readonly Guid _uniqueId;
        private readonly ILogger<IdClassFacialExecutor> _logger;
        /// <summary>
        /// This is the single channel to the clock for every command and for the connection report;
        /// it receives its host and credentials only through Setup.
        /// </summary>
        private readonly IIdClassFacialCommunicator _idClassFacialCommunicator;

        /// <summary>
        /// Null until Setup runs. The status case reads its name through ?. for logging, so that
        /// path tolerates null; the connection report dereferences it with !.
        /// </summary>
        private Machine? _machine;

        public IdClassFacialExecutor(ILogger<IdClassFacialExecutor> logger, IIdClassFacialCommunicator idClassFacialCommunicator)
        {
            _uniqueId = Guid.NewGuid();
            _logger = logger;
            _idClassFacialCommunicator = idClassFacialCommunicator;
        }

        /// <summary>
        /// Read-only; it returns the Guid drawn at construction, which never changes for the life
        /// of the executor.
        /// </summary>
        public Guid UniqueId
        {
            get { return _uniqueId; }
        }

        /// <summary>
        /// Keeps the machine and passes its connection data to the communicator, as
        /// IdClassFacialScraper does.
        /// </summary>
        public void Setup(Machine machine)
        {
            _machine = machine;

            // A null host, user or password is sent as an empty string rather than null, and the
            // port is passed as the text of its ToString().
            var settings = new IdClassFacialCommunicatorSettings()
            {
                Host = machine.Host ?? "",
                Port = machine.Port.ToString(),
                User = machine.Username ?? "",
                Password = machine.Password ?? "",
            };

            // Every later device call made by this executor goes through the communicator
            // configured here. Calling Setup again replaces _machine and passes the new settings
            // to the same communicator.
            _idClassFacialCommunicator.Setup(settings);
        }

        /// <summary>
        /// Any exception inside the switch becomes success = false with the message as reason. An
        /// unknown command type matches no case and returns with success left at its default.
        /// </summary>
        public async Task<CmdFinishedPayload> ExecuteCommandAsync(SocketIO socket, CommandInput command)
        {
            // command?.id keeps this log line from throwing, so the entry is written even for a
            // null command that the next check rejects.
            _logger.AppDebug($"[{nameof(IdClassFacialExecutor)}] Iniciando execução do comando " + command?.id);
            if (command == null)
            {
                // Thrown before the try block, so a null command reaches the caller as an
                // exception rather than as a failed payload.
                throw new Exception("Comando inválido");
            }

            // Echoes the command's identifying fields so the server can match the reply; success
            // and reason are written only by the cases and by the catch block.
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
                // is rethrown at the await and handled by the catch below.
                switch (command.type)
                {
                    #region Employee
                    case CommandTypes.GET_MACHINE_EMPLOYEES:

                        await Task.Run(async () =>
                        {
                            // If command.data yields no input, ?. and ?? fall back to
                            // retrieveTemplates = false.
                            var inputData = ((object)command.data).TryDeserialize<CmdGetMachineEmployeesInput>();

                            var employeesResponse = await _idClassFacialCommunicator.GetEmployeesAsync(inputData?.retrieveTemplates ?? false);

                            finishedPayload.success = true;
                            // count is copied from the device response, not computed from the
                            // list. Each device user maps one to one onto MachineEmployee,
                            // including cpf, face, image and image_timestamp.
                            finishedPayload.data = new CmdGetMachineEmployeesOutputData()
                            {
                                count = employeesResponse.count,
                                employees = employeesResponse.users.Select(x => new MachineEmployee
                                {
                                    pis = x.pis,
                                    cpf = x.cpf,
                                    name = x.name,
                                    rfid = x.rfid,
                                    bars = x.bars,
                                    code = x.code,
                                    password = x.password,
                                    admin = x.admin,
                                    face = x.face,
                                    image_timestamp = x.image_timestamp,
                                    image = x.image,
                                }).ToList()
                            };
                        });

                        break;

                    case CommandTypes.SEND_MACHINE_EMPLOYEE:

                        await Task.Run(async () =>
                        {
                            // The clock has no sync: employees it already holds (by lastPis, else
                            // pis) are updated, with a changed PIS as new_pis; the others are added.
                            var inputData = ((object)command.data).TryDeserialize<CmdAddMachineEmployeeInput>();
                            // DistinctBy keeps the first entry for each pis and drops later ones;
                            // entries whose pis is null also collapse into one. Example: entries
                            // with pis 10, 20, 10 leave 10 and 20.
                            var employees = inputData.employees.DistinctBy(x => x.pis).ToList();

                            // A single lookup covers the whole batch. The key is lastPis when set,
                            // else pis, and a null key becomes 0 through GetValueOrDefault.
                            var onMachine = await _idClassFacialCommunicator.GetEmployeesByIdentifierAsync(
                                employees.Select(x => (x.lastPis ?? x.pis).GetValueOrDefault()).ToList(), false);
                            // Both filters below test the same key against this set with opposite
                            // conditions, so each employee goes to exactly one of the add and
                            // update lists.
                            var pisOnMachine = onMachine.users.Select(x => x.pis).ToHashSet();

                            // New employees are sent under their current pis; lastPis is not used
                            // beyond the filter. Missing values fall back to their type's default
                            // or to empty strings, and image is passed as given.
                            var employeesToAdd = employees
                                .Where(x => !pisOnMachine.Contains((x.lastPis ?? x.pis).GetValueOrDefault()))
                                .Select(x => new EmployeeToAdd()
                                {
                                    pis = x.pis.GetValueOrDefault(),
                                    cpf = x.cpf.GetValueOrDefault(),
                                    name = x.name ?? "",
                                    rfid = x.rfid.GetValueOrDefault(),
                                    bars = x.bars ?? "",
                                    code = x.code.GetValueOrDefault(),
                                    password = x.password ?? "",
                                    admin = x.admin.GetValueOrDefault(),
                                    image = x.image,
                                }).ToList();

                            // pis names the record already on the clock, and new_pis carries a
                            // change. Example: lastPis 100, pis 200, with 100 found on the clock,
                            // gives pis 100 and new_pis 200; lastPis null or equal to pis gives
                            // new_pis null.
                            var employeesToUpdate = employees
                                .Where(x => pisOnMachine.Contains((x.lastPis ?? x.pis).GetValueOrDefault()))
                                .Select(x => new EmployeeToUpdate()
                                {
                                    pis = (x.lastPis ?? x.pis).GetValueOrDefault(),
                                    new_pis = x.lastPis is not null && x.lastPis != x.pis ? x.pis : null,
                                    cpf = x.cpf.GetValueOrDefault(),
                                    name = x.name ?? "",
                                    rfid = x.rfid.GetValueOrDefault(),
                                    bars = x.bars ?? "",
                                    code = x.code.GetValueOrDefault(),
                                    password = x.password ?? "",
                                    admin = x.admin.GetValueOrDefault(),
                                    image = x.image,
                                }).ToList();

                            // Adds are sent before updates, and an empty list sends no request. If
                            // the add call throws, the update is not attempted and the catch
                            // reports failure.
                            if (employeesToAdd.Count > 0)
                            {
                                await _idClassFacialCommunicator.AddMachineEmployeeAsync(new AddEmployeeRequest() { users = employeesToAdd });
                            }

                            if (employeesToUpdate.Count > 0)
                            {
                                await _idClassFacialCommunicator.UpdateMachineEmployeeAsync(new UpdateEmployeeRequest() { users = employeesToUpdate });
                            }

                            finishedPayload.success = true;
                        });

                        break;

                    // Reports success without contacting the device: this family holds faces, not templates.
                    case CommandTypes.REMOVE_MACHINE_EMPLOYEES_BIOMETRICS:

                        finishedPayload.success = true;

                        break;

                    case CommandTypes.REMOVE_MACHINE_EMPLOYEES_FACES:

                        await Task.Run(async () =>
                        {
                            // The images of the employees on the clock that hold a face are removed
                            // by cpf; unknown PIS values are ignored.
                            var inputData = ((object)command.data).TryDeserialize<CmdRemoveMachineEmployeeInput>();

                            // Distinct removes repeated PIS values before one lookup, and only
                            // employees the clock returns are touched.
                            var onMachine = await _idClassFacialCommunicator.GetEmployeesByIdentifierAsync(inputData.employees.Distinct().ToList(), false);

                            // Images are removed one call at a time, in the order returned. If a
                            // call throws, the remaining ones are skipped, no rollback is
                            // attempted, and the payload reports failure.
                            foreach (var employee in onMachine.users.Where(x => x.face))
                            {
                                await _idClassFacialCommunicator.RemoveMachineEmployeeImageAsync(employee.cpf);
                            }

                            finishedPayload.success = true;
                        });

                        break;

                    case CommandTypes.REMOVE_MACHINE_EMPLOYEE:

                        await Task.Run(async () =>
                        {
                            // No lookup is made first: the deduplicated PIS list goes to the
                            // device in one request, and how unknown values are handled is left to
                            // the communicator.
                            var inputData = ((object)command.data).TryDeserialize<CmdRemoveMachineEmployeeInput>();

                            await _idClassFacialCommunicator.RemoveMachineEmployeeAsync(new RemoveEmployeeRequest()
                            {
                                users = inputData.employees.Distinct().ToList()
                            });

                            finishedPayload.success = true;
                        });

                        break;
                    #endregion

                    #region Machine

                    case CommandTypes.GET_MACHINE_STATUS:

                        await Task.Run(async () =>
                        {
                            // Read before the login attempt so the catch below can consult the
                            // logs flag; a missing input counts as logs = false.
                            var commandData = ((object)command.data).TryDeserialize<CmdGetMachineStatusInputData>();

                            // Login errors are caught here and do not reach the outer catch, so
                            // the reply still carries status data with connected = false.
                            string? session = null;
                            try
                            {
                                session = await _idClassFacialCommunicator.GetSessionAsync();
                            }
                            catch (Exception ex)
                            {
                                // With logs requested, success stays true so the reply with the
                                // collector logs still reaches the server.
                                finishedPayload.success = (commandData?.logs ?? false);

                                _logger.LogError($"[{nameof(IdClassFacialExecutor)}] Erro ao logar no equipamento {{machine}}", _machine?.MachineName);
                                _logger.LogError(ex.StackTrace);
                            }

                            // Outcomes: a session obtained gives success true; a login that threw
                            // with logs requested gives true; a login that threw without logs
                            // gives false. A null session returned without an exception leaves
                            // success as it was.
                            if (session != null)
                            {
                                finishedPayload.success = true;
                            }

                            // collectorStatus is the fixed text "CONNECTED" in every outcome; only
                            // connected follows the session result.
                            var responseData = new CmdGetMachineStatusOutputData()
                            {
                                connected = session is not null,
                                collectorVersion = Constant.VERSION,
                                collectorStatus = "CONNECTED",
                            };

                            if (commandData?.logs ?? false)
                            {
                                // Builds three labelled sections, each separated by
                                // Environment.NewLine: the scraper and sender flags from
                                // Configuration.Worker shown as Ativo or Inativo, then the text
                                // returned by LogsAsString(3).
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
                            // A single device call supplies every field below.
                            var machineInfo = await _idClassFacialCommunicator.GetMachineInformationAsync();

                            finishedPayload.success = true;
                            // number_of_faces arrives as text and goes through int.Parse. A
                            // non-numeric or empty value throws, and the outer catch turns that
                            // into success = false even though success was just set true.
                            finishedPayload.data = new CmdGetMachineInfoOutputData()
                            {
                                uptime = machineInfo.uptime,
                                user_count = machineInfo.user_count,
                                template_count = machineInfo.template_count,
                                number_of_faces = int.Parse(machineInfo.number_of_faces),
                                ticks = machineInfo.ticks,
                                cuts = machineInfo.cuts,
                                coil_paper = machineInfo.coil_paper,
                                total_paper = machineInfo.total_paper,
                                memory = machineInfo.memory,
                                used_mrp = machineInfo.used_mrp,
                                last_nsr = machineInfo.last_nsr,
                                paper_ok = machineInfo.paper_ok,
                            };
                        });

                        break;

                    case CommandTypes.GET_MACHINE_HARDWARE_INFORMATION:

                        await Task.Run(async () =>
                        {
                            var hardwareInformation = await _idClassFacialCommunicator.GetMachineHardwareInformationAsync();

                            finishedPayload.success = true;
                            // The firmware and MRP versions are turned into strings with
                            // ToString(); mac and serial number are copied unchanged.
                            finishedPayload.data = new CmdGetMachineHardwareInfoOutputData()
                            {
                                mac = hardwareInformation.mac,
                                nSerie = hardwareInformation.nSerie,
                                versionFW = hardwareInformation.versionFW.ToString(),
                                versionMRP = hardwareInformation.versionMRP.ToString(),
                            };
                        });

                        break;

                    case CommandTypes.GET_MACHINE_DATETIME:

                        await Task.Run(async () =>
                        {
                            // processingTime is the round-trip time of the read, in milliseconds.
                            var start = Environment.TickCount;

                            var datetimeResponse = await _idClassFacialCommunicator.GetMachineDatetimeAsync();

                            // Example: start 5000 and end 5230 give a processingTime of 230.
                            var end = Environment.TickCount;

                            finishedPayload.success = true;
                            // Each date part and the timezone are copied unchanged from the device
                            // response.
                            finishedPayload.data = new CmdGetMachineDatetimeOutputData()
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
                                processingTime = end - start,
                                machineTimezone = datetimeResponse.timezone
                            };
                        });

                        break;

                    case CommandTypes.UPDATE_MACHINE_DATETIME:

                        await Task.Run(async () =>
                        {
                            // The communicator sends its own local time and returns what it sent.
                            var datetimeResponse = await _idClassFacialCommunicator.UpdateMachineDatetimeAsync();

                            finishedPayload.success = true;
                            // The six fields echo the response, so the server learns the time that
                            // was written.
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
                            var machineDstResponse = await _idClassFacialCommunicator.GetMachineDstAsync();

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

                            // start and end are copied straight from the input; the reply reports
                            // the dates the device returned, not the ones requested.
                            var machineDstResponse = await _idClassFacialCommunicator.UpdateMachineDstAsync(new UpdateMachineDstRequest()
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

                            // Server names map to device names: documentationType to tipo_doc,
                            // nationalIdentity to cpf_cnpj, and userIdentifier to cpf. name,
                            // address and cei keep their names.
                            var employerResponse = await _idClassFacialCommunicator.UpdateEmployerAsync(new UpdateEmployerRequest()
                            {
                                company = new EmployerCompany()
                                {
                                    name = inputData.name,
                                    address = inputData.address,
                                    tipo_doc = inputData.documentationType,
                                    cpf_cnpj = inputData.nationalIdentity,
                                    cei = inputData.cei,
                                    cpf = inputData.userIdentifier,
                                }
                            });

                            finishedPayload.success = true;
                            // Maps the device's company back onto the server's names. A null
                            // address becomes an empty string, while the other fields pass through
                            // as they are.
                            finishedPayload.data = new CmdUpdateEmployerOutputData()
                            {
                                name = employerResponse.company.name,
                                address = employerResponse.company.address ?? "",
                                documentationType = employerResponse.company.tipo_doc,
                                nationalIdentity = employerResponse.company.cpf_cnpj,
                                cei = employerResponse.company.cei,
                                userIdentifier = employerResponse.company.cpf,
                            };
                        });

                        break;

                    #endregion
                }

                // Reached only when the switch ends without an exception, which includes a command
                // type with no case.
                _logger.LogInformation($"[{nameof(IdClassFacialExecutor)}] Comando {command.type} ({command.id}) executado");
            }
            catch (Exception ex)
            {
                // The message, inner message and stack trace go to three separate debug entries.
                _logger.AppDebug($"[{nameof(IdClassFacialExecutor)}] Erro ao executar comando {command.type} ({command.id}). Error: " + ex.Message);
                _logger.AppDebug($"[{nameof(IdClassFacialExecutor)}] Erro ao executar comando {command.type} ({command.id}). Inner Error: " + ex.InnerException?.Message);
                _logger.AppDebug($"[{nameof(IdClassFacialExecutor)}] Erro ao executar comando {command.type} ({command.id}). Stack Trace: " + ex.StackTrace);

                // Overrides any success = true set before the failure, for example when the add
                // request succeeded and the update then threw.
                finishedPayload.success = false;
                finishedPayload.reason = ex.Message;
            }

            return finishedPayload;
        }

        /// <summary>
        /// Reports connected when a session can be had; an exception reports disconnected with
        /// inError = true.
        /// </summary>
        public async Task<ReportMachineStatusPayload> ReporMachineConnectionAsync(SocketIO socket)
        {
            // The id is read outside the try, so without Setup the null-forgiving _machine! throws
            // to the caller instead of yielding inError.
            var response = new ReportMachineStatusPayload()
            {
                id = _machine!.MachineId,
                connected = false,
            };
            try
            {
                var session = await _idClassFacialCommunicator.GetSessionAsync();

                // A null session with no exception reports disconnected and leaves inError unset.
                response.connected = session is not null;
            }
            catch (Exception ex)
            {
                response.inError = true;
                // Only the exception message reaches the debug log here; the stack trace is not
                // written.
                _logger.LogError($"[{nameof(IdClassFacialExecutor)}] Houve um erro ao recuperar sessão do equipamento {{id}}", _machine.MachineId);
                _logger.AppDebug(ex.Message);
            }

            return response;
        }
    }
}
