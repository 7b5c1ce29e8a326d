/*
 * Shows the devices known to IMachineService in a grid, reports whether the background service is
 * alive from a timestamp file, and talks to that service over two named pipes. Outgoing commands
 * go through SendCommandToServiceAsync as one "command|||json" line on the "-service" pipe, which
 * expects "RECEIVED" back. Incoming "REFRESH_MACHINES_LIST" lines on the "-manager" pipe rebuild
 * the grid through UpdateMachineGrid. Button handlers throttle repeat clicks with 7-second
 * deadlines kept in fields. _lastMachineStatusCommand limits how often a status refresh asks the
 * service to update machine activation.
 */
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using PSWCore;
using PSWData.Entity.Models;
using PSWManager.Services.Interfaces;
using PSWManager.Utils.Configurations;
using PSWManager.Utils.Helpers;

namespace PSWManager;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    private IMachineService _machineService { get; set; }
    private IMachineConnectionStatusService _machineConnectionStatusService { get; set; }
    private IConnectionStatusService _connectionStatusService { get; set; }
    /// <summary>
    /// Captured in the constructor, so it is the dispatcher of the thread that creates the window;
    /// every grid and label update is routed through it.
    /// </summary>
    private Dispatcher _dispatcher { get; set; }
    /// <summary>
    /// When false, machines flagged Hidden are filtered out of the grid.
    /// HiddenColumnVisibility_Click flips it together with the visibility column.
    /// </summary>
    private bool _showAllMachines = false;
    /// <summary>
    /// Deadline before which another activate/deactivate click is refused. Null means no wait is
    /// pending; each accepted change sets it 7 seconds ahead.
    /// </summary>
    private DateTime? _activationInterval;

    /// <summary>
    /// Same kind of deadline for the refresh-list button. A null value lets the next click through
    /// at once.
    /// </summary>
    private DateTime? _refreshMachinesWaiter;

    /// <summary>
    /// Counts refused refresh clicks during the current wait. Once it passes 2, the message
    /// changes; it is reset when a refresh goes through.
    /// </summary>
    private int _refreshMachineFailAttemps = 0;
    /// <summary>
    /// Counts refused activation clicks; reset when ActivateMachine_Click finds the deadline
    /// expired.
    /// </summary>
    private int _activateMachineFailAttemps = 0;
    /// <summary>
    /// Earliest moment at which UpdateConnectionStatusAsync may send UPDATE_MACHINES_ACTIVATION
    /// again. TriggerUpdateMachineStatusAsync moves it two minutes ahead on each send.
    /// </summary>
    private DateTime _lastMachineStatusCommand = DateTime.Now;

    public MainWindow(IMachineService machineService, IMachineConnectionStatusService machineConnectionStatusService,
        IConnectionStatusService connectionStatusService)
    {
        _machineService = machineService;
        _machineConnectionStatusService = machineConnectionStatusService;
        _connectionStatusService = connectionStatusService;
        _dispatcher = Dispatcher.CurrentDispatcher;
        InitializeComponent();
        try
        {
            // If reading the license name throws, the exception is swallowed and the title set in
            // XAML stays.
            MainWindowScreen.Title = $"Gerenciador Ponto System Web - {TokenHelper.GetLicenseName()}";
        }
        catch (Exception ex)
        {
        }

        // Sets Cancel to false, so cell editing begins for any row the grid offers.
        MachineDG.BeginningEdit += (s, ss) =>
        {
            ss.Cancel = false;
        };
        // Starts hidden to match _showAllMachines being false; HiddenColumnVisibility_Click keeps
        // the two in step.
        VisibilityColumn.Visibility = Visibility.Hidden;
        ColectorId.Text = Configuration.Identifier;
        ComputerName.Text = Environment.MachineName;
        ServiceStatus.Text = "";
        SocketStatus.Text = "";
        AppVersion.Text = $"v{Constant.VERSION}";
        _dispatcher.Invoke(() =>
        {
            UpdateMachineGrid();
        });
        // The async lambda runs on this thread until its first incomplete await. Invoke then
        // returns, and the rest of the status refresh continues afterwards without being awaited
        // here.
        _dispatcher.Invoke(async () =>
        {
            await UpdateConnectionStatusAsync();
        });
        // The pipe loop never ends. Invoke returns once it first waits for a client, which lets
        // the constructor finish while the loop goes on through continuations.
        _dispatcher.Invoke(async () =>
        {
            await StartNamePipeServerAsync();
        });
    }

    private async Task StartNamePipeServerAsync()
    {
        while (true)
        {
            try
            {
                // Each pass serves exactly one client. A fresh server instance is created, waits
                // for one connection, reads one line and is then disposed, also when the client
                // drops. The loop then listens again. The "-manager" suffix separates this inbound
                // pipe from the service's "-service" pipe used in SendCommandToServiceAsync.
                await using var pipeServer = new NamedPipeServerStream("psw-pipe-$" + Configuration.Identifier +
                                                           $"-manager", PipeDirection.InOut);
                // Blocks this pass, not the UI, until a client opens the "-manager" pipe.
                await pipeServer.WaitForConnectionAsync();
                var reader = new StreamReader(pipeServer);
                // Only the first line is read and no reply is written back. Any other text, or an
                // empty read, is ignored.
                var line = await reader.ReadLineAsync();
                if (!string.IsNullOrEmpty(line) && line == "REFRESH_MACHINES_LIST")
                {
                    // UpdateMachineGrid touches UI controls, so it is run through the window's
                    // dispatcher.
                    _dispatcher.Invoke(() => { UpdateMachineGrid(); });
                }
            }
            catch (Exception ex)
            {
                // The pass is dropped; the pause keeps a pipe that cannot be created from
                // holding the UI thread in this loop.
                await Task.Delay(1000);
            }
        }
    }

    /// <summary>
    /// Rebuilds the grid's whole item list from the service data on each call. Per-machine
    /// connection state is combined with the service heartbeat to produce the labels.
    /// </summary>
    private void UpdateMachineGrid()
    {
        try
        {
            var _machines = _machineService.GetAll();
            var grid = new List<MachineGridModel>();
            var machines = _showAllMachines ? _machines : _machines.Where(x => x.Hidden == false).ToList();
            // Example: 5 machines with 2 hidden gives "2 equipamentos escondidos"; exactly 1 gives
            // the singular text. With none hidden, or with all machines shown, the text is
            // cleared.
            if (!_showAllMachines && _machines.Count > machines.Count)
            {
                var hiddenMachineCount = _machines.Count - machines.Count;
                HiddenMachineCount.Text = hiddenMachineCount > 1
                    ? $"{hiddenMachineCount} equipamentos escondidos"
                    : "1 equipamento escondido";
            }
            else
            {
                HiddenMachineCount.Text = "";
            }
            
            bool downStatusService = false;
            bool unknownStatusService = false;
            // Outside Development, the heartbeat file holds a pt-BR formatted timestamp. If it is
            // older than ORCHESTRATION_INTERVAL / 1000 seconds, the service counts as stopped. For
            // example, with a value of 60000 the limit would be 60 seconds. In Development both
            // flags stay false.
            if (Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") != "Development")
            {
                try
                {
                    var statusString = File.ReadAllText(Constant.SERVICE_STATUS_FILE);
                    if (((DateTime.Now) - DateTime.Parse(statusString, new CultureInfo("pt-BR", false))).TotalSeconds >
                        Constant.ORCHESTRATION_INTERVAL / 1000)
                        downStatusService = true;
                    else downStatusService = false;
                }
                catch (Exception e)
                {
                    // A missing or unparsable file marks the service as unknown. That state wins
                    // over "stopped" in every active row's label.
                    unknownStatusService = true;
                }
            }
            foreach (var machine in machines)
            {
                var statusLabel = "";
                int? lastRecoveredNsr = null;
                int? lastSentNsr = null;
                // Inactive machines keep an empty status label and null NSR values.
                if (machine.Active)
                {
                    var connStatus = _machineConnectionStatusService.GetStatus(machine.MachineId);
                    // Precedence is unknown service, then stopped service, then the machine's own
                    // state. Because of the parentheses, "[!]" is appended only to
                    // Conectado/Desconectado, for example "Conectado[!]" when the connection is
                    // transient or the machine is idle.
                    statusLabel = unknownStatusService ? "Serviço desconhecido[!]" : downStatusService ? "Serviço parado" : (connStatus.Connected
                        ? "Conectado"
                        : "Desconectado") +
                                  ((connStatus.Transient || machine.Idle) ? "[!]" : "");
                    lastRecoveredNsr = machine.LastRecoveredNsr;
                    lastSentNsr = machine.LastSentNsr;
                }
                // Hidden is shown only for inactive machines. ActivatedLabel shows "Conectando"
                // for idle machines before checking Active.
                grid.Add(new MachineGridModel()
                {
                    Id = machine.Id,
                    ClientIdentifier = machine.ClientIdentifier,
                    MachineId = machine.MachineId,
                    MachineName = machine.MachineName,
                    MachineModel = machine.MachineModel ?? "---",
                    Active = machine.Active,
                    Host = machine.Host,
                    LastRecoveredNsr = lastRecoveredNsr,
                    LastSentNsr = lastSentNsr,
                    Hidden = !machine.Active && machine.Hidden,
                    StatusLabel = statusLabel,
                    ActivatedLabel = machine.Idle ? "Conectando" : (machine.Active ? "Sim" : "Não"),
                    ActivateButtonLabel = machine.Active ? "Inativar" : "Ativar",
                });
            }
            // Assigning a new list replaces the whole source, so the grid shows exactly this
            // snapshot.
            MachineDG.ItemsSource = grid;
        }
        catch (Exception e)
        {
            // On failure the previous ItemsSource stays in place.
            MessageBox.Show("Houve um erro ao atualizar lista de equipamentos: " + e.Message);
        }
    }

    /// <summary>
    /// Fills ServiceStatus and SocketStatus. It may then send the throttled machine-status command.
    /// </summary>
    private async Task UpdateConnectionStatusAsync()
    {
        try
        {
            // Development skips the heartbeat file and reads the socket state straight from the
            // connection status service.
            if (Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") == "Development")
            {
                ServiceStatus.Text = "Não disponível";
                ServiceStatus.Foreground = Brushes.Blue;
                var status = _connectionStatusService.GetStatus();
                SocketStatus.Text = status.Active ? "Conectado" : "Desconectado";
                SocketStatus.Foreground = status.Active ? Brushes.Green : Brushes.Red;
            }
            else
            {
                try
                {
                    var statusString = File.ReadAllText(Constant.SERVICE_STATUS_FILE);
                    var diff = (DateTime.Now) - DateTime.Parse(statusString, new CultureInfo("pt-BR", false));
                    // Uses the same age rule as UpdateMachineGrid. A stopped service also forces
                    // the socket label to Desconectado without querying the service.
                    if (diff.TotalSeconds > Constant.ORCHESTRATION_INTERVAL / 1000)
                    {
                        ServiceStatus.Text = "Parado";
                        ServiceStatus.Foreground = Brushes.Red;
                        SocketStatus.Text = "Desconectado";
                        SocketStatus.Foreground = Brushes.Red;
                    }
                    else
                    {
                        ServiceStatus.Text = "Em Execução";
                        ServiceStatus.Foreground = Brushes.Green;
                        var status = _connectionStatusService.GetStatus();
                        SocketStatus.Text = status.Active ? "Conectado" : "Desconectado";
                        SocketStatus.Foreground = status.Active ? Brushes.Green : Brushes.Red;
                    }
                }
                catch (Exception e)
                {
                    // On a file error only the service label changes; SocketStatus keeps its
                    // previous text.
                    ServiceStatus.Text = "Desconhecido";
                    ServiceStatus.Foreground = Brushes.Blue;
                }
            }

            // Sends the activation update silently, only once the two-minute mark has passed. For
            // example, two refreshes a minute apart produce one command.
            if (_lastMachineStatusCommand.CompareTo(DateTime.Now) < 0)
            {
                await TriggerUpdateMachineStatusAsync(false);
            }
        }
        catch (Exception e)
        {
            MessageBox.Show("Houve um erro recuperar status da conexão: " + e.Message);
        }
    }

    private void ActivateMachine_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's DataContext is the row's MachineGridModel.
        MachineGridModel modelView = ((dynamic)sender).DataContext;

        if (_activationInterval != null)
        {
            // Uses the Seconds component, truncated. With 6.8 s left it shows 6; with under one
            // second left it gets 0, and the click is accepted.
            var seconds = ((TimeSpan)(_activationInterval - DateTime.Now)!)!.Seconds;
            if (seconds > 0)
            {
                _activateMachineFailAttemps++;
                if (_activateMachineFailAttemps > 2)
                {
                    MessageBox.Show($"Calma Borboleto!!! Aguarde {seconds} segundos", "Ativar Equipamento");
                }
                else
                {
                    MessageBox.Show($"Aguarde {seconds} segundos antes de ativar/desativar um equipamento",
                        "Ativar Equipamento");
                }

                // A refused click leaves the deadline unchanged, so repeated clicks do not extend
                // the wait.
                return;
            }
            else
            {
                _activationInterval = null;
                _activateMachineFailAttemps = 0;
            }
        }
        
        if (modelView.Active)
        {
            // inativa
            _activationInterval = DateTime.Now.AddSeconds(7);
            // Not awaited: the handler returns while the command is still being sent. Errors are
            // reported inside SendCommandToServiceAsync.
            ChangeMachineActive(modelView.Id, false);
        }
        else
        {
            // A hidden inactive machine cannot be activated until it is unhidden.
            if (modelView.Hidden)
            {
                MessageBox.Show("Antes de ativar este equipamento, desmarque a opção \"Esconder\"",
                    "Ativar Equipamento");
                return;
            }

            // ativa
            bool confirm = true;
            // A non-empty ClientIdentifier different from this collector's identifier means another
            // communicator holds the device. Activating here takes it over, so the user must
            // confirm.
            if (modelView.ClientIdentifier != null && !modelView.ClientIdentifier.Equals(string.Empty) && !Configuration.Identifier.Equals(modelView.ClientIdentifier))
            {
                var result =
                    MessageBox.Show(
                        "Ao ativar este equipamento, o mesmo será relacionado a este comunicador e será desconectado do comunicador atualmente conectado. Deseja continuar?",
                        "Ativar Equipamento",
                        MessageBoxButton.YesNo);
                confirm = result == MessageBoxResult.Yes;
            }

            if (confirm)
            {
                // The deadline is set only when the user confirms; declining leaves no wait.
                _activationInterval = DateTime.Now.AddSeconds(7);
                ChangeMachineActive(modelView.Id, true);
            }
        }
    }

    /// <summary>
    /// Sends the command and waits for the service's reply. It then rebuilds the grid from the
    /// service data and asks for a status update, reporting errors.
    /// </summary>
    private async Task ChangeMachineActive(int modelId, bool active)
    {
        // The identifier is this collector's when activating and null when deactivating. The
        // "idle" flag is true for both.
        var payload = new Dictionary<string, object>()
        {
            { "modelId", modelId },
            { "active", active },
            { "idle", true },
            { "identifier", active ? Configuration.Identifier : null }
        };
        await SendCommandToServiceAsync("CHANGE_MACHINE_ACTIVATION", JsonSerializer.Serialize(payload), true);
        UpdateMachineGrid();
        await TriggerUpdateMachineStatusAsync(reportError: true);
    }

    private void RefreshConnection_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UpdateConnectionStatusAsync catches its own errors. This catch only sees failures
            // raised before its first await.
            _dispatcher.Invoke(async () =>
            {
                await UpdateConnectionStatusAsync();
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Houve um erro ao efetuar a ação. Tente novamente, caso o erro continue reinicie esta tela");
        }
    }

    private void RefreshMachines_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A null deadline yields 0 and lets the click through. The Seconds component truncates
            // the same way as in ActivateMachine_Click.
            var seconds = (_refreshMachinesWaiter - DateTime.Now)?.Seconds ?? 0;
            if (seconds > 0)
            {
                _refreshMachineFailAttemps++;
                if (_refreshMachineFailAttemps > 2)
                {
                    MessageBox.Show($"Calma Borboleto!!! Aguarde {seconds} segundos",
                        "Atualizar lista de Equipamentos");
                }
                else
                {
                    MessageBox.Show($"Aguarde {seconds} segundos antes de atualizar novamente",
                        "Atualizar lista de Equipamentos");
                }

                return;
            }

            // The new 7-second wait starts before the refresh runs, so a failing refresh still
            // counts.
            _refreshMachinesWaiter = DateTime.Now.AddSeconds(7);
            _refreshMachineFailAttemps = 0;
            _dispatcher.Invoke(() =>
            {
                UpdateMachineGrid();
            });
            // Not awaited. It also moves _lastMachineStatusCommand two minutes ahead.
            TriggerUpdateMachineStatusAsync(reportError: true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Houve um erro ao efetuar a ação. Tente novamente, caso o erro continue reinicie esta tela");
        }
    }
    
    private void SyncMachineSettings_Click(object sender, RoutedEventArgs e)
    {
        try
        {

            var result =
                MessageBox.Show(
                    "Ao sincronizar algumas operações ainda não persistidas no servidor poderão ser desconsideradas. Deseja continuar?",
                    "Sincronizar configurações dos Equipamentos",
                    MessageBoxButton.YesNo);
            if (result == MessageBoxResult.Yes)
            {
                // Sends an empty JSON object as data. It is not awaited, and errors are shown
                // because reportError defaults to true.
                SendCommandToServiceAsync("SYNC_MACHINES_SETTINGS",
                    JsonSerializer.Serialize(new Dictionary<string, object>()));
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Houve um erro ao efetuar a ação. Tente novamente, caso o erro continue reinicie esta tela");
        }
    }

    private void HiddenColumnVisibility_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Example: with the column hidden, show is false. _showAllMachines becomes true, the
            // column appears and the button turns LightYellow; the next click reverses all three.
            var show = VisibilityColumn.Visibility == Visibility.Visible;
            _showAllMachines = !show;
            VisibilityColumn.Visibility = (show) ? Visibility.Hidden : Visibility.Visible;
            MachineDG.UpdateLayout();
            HiddenColumnVisibility.Background = show ? Brushes.LightGray : Brushes.LightYellow;
            _dispatcher.Invoke(() =>
            {
                UpdateMachineGrid();
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Houve um erro ao efetuar a ação. Tente novamente, caso o erro continue reinicie esta tela");
        }
    }

    private void MainWindowScreen_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
    }

    private void HiddenMachine_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            MachineGridModel modelView = ((dynamic)sender).DataContext;
            // Active machines cannot be hidden, so the checkbox is set back to unchecked and
            // nothing is sent.
            if (modelView.Active)
            {
                ((dynamic)e.OriginalSource).IsChecked = false;
                MessageBox.Show("Não é possível esconder um equipamento ativo", "Esconder Equipamento");
            }
            else
            {
                // The checkbox already holds its new state when this handler runs, and that state
                // is sent as the requested "hidden" value.
                bool check = ((dynamic)e.OriginalSource).IsChecked;
                SendCommandToServiceAsync("CHANGE_MACHINE_VISIBILITY",
                    JsonSerializer.Serialize(new Dictionary<string, object>()
                    {
                        { "modelId", modelView.Id },
                        { "hidden", check }
                    }));
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Houve um erro ao efetuar a ação. Tente novamente, caso o erro continue reinicie esta tela");
        }
    }

    private async Task TriggerUpdateMachineStatusAsync(bool reportError)
    {
        // The mark moves ahead before sending, so even a failed send holds off the next automatic
        // update for two minutes.
        _lastMachineStatusCommand = DateTime.Now.AddMinutes(2);
        await SendCommandToServiceAsync("UPDATE_MACHINES_ACTIVATION",
            JsonSerializer.Serialize(new Dictionary<string, object>()
            {
                { "date", DateTime.Now.ToString() }
            }), reportError);
    }
    
    /// <summary>
    /// Opens a new client connection per command. It writes one line, reads one reply line, and
    /// disposes the stream when done.
    /// </summary>
    private static async Task SendCommandToServiceAsync(string command, string data, bool reportError = true)
    {
        try
        {

            await using var clientStream = new NamedPipeClientStream(".","psw-pipe-$" + Configuration.Identifier + "-service",PipeDirection.InOut);
            
            // If the service pipe does not accept within 2000 ms, the timeout exception lands in
            // the catch below.
            await clientStream.ConnectAsync(2000);
            var writer = new StreamWriter(clientStream);
            var reader = new StreamReader(clientStream);
            // The payload is JSON, and "|||" separates it from the command name on the single
            // line.
            await writer.WriteLineAsync($"{command}|||{data}");
            await writer.FlushAsync();
            var line = await reader.ReadLineAsync();
            // Any reply other than "RECEIVED" is shown as a message. A closed pipe gives null and
            // shows an empty box.
            if (line != "RECEIVED")
            {
                MessageBox.Show(line ?? "");
            }
        }
        catch (Exception e)
        {
            // With reportError false, connection failures pass silently; the automatic status
            // refresh relies on this.
            if (reportError)
            {
                MessageBox.Show($"Erro ao comunicar com executável do serviço: {e.Message}. Certifique-se de que o serviço esteja rodando e que este gerenciador seja iniciado como administrador");
            }
        }
    }
}
