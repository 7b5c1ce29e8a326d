namespace ZenneLia.Utils.Constants;

/// <summary>
/// Classe constante dos eventos de comunicação do redis
/// </summary>
public class SocketEvent
{
    /// <summary>
    /// Evento de conexão no redis
    /// </summary>
    public const string CONNECTED = "connected";
    
    /// <summary>
    /// Evento de verificação de conexão do redis
    /// </summary>
    public const string CHECK_PING = "check-ping";
    
    /// <summary>
    /// Evento de retorno do evento de verificação de comunicação do redis
    /// </summary>
    public const string CHECK_PONG = "check-pong";
    
    /// <summary>
    /// Evento de recepção do comando do orquestrador
    /// </summary>
    public const string COMMAND = "command";
    
    /// <summary>
    /// Evento de resposta de finalização do comando do orquestrador para o orquestrador
    /// </summary>
    public const string COMMAND_RECEIVED = "command-received";
    
    /// <summary>
    /// Evento de resposta de processamento do comando do orquestrador não relacionada a nenhuma tarefa da máquina
    /// </summary>
    public const string COMMAND_PROCESSING = "command-processing";
    
    /// <summary>
    /// Evento de resposta de finalização do comando do orquestrador para as tarefas da máquina
    /// </summary>
    public const string COMMAND_FINISHED = "command-finished";

    /// <summary>
    /// Evento de resposta para atualizar o status dos dispositivos no horus
    /// </summary>
    public const string REPORT_MACHINE_STATUS = "report-machine-status";

    /// <summary>
    /// Event names must match the orchestrator's exactly; these strings are part of the wire
    /// protocol.
    /// </summary>
    public const string SYNC_MACHINES_SETTINGS = "sync-machines-settings";

    public const string UPDATE_MACHINE_CLIENT_IDENTIFIER = "update-machine-client-identifier";

    public const string SAVE_AFD_DATA = "save-afd-data";
}
