/*
 * Runs one command against a device through one of three SDK classes and prints the result for a
 * calling process to read from standard output. Main reads flag/value pairs and checks that the
 * connection data and a command name are present. It then picks a class by -mode: legacy, v4, or
 * the newer class for any other value. It sets the port and the connection parameters, then hands
 * the object to RunLegacyCommand, RunCommandV4 or RunCommandV5, which call one helper per command.
 * Helpers throw on any failure; Main catches the exception and prints it between error markers,
 * otherwise the helper's string is printed between response markers. The v4 overloads key
 * employees by PIS, the current ones by CPF, and legacy mode offers only read commands.
 */
using Sdk_Inner_Rep;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace MiraVex
{
    /// <summary>
    /// Holds only static members and keeps no state between calls; each helper works solely on the
    /// SDK object that Main configured and passes down.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Parses the arguments, validates them, configures one SDK object and runs a single
        /// command. Every failure, including parse errors, ends in the catch at the bottom, so the
        /// method always returns normally and the outcome is known only by which output markers
        /// appear.
        /// </summary>
        static void Main(string[] args)
        {
            // An empty string means the option was not given; the validation below compares each
            // of these against String.Empty.
            string enderecoIp = "";
            string portaTcp = "";
            string senhaEquipamento = "";
            string cpfInstalador = "";
            string commandName = "";
            string commandData = "";
            // Any value other than "legacy" or "v4" selects the InnerRepPlus_V5 path, including
            // this default and a misspelled mode.
            string mode = "current";
            // Holds the previous token while it waits for its value; each recognised flag clears
            // it after taking exactly one token.
            string lastKey = "";

            // A recognised flag takes the very next token as its value, whatever it looks like.
            // For the tokens -ht -pt 10, enderecoIp becomes "-pt" and 10 is left pending as a key,
            // so portaTcp stays empty. A flag given twice keeps its last value, and a flag at the
            // end with no value is dropped.
            foreach (string item in args)
            {
                switch (lastKey)
                {
                    case "-ht":
                        enderecoIp = item;
                        lastKey = "";
                        break;
                    case "-pt":
                        portaTcp = item;
                        lastKey = "";
                        break;
                    case "-ps":
                        senhaEquipamento = item;
                        lastKey = "";
                        break;
                    case "-ci":
                        cpfInstalador = item;
                        lastKey = "";
                        break;
                    case "-cn":
                        commandName = item;
                        lastKey = "";
                        break;
                    case "-cd":
                        commandData = item;
                        lastKey = "";
                        break;
                    case "-mode":
                        mode = item;
                        lastKey = "";
                        break;
                    // Unrecognised tokens, and values with no flag before them, only become the
                    // pending key, so a stray word does not swallow the flag that follows it.
                    default:
                        lastKey = item;
                        break;
                }
            }

            try
            {
                // Host, port and password are needed in every mode. The CPF is needed only outside
                // legacy, because only the two newer classes take it in
                // DefinirParametrosComunicacao.
                if ((enderecoIp == String.Empty || portaTcp == String.Empty || senhaEquipamento == String.Empty) ||
                    (!mode.Equals("legacy") && cpfInstalador == String.Empty))
                {
                    throw new Exception("Os dados para conexao com equipamento nao foram fornecidos");
                }
                else if (commandName == String.Empty)
                {
                    // An empty command name is rejected before any SDK object is created, so no
                    // connection setup runs in that case.
                    throw new Exception("Nao foi informado um comando valido");
                }
                else if (mode.Equals("legacy"))
                {
                    // Legacy mode: the older class takes only host and password, and its setup
                    // methods use the Define... names.
                    var innerRep = new InnerRepSdk();
                    // int.Parse throws FormatException on a non-numeric port, and
                    // OverflowException on a value too large for int; both reach the catch below
                    // like any other failure.
                    var portResult = innerRep.DefinePortaComunicacao(int.Parse(portaTcp));

                    // Only result 3 stops setup here; any other result, zero or not, lets it
                    // continue to the communication parameters.
                    if (portResult == 3)
                    {
                        throw new Exception("Nao foi possivel definir a porta de configuracao");
                    }

                    // Legacy setup demands exactly 0 from this call, which is stricter than the
                    // newer branches below.
                    portResult = innerRep.DefineParametrosComunicacao(enderecoIp, senhaEquipamento);

                    if (portResult != 0)
                    {
                        throw new Exception("Nao foi possivel definir os parametros de comunicacao");
                    }

                    // The command runs with the object configured by the two calls above; the
                    // order port first, then parameters, is the same in all three branches.
                    RunLegacyCommand(innerRep, commandName, commandData);
                }
                else if (mode.Equals("v4"))
                {
                    // v4 mode: InnerRepPlusSDK uses the Definir... names and takes the installer
                    // CPF as the first connection parameter.
                    var innerRep = new InnerRepPlusSDK();
                    var portResult = innerRep.DefinirPortaComunicacao(int.Parse(portaTcp));

                    if (portResult == 3)
                    {
                        throw new Exception("Nao foi possivel definir a porta de configuracao");
                    }

                    // Only result 6, reported as an invalid CPF, stops the v4 and current
                    // branches; any other result goes on to the command.
                    portResult = innerRep.DefinirParametrosComunicacao(cpfInstalador, enderecoIp, senhaEquipamento);

                    if (portResult == 6)
                    {
                        throw new Exception($"CPF informado ({cpfInstalador}) e invalido");
                    }

                    RunCommandV4(innerRep, commandName, commandData);
                }
                else
                {
                    // Default branch, reached for mode "current" and for any other value that is
                    // neither "legacy" nor "v4".
                    var innerRep = new InnerRepPlus_V5();
                    var portResult = innerRep.DefinirPortaComunicacao(int.Parse(portaTcp));

                    if (portResult == 3)
                    {
                        throw new Exception("Nao foi possivel definir a porta de configuracao");
                    }

                    portResult = innerRep.DefinirParametrosComunicacao(cpfInstalador, enderecoIp, senhaEquipamento);

                    if (portResult == 6)
                    {
                        throw new Exception($"CPF informado ({cpfInstalador}) e invalido");
                    }

                    RunCommandV5(innerRep, commandName, commandData);
                }
            }
            catch (Exception ex)
            {
                // Joins the message and the inner message with no separator: an outer message "A"
                // with an inner "B" prints as "AB". Without an inner exception the
                // null-conditional yields null, which adds nothing to the string.
                ReturnError(ex.Message + ex.InnerException?.Message);
            }
        }

        /// <summary>
        /// Maps a command name to its helper and prints what the helper returns. Names are
        /// case-sensitive, and an unknown name throws to Main. The helper finishes before
        /// ReturnResponse is called, so a helper that throws leaves no response markers behind.
        /// </summary>
        static void RunCommandV5(InnerRepPlus_V5 innerRep, string commandName, string commandData)
        {
            switch (commandName)
            {
                case "GET_DATETIME":
                    ReturnResponse(GetDateTime(innerRep));
                    break;
                case "GET_LAST_NSR":
                    ReturnResponse(GetLastNsr(innerRep));
                    break;
                case "GET_AFD":
                    ReturnResponse(GetAFD(innerRep, commandData));
                    break;
                case "SEND_EMPLOYER":
                    ReturnResponse(SendEmployer(innerRep, commandData));
                    break;
                case "SYNC_EMPLOYEES":
                    ReturnResponse(SyncEmployees(innerRep, commandData));
                    break;
                case "SEND_BIOMETRICS":
                    ReturnResponse(SendBiometrics(innerRep, commandData));
                    break;
                case "REMOVE_BIOMETRICS":
                    ReturnResponse(RemoveBiometrics(innerRep, commandData));
                    break;
                default:
                    throw new Exception("Comando informado nao e suportado. Modo: current");
            }
        }

        /// <summary>
        /// Collects AFD lines one NSR at a time, from the number in commandData upward, until the
        /// device reports the last record. Each pass requests one record, polls the collection
        /// status, and reads a line when the status carries one. Any failure closes the read and
        /// rethrows, so the lines collected so far are discarded. On success the read is closed
        /// once and the distinct lines are returned as JSON.
        /// </summary>
        static string GetAFD(InnerRepPlus_V5 innerRep, string commandData)
        {
            var registerList = new List<string>();
            string line;
            bool printFinished = false;
            // Starts one below the requested NSR because the loop increments before each request:
            // commandData "100" makes the first request NSR 100, then 101, and so on. Empty or
            // non-numeric input throws here, before any read is open, so no FinalizarLeitura is
            // needed on that path.
            int startNsrLocal = int.Parse(commandData) - 1;
            // Wall-clock deadline for the whole collection, fixed once at the start and checked
            // after each record.
            DateTime limit = DateTime.Now.AddMinutes(10);

            while (!printFinished)
            {
                try
                {
                    startNsrLocal++;

                    var requestResult = innerRep.SolicitarRegistroNsr(startNsrLocal);

                    // A non-zero result means the SDK refused the request; that case is thrown
                    // below and then closed by the catch.
                    if (requestResult == 0)
                    {
                        int status = innerRep.LerStatusColeta();
                        int count = 0;
                        // Polls every 10 ms for at most 1000 tries, roughly 10 seconds per record;
                        // a status still below 2 after that ends the read with an error.
                        while (status < 2 && count < 1000)
                        {
                            Thread.Sleep(10);
                            status = innerRep.LerStatusColeta();
                            count++;
                        }

                        // Statuses 2 and 3 both carry a line to read; status 3 also ends the
                        // collection after that line is kept.
                        if (status == 3 || status == 2)
                        {
                            line = innerRep.LerRegistroLinha();
                            if (line != null && line != String.Empty)
                            {
                                // Blank lines are skipped, and every occurrence of that one
                                // character is removed from each line that is kept.
                                registerList.Add(line.Replace("�", ""));
                            }
                        }

                        // The final status decides the next step. 4 stops without reading a line,
                        // 3 stops after its line, and 2 moves on to the next NSR. 5 and any status
                        // still under 2 throw. Any other value moves on without reading.
                        if (status == 4 || status == 3)
                        {
                            printFinished = true;
                        }
                        else if (status == 5)
                        {
                            throw new Exception("Nao foi possivel realizar a conexao com o REP");
                        }
                        else if (status < 2)
                        {
                            throw new Exception($"O REP nao respondeu o registro do NSR {startNsrLocal}");
                        }
                    }
                    else
                    {
                        throw new Exception("Nao foi possivel solicitar registro atraves da DLL");
                    }

                    // Checked after the record is handled, so a collection that passes the limit
                    // is thrown away with everything gathered so far.
                    if (DateTime.Now > limit)
                    {
                        throw new Exception("A coleta de AFD foi interrompida apos 10 minutos");
                    }
                }
                catch (Exception)
                {
                    // Closes the read before the exception leaves the method. An error from
                    // FinalizarLeitura itself is swallowed, so the exception that reaches Main is
                    // always the original one.
                    try
                    {
                        innerRep.FinalizarLeitura();
                    }
                    catch (Exception) { }

                    // A bare throw rethrows the caught exception with its original stack trace.
                    throw;
                }
            }

            // The normal path closes the read exactly once; failing passes were already closed by
            // the catch.
            innerRep.FinalizarLeitura();

            // Removes duplicate lines and serializes the rest as a JSON array of strings, for
            // example ["a","b"]. If no line was kept, the result is "[]".
            return JsonSerializer.Serialize(registerList.Distinct().ToList());
        }

        /// <summary>
        /// Opens a read by requesting NSR 1 and waits on the collection status. It then reads the
        /// device's last NSR number and closes the read. Because count starts at 1, the wait polls
        /// at most 999 times, about 10 seconds. The number is read whatever status the wait ended
        /// on.
        /// </summary>
        static string GetLastNsr(InnerRepPlus_V5 innerRep)
        {
            var innerRepResult = innerRep.SolicitarRegistroNsr(1);

            if (innerRepResult == 0)
            {
                int status = innerRep.LerStatusColeta();
                int count = 1;

                while (status < 2 && count < 1000)
                {
                    Thread.Sleep(10);
                    status = innerRep.LerStatusColeta();
                    count++;
                }

                // Called in this order: the collection result, then the last NSR, then
                // FinalizarLeitura, which closes the read opened by SolicitarRegistroNsr.
                innerRep.LerResultadoColeta();
                var nsr = innerRep.LerNumUltimoNsr();
                innerRep.FinalizarLeitura();
                return nsr;
            }
            else
            {
                // Only a refused request is reported here; the message adds the text from
                // GetCommunicationErrorMessage for that result.
                throw new Exception($"Falha ao recuperar ultimo NSR no equipamento. Resultado: {GetCommunicationErrorMessage(innerRepResult)}");
            }
        }

        /// <summary>
        /// Builds an employee list in the SDK, sends it to the device in one batch, and then checks
        /// each per-employee status. It stops at the first record the SDK rejects or the first bad
        /// status. It returns the device's result count as text.
        /// </summary>
        static string SyncEmployees(InnerRepPlus_V5 innerRep, string commandData)
        {
            if (commandData == String.Empty)
            {
                throw new Exception("Nao foi passado os dados para execucao do comando. Esperado lista: <nome>;<cpf>;<barras>;<rfid>;<code>;<nome_exibicao>;<senha>");
            }

            // Starts a fresh list in the SDK. Each IncluirFuncionariosLista call below adds to it,
            // and EnviarListaIndividualFuncionarios sends the whole list at once.
            innerRep.InicializarListaFuncionarios();
            // Records are separated by '|' and fields by ';'. For
            // "N1;C1;B1;R1;K1;D1;S1|N2;C2;B2;R2;K2;D2;S2", two employees are added. A record with
            // fewer than seven fields throws IndexOutOfRangeException, extra fields are ignored,
            // and empty fields are passed as empty strings.
            List<String> empregadosList = commandData.Split('|').ToList();
            int returnResult;
            int listCount;

            foreach (var empregados in empregadosList)
            {
                var newData = empregados.Split(';').ToArray();
                // Fields go in the order nome, cpf, barras, rfid, code, nome_exibicao, senha, and
                // the last argument is false for every employee.
                returnResult = innerRep.IncluirFuncionariosLista(newData[0], newData[1], newData[2], newData[3], newData[4], newData[5], newData[6], false);

                // The first rejected record stops the command before anything is sent to the
                // device, so earlier records that were accepted into the list are not sent either.
                if (returnResult != 0)
                {
                    var error = "";
                    // A code with no entry, such as 12, leaves the text empty, so only the number
                    // appears in parentheses.
                    switch (returnResult)
                    {
                        case 1:
                            error = "Erro no cadastro do nome.";
                            break;
                        case 2:
                            error = "Erro no cadastro do CPF.";
                            break;

                        case 3:
                            error = "Erro no cadastro do Cartao.";
                            break;
                        case 4:
                            error = "Erro no cadastro do nome de exibicao.";
                            break;
                        case 5:
                            error = "Erro na configuracao de entrada via teclado.";
                            break;
                        case 6:
                            error = "Erro no cadastro da senha.";
                            break;
                        case 7:
                            error = "Erro no cadastro para verificacao de biometria.";
                            break;
                        case 8:
                            error = "CPF repetido na lista.";
                            break;
                        case 9:
                            error = "Cartão repetido na lista.";
                            break;
                        case 10:
                            error = "Limite de empregados atingido.";
                            break;
                        case 11:
                            error = "Erro de Conversao.";
                            break;
                        case 15:
                            error = "Erro de caracteres invalido no nome.";
                            break;
                        case 16:
                            error = "Erro de caracteres invalido nome exibicao.";
                            break;
                    }
                    throw new Exception("Falha ao incluir funcionario na DLL. " + error + "(" + returnResult.ToString() + ") ");
                }
            }

            // Enviando listas para o equipamento
            returnResult = innerRep.EnviarListaIndividualFuncionarios();

            // A non-zero result here is a communication failure for the whole batch; its text
            // comes from GetCommunicationErrorMessage.
            if (returnResult != 0)
            {
                throw new Exception($"Falha ao incluir funcionarios no equipamento. Resultado: {GetCommunicationErrorMessage(returnResult)}");
            }

            // The number of per-employee results returned by the device; it bounds the index loop
            // and becomes the return value.
            listCount = innerRep.LerQuantidade();

            for (int i = 0; i < listCount; i++)
            {
                // The per-employee status is inspected only when LerResultado(i) returns 0; any
                // other return value moves on to the next index.
                returnResult = innerRep.LerResultado(i);

                switch (returnResult)
                {
                    case 0:
                        // Statuses 0, 1 and 3 count as success. 2, 4, 5 and 200 raise specific
                        // messages with the CPF, and any other status raises a general one. The
                        // first such status ends the command, so later employees are not checked.
                        switch (innerRep.LerStatus())
                        {
                            case 0:
                            case 1:
                            case 3:
                                break;
                            case 2:
                                throw new Exception("Memoria cheia. CPF: " + innerRep.LerCPF());
                            case 4:
                                throw new Exception("Nao realizou operacao de inclusao de funcionario. CPF: " + innerRep.LerCPF());
                            case 5:
                                throw new Exception("REP sem empregador. CPF: " + innerRep.LerCPF());
                            case 200:
                                throw new Exception("CPF nao cadastrado. CPF: " + innerRep.LerCPF());
                            default:
                                throw new Exception("Erro na inclusao de funcionario. CPF: " + innerRep.LerCPF() + " - Erro: " + innerRep.LerStatus());
                        }
                        break;
                }
            }

            // Returns the count as text, for example "2" after two employees were processed.
            return listCount.ToString();
        }

        /// <summary>
        /// Adds biometric templates to the SDK list, keeping only those whose prefix matches the
        /// reader model the device reports, and sends the list. The send is repeated while the
        /// device answers 4. After a successful send, it walks the per-template results. It returns
        /// the number of list entries as text, and sends nothing when no template was accepted.
        /// </summary>
        static string SendBiometrics(InnerRepPlus_V5 innerRep, string commandData)
        {
            if (commandData == String.Empty)
            {
                throw new Exception("Nao foi passado os dados para execucao do comando. Esperado lista: <cpf>;<template1>;<template1>");
            }

            string modelo = "";
            // The model reported by the device decides which templates are kept, and uppercasing
            // it makes the comparisons below case-insensitive. A failed information request stops
            // the command before the list is started.
            var commandResult = innerRep.SolicitarInformacoesRep();
            if (commandResult == 0)
            {
                modelo = innerRep.LerModeloBiometrico().ToUpper();
            }
            else
            {
                throw new Exception($"Nao foi possivel ler o modelo biometrico na DLL");
            }

            innerRep.InicializarListaBio();
            var returnResult = 99;

            // Each record is cpf;template1;template2, and records are separated by '|'. The third
            // field must exist even when it is empty, as in "C1;LC_x;". A record with fewer than
            // three fields throws IndexOutOfRangeException.
            List<String> templateList = commandData.Split('|').ToList();
            foreach (var item in templateList)
            {
                var newData = item.Split(';').ToArray();
                var cpf = newData[0];
                var template1 = newData[1];
                var template2 = newData[2];
                // A record with an empty first template is skipped, even if its second template is
                // filled.
                if (template1 != null && template1 != String.Empty)
                {
                    // The first template's prefix picks the family: 1 for "LC_", 2 for "LM_", 3
                    // for the third, seven-character prefix, and 99 otherwise. Records with 99 are
                    // skipped without error.
                    int isernroll = (template1.StartsWith("LC_")) ? 1 : (template1.StartsWith("LM_")) ? 2 : (template1.StartsWith("Nitgen_")) ? 3 : 99;

                    if (isernroll != 99)
                    {
                        string template1TrueSdk = "";
                        string template2TrueSdk = "";
                        // The second template loses as many leading characters as the first
                        // template's prefix; for "LC_abc" and "LC_def", the SDK receives "abc" and
                        // "def".
                        var containsSecondTemplate = (template2 != null && template2 != String.Empty);

                        switch (isernroll)
                        {
                            case 1: //Suprema LC
                                // continue inside this switch goes on to the next record of the
                                // foreach. A template for a different reader model is therefore
                                // dropped silently, skipping both the result check and the pause
                                // below.
                                if (modelo != "LC")
                                {
                                    continue;
                                }
                                // Removes the three-character prefix, so "LC_abc" becomes "abc".
                                template1TrueSdk = template1.Remove(0, 3);
                                if (containsSecondTemplate)
                                {
                                    template2TrueSdk = template2.Remove(0, 3);
                                    returnResult = innerRep.IncluirFuncionarioListaBioLCDuasDigitais(cpf, template1TrueSdk, template2TrueSdk);
                                }
                                else
                                {
                                    returnResult = innerRep.IncluirFuncionarioListaBioLC(cpf, template1TrueSdk);
                                }
                                break;
                            case 2: //Suprema LM
                                if (modelo != "LM")
                                {
                                    continue;
                                }
                                template1TrueSdk = template1.Remove(0, 3);
                                if (containsSecondTemplate)
                                {
                                    template2TrueSdk = template2.Remove(0, 3);
                                    returnResult = innerRep.IncluirFuncionarioListaBioLMDuasDigitais(cpf, template1TrueSdk, template2TrueSdk);
                                }
                                else
                                {
                                    returnResult = innerRep.IncluirFuncionarioListaBioLM(cpf, template1TrueSdk);
                                }
                                break;
                            case 3: //Nitgen
                                if (modelo != "NITGEN")
                                {
                                    continue;
                                }
                                // The longer prefix takes seven characters off the start of each
                                // template.
                                template1TrueSdk = template1.Remove(0, 7);
                                if (containsSecondTemplate)
                                {
                                    template2TrueSdk = template2.Remove(0, 7);
                                    returnResult = innerRep.IncluirFuncionarioListaBioDuasDigitais(cpf, template1TrueSdk, template2TrueSdk);
                                }
                                else
                                {
                                    returnResult = innerRep.IncluirFuncionarioListaBio(cpf, template1TrueSdk);
                                }
                                break;
                        }

                        // An SDK rejection of any template stops the whole command; templates
                        // already added to the list are not sent.
                        if (returnResult != 0)
                        {
                            throw new Exception($"Nao foi possivel incluir a biometria na DLL");
                        }

                        // Waits 300 ms after each accepted template before the next record is
                        // handled.
                        Thread.Sleep(300);
                    }
                }
            }

            // Counts only the templates accepted into the list. If every record was skipped, the
            // count is 0, nothing is sent, and "0" is returned.
            var listCount = innerRep.LerQtdeListaBio();

            if (listCount > 0)
            {
                int maxResend = 100000;
                int countResend = 0;
                // -1 makes the loop run at least once; after that it repeats only while the send
                // returns 4.
                int operationStatus = -1;

                // Each pass sends the list and then waits 300 ms. The counter is checked after the
                // send, so the loop throws on its 100001st pass, after roughly 100001 × 300 ms,
                // about 8.3 hours of pauses.
                while (operationStatus == 4 || operationStatus == -1)
                {
                    countResend++;

                    returnResult = innerRep.EnviarListaBioFuncionarios();
                    operationStatus = returnResult;

                    if (countResend > maxResend)
                    {
                        throw new Exception($"A acao de enviar os templates biometricos foi interrompida pois atingiu o limite de {maxResend} iteracoes");
                    }

                    Thread.Sleep(300);
                }

                // After a successful send, the count is read again and each position is visited
                // with LerPosicaoListaBio and LerResultadoBiometria, 100 ms apart. The values read
                // there do not change what the method returns.
                if (returnResult == 0)
                {
                    listCount = innerRep.LerQtdeListaBio();
                    for (int i = 0; i < listCount; i++)
                    {
                        returnResult = innerRep.LerPosicaoListaBio(i);
                        innerRep.LerResultadoBiometria();
                        Thread.Sleep(100);
                    }
                }
                else
                {
                    throw new Exception($"Falha ao enviar os templates biometricos ao equipamento. Resultado: {GetCommunicationErrorMessage(returnResult)}");
                }
            }

            // Returns the count as text, for example "3" when three templates were in the list.
            return listCount.ToString();
        }

        /// <summary>
        /// Uses the same list-and-send pattern as SendBiometrics, but each '|'-separated token is a
        /// CPF whose templates are queued for removal and sent with EnviarListaBioExclusao. No
        /// model check or prefix handling is involved. It returns the list count as text.
        /// </summary>
        static string RemoveBiometrics(InnerRepPlus_V5 innerRep, string commandData)
        {
            if (commandData == String.Empty)
            {
                throw new Exception("Nao foi passado os dados para execucao do comando. Esperado lista: <cpf>");
            }

            innerRep.InicializarListaBio();
            var returnResult = 99;

            List<String> templateList = commandData.Split('|').ToList();
            // Tokens are used as given, including the empty one that "C1||C2" produces between the
            // two separators.
            foreach (var cpf in templateList)
            {
                returnResult = innerRep.IncluirCpfFuncionarioListaBio(cpf);

                // The first CPF the SDK rejects stops the command before the removal list is sent.
                if (returnResult != 0)
                {
                    throw new Exception($"Nao foi possivel incluir a biometria para exclusao na DLL");
                }
            }

            var listCount = innerRep.LerQtdeListaBio();

            if (listCount > 0)
            {
                int maxResend = 100000;
                int countResend = 0;
                int operationStatus = -1;

                // Uses the same retry rule as the send in SendBiometrics: repeat while the result
                // is 4, and throw on the 100001st pass.
                while (operationStatus == 4 || operationStatus == -1)
                {
                    countResend++;

                    returnResult = innerRep.EnviarListaBioExclusao();
                    operationStatus = returnResult;

                    if (countResend > maxResend)
                    {
                        throw new Exception($"A acao de excluir os templates biometricos foi interrompida pois atingiu o limite de {maxResend} iteracoes");
                    }

                    Thread.Sleep(300);
                }

                if (returnResult == 0)
                {
                    // The count is reread after the send, and that reread value is what the method
                    // returns.
                    listCount = innerRep.LerQtdeListaBio();
                    for (int i = 0; i < listCount; i++)
                    {
                        returnResult = innerRep.LerPosicaoListaBio(i);
                        innerRep.LerResultadoBiometria();
                        Thread.Sleep(100);
                    }
                }
                else
                {
                    throw new Exception($"Falha ao excluir os templates biometricos do equipamento. Resultado: {GetCommunicationErrorMessage(returnResult)}");
                }
            }

            return listCount.ToString();
        }

        /// <summary>
        /// Sets the local, then the employer, in the SDK, and sends both to the device, stopping at
        /// the first non-zero result. Input is nome;cnpj_cpf;cei;tipo_documento;local. It returns
        /// an empty string, so a success prints the response markers with nothing between them.
        /// </summary>
        static string SendEmployer(InnerRepPlus_V5 innerRep, string commandData)
        {
            if (commandData == String.Empty)
            {
                throw new Exception("Nao foi passado os dados para execucao do comando. Esperado: <nome>;<cnpj_cpf>;<cei>;<tipo_documento>;<local>");
            }

            int returnResult;

            // Needs at least five fields: "N;D;C;1;L" gives local "L" and document type 1. Fewer
            // fields throw IndexOutOfRangeException when the local is read.
            var employerData = commandData.Split(';').ToArray();
            // The local is set before the employer, and a failure here stops before
            // DefinirEmpregador is called.
            returnResult = innerRep.DefinirLocal(employerData[4]);

            if (returnResult != 0)
            {
                string error = "";
                // Only code 7 has a text; any other code shows just its number in parentheses.
                switch (returnResult)
                {
                    case 7:
                        error = $"Caracter invalido";
                        break;
                }

                throw new Exception("Falha ao configurar local na DLL. " + error + "(" + returnResult.ToString() + ")");
            }
            else
            {
                // int.Parse runs only after DefinirLocal has succeeded, so a non-numeric fourth
                // field throws FormatException after the local was already set in the SDK.
                returnResult = innerRep.DefinirEmpregador(employerData[0], employerData[1], employerData[2], int.Parse(employerData[3]));
                if (returnResult != 0)
                {
                    // Codes 1 to 6 each name the field that was refused; any other code shows only
                    // its number.
                    var error = "";
                    switch (returnResult)
                    {
                        case 1:
                            error = $"Razão Social invalida";
                            break;
                        case 2:
                            error = $"CPF/CNPJ invalido";
                            break;
                        case 3:
                            error = $"CEI invalido";
                            break;
                        case 4:
                            error = $"Tipo de identificador invalido";
                            break;
                        case 5:
                            error = $"Erro de conversao";
                            break;
                        case 6:
                            error = $"Caracter invalido na razao social";
                            break;
                    }
                    throw new Exception("Falha ao configurar empregador na DLL. " + error + "(" + returnResult.ToString() + ")");
                }
                else
                {
                    // Only this step talks to the device, so only its failure is described with
                    // GetCommunicationErrorMessage.
                    returnResult = innerRep.EnviarEmpregador();

                    if (returnResult != 0)
                    {
                        throw new Exception($"Falha ao salvar empregador no equipamento. Resultado: {GetCommunicationErrorMessage(returnResult)}");
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Asks the device for its clock with SolicitarRelogio, then returns LerRelogio's string
        /// unchanged as the response. A non-zero request result throws before LerRelogio is called.
        /// </summary>
        static string GetDateTime(InnerRepPlus_V5 innerRep)
        {
            var returnResult = innerRep.SolicitarRelogio();

            if (returnResult != 0)
            {
                throw new Exception($"Falha ao recuperar data e hora do equipamento. Resultado: {GetCommunicationErrorMessage(returnResult)}");
            }

            return innerRep.LerRelogio();
        }

        /// <summary>
        /// Takes the same command names and dispatch as RunCommandV5. Overload resolution on the
        /// InnerRepPlusSDK parameter type selects the v4 helpers below.
        /// </summary>
        static void RunCommandV4(InnerRepPlusSDK innerRep, string commandName, string commandData)
        {
            switch (commandName)
            {
                case "GET_DATETIME":
                    ReturnResponse(GetDateTime(innerRep));
                    break;
                case "GET_LAST_NSR":
                    ReturnResponse(GetLastNsr(innerRep));
                    break;
                case "GET_AFD":
                    ReturnResponse(GetAFD(innerRep, commandData));
                    break;
                case "SEND_EMPLOYER":
                    ReturnResponse(SendEmployer(innerRep, commandData));
                    break;
                case "SYNC_EMPLOYEES":
                    ReturnResponse(SyncEmployees(innerRep, commandData));
                    break;
                case "SEND_BIOMETRICS":
                    ReturnResponse(SendBiometrics(innerRep, commandData));
                    break;
                case "REMOVE_BIOMETRICS":
                    ReturnResponse(RemoveBiometrics(innerRep, commandData));
                    break;
                default:
                    throw new Exception("Comando informado nao e suportado. Modo: current");
            }
        }

        /// <summary>
        /// Runs the same per-record AFD collection as the current-mode overload, with the same
        /// method names on InnerRepPlusSDK, the same status rules and the same 10-minute deadline.
        /// It returns the distinct lines as a JSON array.
        /// </summary>
        static string GetAFD(InnerRepPlusSDK innerRep, string commandData)
        {
            var registerList = new List<string>();
            string line;
            bool printFinished = false;
            // commandData "1" makes the first request NSR 1; an empty or non-numeric value throws
            // before the loop starts.
            int startNsrLocal = int.Parse(commandData) - 1;
            DateTime limit = DateTime.Now.AddMinutes(10);

            while (!printFinished)
            {
                try
                {
                    startNsrLocal++;

                    var requestResult = innerRep.SolicitarRegistroNsr(startNsrLocal);

                    if (requestResult == 0)
                    {
                        int status = innerRep.LerStatusColeta();
                        int count = 0;
                        // Stops as soon as the status reaches 2 or more, or once the poll budget
                        // is spent; the checks below then act on whichever final status was read.
                        while (status < 2 && count < 1000)
                        {
                            Thread.Sleep(10);
                            status = innerRep.LerStatusColeta();
                            count++;
                        }

                        if (status == 3 || status == 2)
                        {
                            line = innerRep.LerRegistroLinha();
                            if (line != null && line != String.Empty)
                            {
                                registerList.Add(line.Replace("�", ""));
                            }
                        }

                        // Status 5 is reported as a connection failure, and a status still under 2
                        // means the wait ran out for this NSR.
                        if (status == 4 || status == 3)
                        {
                            printFinished = true;
                        }
                        else if (status == 5)
                        {
                            throw new Exception("Nao foi possivel realizar a conexao com o REP");
                        }
                        else if (status < 2)
                        {
                            throw new Exception($"O REP nao respondeu o registro do NSR {startNsrLocal}");
                        }
                    }
                    else
                    {
                        throw new Exception("Nao foi possivel solicitar registro atraves da DLL");
                    }

                    // Measured against the deadline set before the loop, so the whole collection,
                    // not each record, is limited to 10 minutes.
                    if (DateTime.Now > limit)
                    {
                        throw new Exception("A coleta de AFD foi interrompida apos 10 minutos");
                    }
                }
                catch (Exception)
                {
                    // Closes the read on any failure and swallows a failure of the close itself,
                    // so the exception rethrown below is the one that stopped the loop.
                    try
                    {
                        innerRep.FinalizarLeitura();
                    }
                    catch (Exception) { }

                    throw;
                }
            }

            innerRep.FinalizarLeitura();

            // Gives the same output shape as the other overloads: a JSON array of the distinct
            // lines, or "[]".
            return JsonSerializer.Serialize(registerList.Distinct().ToList());
        }

        /// <summary>
        /// Opens a read by requesting NSR 1, polls at most 999 times, then reads the collection
        /// result and the last NSR, and closes the read before returning the number.
        /// </summary>
        static string GetLastNsr(InnerRepPlusSDK innerRep)
        {
            var innerRepResult = innerRep.SolicitarRegistroNsr(1);

            if (innerRepResult == 0)
            {
                int status = innerRep.LerStatusColeta();
                int count = 1;

                while (status < 2 && count < 1000)
                {
                    Thread.Sleep(10);
                    status = innerRep.LerStatusColeta();
                    count++;
                }

                innerRep.LerResultadoColeta();
                var nsr = innerRep.LerNumUltimoNsr();
                innerRep.FinalizarLeitura();
                return nsr;
            }
            else
            {
                throw new Exception($"Falha ao recuperar ultimo NSR no equipamento. Resultado: {GetCommunicationErrorMessage(innerRepResult)}");
            }
        }

        /// <summary>
        /// Follows the same flow as the CPF-based SyncEmployees, but employees are keyed by PIS.
        /// The second field is a PIS, the list calls are the Empregados variants, and status
        /// messages show LerPis.
        /// </summary>
        static string SyncEmployees(InnerRepPlusSDK innerRep, string commandData)
        {
            if (commandData == String.Empty)
            {
                throw new Exception("Nao foi passado os dados para execucao do comando. Esperado lista: <nome>;<pis>;<barras>;<rfid>;<code>;<nome_exibicao>;<senha>");
            }

            // Starts the list that IncluirEmpregadosLista fills and
            // EnviarListaIndividualEmpregados sends.
            innerRep.InicializarListaEmpregados();
            List<String> empregadosList = commandData.Split('|').ToList();
            int returnResult;
            int listCount;

            foreach (var empregados in empregadosList)
            {
                var newData = empregados.Split(';').ToArray();
                // Uses the same seven fields, with the PIS in second place; a record with fewer
                // fields throws IndexOutOfRangeException, and the last argument is again false.
                returnResult = innerRep.IncluirEmpregadosLista(newData[0], newData[1], newData[2], newData[3], newData[4], newData[5], newData[6], false);

                // The first rejected record stops the command; codes 2 and 8 refer to the PIS
                // here.
                if (returnResult != 0)
                {
                    var error = "";
                    switch (returnResult)
                    {
                        case 1:
                            error = "Erro no cadastro do nome.";
                            break;
                        case 2:
                            error = "Erro no cadastro do PIS.";
                            break;

                        case 3:
                            error = "Erro no cadastro do Cartao.";
                            break;
                        case 4:
                            error = "Erro no cadastro do nome de exibicao.";
                            break;
                        case 5:
                            error = "Erro na configuracao de entrada via teclado.";
                            break;
                        case 6:
                            error = "Erro no cadastro da senha.";
                            break;
                        case 7:
                            error = "Erro no cadastro para verificacao de biometria.";
                            break;
                        case 8:
                            error = "PIS repetido na lista.";
                            break;
                        case 9:
                            error = "Cartão repetido na lista.";
                            break;
                        case 10:
                            error = "Limite de empregados atingido.";
                            break;
                        case 11:
                            error = "Erro de Conversao.";
                            break;
                        case 15:
                            error = "Erro de caracteres invalido no nome.";
                            break;
                        case 16:
                            error = "Erro de caracteres invalido nome exibicao.";
                            break;
                    }
                    throw new Exception("Falha ao incluir funcionario na DLL. " + error + "(" + returnResult.ToString() + ") ");
                }
            }

            // Enviando listas para o equipamento
            returnResult = innerRep.EnviarListaIndividualEmpregados();

            // A failure of the batch send is described by GetCommunicationErrorMessage;
            // per-employee problems are read afterwards.
            if (returnResult != 0)
            {
                throw new Exception($"Falha ao incluir funcionarios no equipamento. Resultado: {GetCommunicationErrorMessage(returnResult)}");
            }

            listCount = innerRep.LerQuantidade();

            for (int i = 0; i < listCount; i++)
            {
                returnResult = innerRep.LerResultado(i);

                switch (returnResult)
                {
                    case 0:
                        // Statuses 0, 1 and 3 pass. Any other status ends the command with the PIS
                        // that LerPis returns at that point.
                        switch (innerRep.LerStatus())
                        {
                            case 0:
                            case 1:
                            case 3:
                                break;
                            case 2:
                                throw new Exception("Memoria cheia. PIS: " + innerRep.LerPis());
                            case 4:
                                throw new Exception("Nao realizou operacao de inclusao de funcionario. PIS: " + innerRep.LerPis());
                            case 5:
                                throw new Exception("REP sem empregador. PIS: " + innerRep.LerPis());
                            case 200:
                                throw new Exception("CPF nao cadastrado. PIS: " + innerRep.LerPis());
                            default:
                                throw new Exception("Erro na inclusao de funcionario. PIS: " + innerRep.LerPis() + " - Erro: " + innerRep.LerStatus());
                        }
                        break;
                }
            }

            // Returns the device's result count as text.
            return listCount.ToString();
        }

        /// <summary>
        /// Mirrors the CPF-based SendBiometrics, with a PIS as the first field of each record and
        /// the Empregado variants of the SDK list calls. Its prefix, model and retry rules are the
        /// same.
        /// </summary>
        static string SendBiometrics(InnerRepPlusSDK innerRep, string commandData)
        {
            if (commandData == String.Empty)
            {
                throw new Exception("Nao foi passado os dados para execucao do comando. Esperado lista: <pis>;<template1>;<template1>");
            }

            string modelo = "";
            var commandResult = innerRep.SolicitarInformacoesRep();
            if (commandResult == 0)
            {
                modelo = innerRep.LerModeloBiometrico().ToUpper();
            }
            else
            {
                throw new Exception($"Nao foi possivel ler o modelo biometrico na DLL");
            }

            innerRep.InicializarListaBio();
            var returnResult = 99;

            List<String> templateList = commandData.Split('|').ToList();
            foreach (var item in templateList)
            {
                var newData = item.Split(';').ToArray();
                var pis = newData[0];
                var template1 = newData[1];
                // As in the CPF version, the third field must be present even when empty, or
                // indexing throws.
                var template2 = newData[2];
                if (template1 != null && template1 != String.Empty)
                {
                    // Uses the same prefix-to-family mapping as the current-mode version, with 99
                    // for any other prefix.
                    int isernroll = (template1.StartsWith("LC_")) ? 1 : (template1.StartsWith("LM_")) ? 2 : (template1.StartsWith("Nitgen_")) ? 3 : 99;

                    if (isernroll != 99)
                    {
                        string template1TrueSdk = "";
                        string template2TrueSdk = "";
                        var containsSecondTemplate = (template2 != null && template2 != String.Empty);

                        switch (isernroll)
                        {
                            case 1: //Suprema LC
                                if (modelo != "LC")
                                {
                                    // Leaves the switch and goes straight to the next record,
                                    // skipping the result check and the 300 ms pause.
                                    continue;
                                }
                                template1TrueSdk = template1.Remove(0, 3);
                                if (containsSecondTemplate)
                                {
                                    template2TrueSdk = template2.Remove(0, 3);
                                    returnResult = innerRep.IncluirEmpregadoListaBioLCDuasDigitais(pis, template1TrueSdk, template2TrueSdk);
                                }
                                else
                                {
                                    returnResult = innerRep.IncluirEmpregadoListaBioLC(pis, template1TrueSdk);
                                }
                                break;
                            case 2: //Suprema LM
                                if (modelo != "LM")
                                {
                                    continue;
                                }
                                template1TrueSdk = template1.Remove(0, 3);
                                if (containsSecondTemplate)
                                {
                                    template2TrueSdk = template2.Remove(0, 3);
                                    returnResult = innerRep.IncluirEmpregadoListaBioLMDuasDigitais(pis, template1TrueSdk, template2TrueSdk);
                                }
                                else
                                {
                                    returnResult = innerRep.IncluirEmpregadoListaBioLM(pis, template1TrueSdk);
                                }
                                break;
                            case 3: //Nitgen
                                if (modelo != "NITGEN")
                                {
                                    continue;
                                }
                                template1TrueSdk = template1.Remove(0, 7);
                                if (containsSecondTemplate)
                                {
                                    template2TrueSdk = template2.Remove(0, 7);
                                    returnResult = innerRep.IncluirEmpregadoListaBioDuasDigitais(pis, template1TrueSdk, template2TrueSdk);
                                }
                                else
                                {
                                    returnResult = innerRep.IncluirEmpregadoListaBio(pis, template1TrueSdk);
                                }
                                break;
                        }

                        if (returnResult != 0)
                        {
                            throw new Exception($"Nao foi possivel incluir a biometria na DLL");
                        }

                        Thread.Sleep(300);
                    }
                }
            }

            // A count of 0 skips the send entirely and returns "0".
            var listCount = innerRep.LerQtdeListaBio();

            if (listCount > 0)
            {
                int maxResend = 100000;
                int countResend = 0;
                int operationStatus = -1;

                // Sends with EnviarListaBioEmpregados, repeating while the result is 4; the
                // 100001st pass throws.
                while (operationStatus == 4 || operationStatus == -1)
                {
                    countResend++;

                    returnResult = innerRep.EnviarListaBioEmpregados();
                    operationStatus = returnResult;

                    if (countResend > maxResend)
                    {
                        throw new Exception($"A acao de enviar os templates biometricos foi interrompida pois atingiu o limite de {maxResend} iteracoes");
                    }

                    Thread.Sleep(300);
                }

                // Any final result other than 0 or 4 is reported through
                // GetCommunicationErrorMessage.
                if (returnResult == 0)
                {
                    listCount = innerRep.LerQtdeListaBio();
                    for (int i = 0; i < listCount; i++)
                    {
                        returnResult = innerRep.LerPosicaoListaBio(i);
                        innerRep.LerResultadoBiometria();
                        Thread.Sleep(100);
                    }
                }
                else
                {
                    throw new Exception($"Falha ao enviar os templates biometricos ao equipamento. Resultado: {GetCommunicationErrorMessage(returnResult)}");
                }
            }

            return listCount.ToString();
        }

        /// <summary>
        /// Queues each '|'-separated PIS for template removal, sends the removal list with the
        /// retry rule used above, and returns the list count as text.
        /// </summary>
        static string RemoveBiometrics(InnerRepPlusSDK innerRep, string commandData)
        {
            if (commandData == String.Empty)
            {
                throw new Exception("Nao foi passado os dados para execucao do comando. Esperado lista: <pis>");
            }

            innerRep.InicializarListaBio();
            var returnResult = 99;

            List<String> templateList = commandData.Split('|').ToList();
            foreach (var pis in templateList)
            {
                // Each token is passed as a PIS unchanged; a rejection stops the command before
                // the send.
                returnResult = innerRep.IncluirPisEmpregadoListaBio(pis);

                if (returnResult != 0)
                {
                    throw new Exception($"Nao foi possivel incluir a biometria para exclusao na DLL");
                }
            }

            var listCount = innerRep.LerQtdeListaBio();

            if (listCount > 0)
            {
                int maxResend = 100000;
                int countResend = 0;
                int operationStatus = -1;

                while (operationStatus == 4 || operationStatus == -1)
                {
                    countResend++;

                    returnResult = innerRep.EnviarListaBioExclusao();
                    operationStatus = returnResult;

                    if (countResend > maxResend)
                    {
                        throw new Exception($"A acao de excluir os templates biometricos foi interrompida pois atingiu o limite de {maxResend} iteracoes");
                    }

                    Thread.Sleep(300);
                }

                if (returnResult == 0)
                {
                    listCount = innerRep.LerQtdeListaBio();
                    for (int i = 0; i < listCount; i++)
                    {
                        returnResult = innerRep.LerPosicaoListaBio(i);
                        innerRep.LerResultadoBiometria();
                        Thread.Sleep(100);
                    }
                }
                else
                {
                    throw new Exception($"Falha ao excluir os templates biometricos do equipamento. Resultado: {GetCommunicationErrorMessage(returnResult)}");
                }
            }

            return listCount.ToString();
        }

        /// <summary>
        /// Runs the same three steps and field order as the current-mode SendEmployer, on
        /// InnerRepPlusSDK, and returns an empty string on success.
        /// </summary>
        static string SendEmployer(InnerRepPlusSDK innerRep, string commandData)
        {
            if (commandData == String.Empty)
            {
                throw new Exception("Nao foi passado os dados para execucao do comando. Esperado: <nome>;<cnpj_cpf>;<cei>;<tipo_documento>;<local>");
            }

            int returnResult;

            var employerData = commandData.Split(';').ToArray();
            returnResult = innerRep.DefinirLocal(employerData[4]);

            if (returnResult != 0)
            {
                string error = "";
                switch (returnResult)
                {
                    case 7:
                        error = $"Caracter invalido";
                        break;
                }

                throw new Exception("Falha ao configurar local na DLL. " + error + "(" + returnResult.ToString() + ")");
            }
            else
            {
                // The document type in the fourth field is parsed only at this point, after the
                // local was accepted.
                returnResult = innerRep.DefinirEmpregador(employerData[0], employerData[1], employerData[2], int.Parse(employerData[3]));
                if (returnResult != 0)
                {
                    var error = "";
                    switch (returnResult)
                    {
                        case 1:
                            error = $"Razão Social invalida";
                            break;
                        case 2:
                            error = $"CPF/CNPJ invalido";
                            break;
                        case 3:
                            error = $"CEI invalido";
                            break;
                        case 4:
                            error = $"Tipo de identificador invalido";
                            break;
                        case 5:
                            error = $"Erro de conversao";
                            break;
                        case 6:
                            error = $"Caracter invalido na razao social";
                            break;
                    }
                    throw new Exception("Falha ao configurar empregador na DLL. " + error + "(" + returnResult.ToString() + ")");
                }
                else
                {
                    // Sends the configured local and employer to the device; a non-zero result
                    // throws with its communication text.
                    returnResult = innerRep.EnviarEmpregador();

                    if (returnResult != 0)
                    {
                        throw new Exception($"Falha ao salvar empregador no equipamento. Resultado: {GetCommunicationErrorMessage(returnResult)}");
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Sends the clock request and then returns the clock string LerRelogio gives, without
        /// changing it.
        /// </summary>
        static string GetDateTime(InnerRepPlusSDK innerRep)
        {
            var returnResult = innerRep.SolicitarRelogio();

            if (returnResult != 0)
            {
                throw new Exception($"Falha ao recuperar data e hora do equipamento. Resultado: {GetCommunicationErrorMessage(returnResult)}");
            }

            return innerRep.LerRelogio();
        }

        /// <summary>
        /// Legacy mode supports four read commands; employee, employer and biometric commands fall
        /// to the default and throw. GET_SERIAL_NUMBER exists only in this mode.
        /// </summary>
        static void RunLegacyCommand(InnerRepSdk innerRep, string commandName, string commandData)
        {
            switch (commandName)
            {
                case "GET_DATETIME":
                    ReturnResponse(GetDateTime(innerRep));
                    break;
                case "GET_LAST_NSR":
                    ReturnResponse(GetLastNsr(innerRep));
                    break;
                case "GET_SERIAL_NUMBER":
                    ReturnResponse(GetSerialNumber(innerRep));
                    break;
                case "GET_AFD":
                    ReturnResponse(GetAFD(innerRep, commandData));
                    break;
                default:
                    throw new Exception("Comando informado não é suportado. Modo: legacy");
            }
        }

        /// <summary>
        /// Runs the per-record AFD collection with the older method names: SolicitaRegistroDoNsr,
        /// RecebeStatusLeitura, LeLinhaDoRegistro and FinalizaLeitura. There is no separate branch
        /// for status 5. A final status of 2 or above, other than 3 and 4, moves on to the next NSR
        /// without reading a line.
        /// </summary>
        static string GetAFD(InnerRepSdk innerRep, string commandData)
        {
            var registerList = new List<string>();
            string line;
            bool printFinished = false;
            // commandData "50" makes the first request NSR 50; the increment at the top of the
            // loop makes up for the minus one.
            int startNsrLocal = int.Parse(commandData) - 1;
            DateTime limit = DateTime.Now.AddMinutes(10);

            while (!printFinished)
            {
                try
                {
                    startNsrLocal++;

                    var requestResult = innerRep.SolicitaRegistroDoNsr(startNsrLocal);

                    if (requestResult == 0)
                    {
                        int status = innerRep.RecebeStatusLeitura();
                        int count = 0;
                        while (status < 2 && count < 1000)
                        {
                            Thread.Sleep(10);
                            status = innerRep.RecebeStatusLeitura();
                            count++;
                        }

                        // A line is read for statuses 2 and 3, and blank lines are not kept.
                        if (status == 3 || status == 2)
                        {
                            line = innerRep.LeLinhaDoRegistro();
                            if (line != null && line != String.Empty)
                            {
                                registerList.Add(line.Replace("�", ""));
                            }
                        }

                        // 3 and 4 end the collection, while a status still under 2 after polling
                        // throws with the NSR that did not answer.
                        if (status == 4 || status == 3)
                        {
                            printFinished = true;
                        }
                        else if (status < 2)
                        {
                            throw new Exception($"O REP não respondeu o registro do NSR {startNsrLocal}");
                        }
                    }
                    else
                    {
                        throw new Exception("Não foi possivel solicitar registro atraves da DLL");
                    }

                    // The 10-minute limit counts from before the first request.
                    if (DateTime.Now > limit)
                    {
                        throw new Exception("A coleta de AFD foi interrompida após 10 minutos");
                    }
                }
                catch (Exception)
                {
                    try
                    {
                        // Closes the read on failure, ignores any error from the close, and
                        // rethrows the original exception.
                        innerRep.FinalizaLeitura();
                    }
                    catch (Exception) { }

                    throw;
                }
            }

            innerRep.FinalizaLeitura();

            // Returns the distinct lines as a JSON array of strings.
            return JsonSerializer.Serialize(registerList.Distinct().ToList());
        }

        /// <summary>
        /// Requests the clock with SolicitaRelogio and returns LeRelogio's string; a non-zero
        /// request result throws with its communication text.
        /// </summary>
        static string GetDateTime(InnerRepSdk innerRep)
        {
            var returnResult = innerRep.SolicitaRelogio();

            if (returnResult != 0)
            {
                throw new Exception($"Falha ao recuperar data e hora do equipamento. Resultado: {GetCommunicationErrorMessage(returnResult)}");
            }

            return innerRep.LeRelogio();
        }

        /// <summary>
        /// Requests NSR 1 to open a read and polls up to 999 times. It then calls
        /// RecebeResultadoLeitura, reads LeNumeroDoUltimoNsrDoInnerRep, and closes the read with
        /// FinalizaLeitura before returning.
        /// </summary>
        static string GetLastNsr(InnerRepSdk innerRep)
        {
            var innerRepResult = innerRep.SolicitaRegistroDoNsr(1);

            if (innerRepResult == 0)
            {
                int status = innerRep.RecebeStatusLeitura();
                int count = 1;

                while (status < 2 && count < 1000)
                {
                    Thread.Sleep(10);
                    status = innerRep.RecebeStatusLeitura();
                    count++;
                }

                innerRep.RecebeResultadoLeitura();
                var nsr = innerRep.LeNumeroDoUltimoNsrDoInnerRep();
                innerRep.FinalizaLeitura();
                return nsr;
            }
            else
            {
                throw new Exception($"Falha ao recuperar ultimo NSR no equipamento. Resultado: {GetCommunicationErrorMessage(innerRepResult)}");
            }
        }

        /// <summary>
        /// Uses the same request-and-wait sequence as the legacy GetLastNsr, requesting NSR 1, but
        /// reads the serial number instead of the last NSR. The read is closed before the serial is
        /// returned.
        /// </summary>
        static string GetSerialNumber(InnerRepSdk innerRep)
        {
            var innerRepResult = innerRep.SolicitaRegistroDoNsr(1);

            if (innerRepResult == 0)
            {
                int status = innerRep.RecebeStatusLeitura();
                int count = 1;

                while (status < 2 && count < 1000)
                {
                    Thread.Sleep(10);
                    status = innerRep.RecebeStatusLeitura();
                    count++;
                }

                innerRep.RecebeResultadoLeitura();
                var serial = innerRep.LeNumeroSerialDoInnerRep();
                innerRep.FinalizaLeitura();
                return serial;
            }
            else
            {
                throw new Exception($"Falha ao recuperar numero de serie do equipamento. Resultado: {GetCommunicationErrorMessage(innerRepResult)}");
            }
        }

        /// <summary>
        /// Writes the result between a fixed start marker and end marker on standard output, so a
        /// calling process can cut the payload out. The payload is written as it is, so one
        /// containing line breaks spans several lines.
        /// </summary>
        static void ReturnResponse(string response)
        {
            Console.WriteLine($"[DORBETRA_INNER_REP_OUT_START]{response}[DORBETRA_INNER_REP_OUT_END]");
        }

        /// <summary>
        /// Uses the same framing with a separate pair of markers, so a caller can tell an error
        /// from a success by which pair appears. Only Main's catch calls it.
        /// </summary>
        static void ReturnError(string error)
        {
            Console.WriteLine($"[DORBETRA_INNER_REP_ERROR_START]{error}[DORBETRA_INNER_REP_ERROR_END]");
        }

        /// <summary>
        /// Turns an SDK communication result into text for error messages. Codes 1 to 4 have fixed
        /// texts, and any other value, for example 9, becomes "Desconhecido (9)". Every call site
        /// passes only non-zero results.
        /// </summary>
        static string GetCommunicationErrorMessage(int result)
        {
            return result switch
            {
                3 => "Equipamento em repouso",
                1 => "Houve um erro",
                4 => "Aguardando comunicacao",
                2 => "Timeout na comunicacao",
                _ => $"Desconhecido ({result})"
            };
        }
    }
}
