namespace ZenneLia.Utils.Constants;

/// <summary>
/// Classe constante dos tipos de comandos recebidos do orquestrador
/// </summary>
public class CommandType
{
    /// <summary>
    /// Tipo de comando para indicar que o streaming nativo do modelo 'WorkerSocket' não é suportado pela aplicação
    /// </summary>
    public const string UNKNOWN = "UNKNOWN";
    
    /// <summary>
    /// Recuperar informações da máquina e encaminhar para o node
    /// </summary>
    public const string GET_MACHINE_STATUS = "GET_MACHINE_STATUS";
    
    /// <summary>
    /// Recupera informações gerais da máquina
    /// </summary>
    public const string GET_MACHINE_INFORMATION = "GET_MACHINE_INFORMATION";
    
    /// <summary>
    /// Recupera configurações gerais do hardware da máquina
    /// </summary>
    public const string GET_MACHINE_HARDWARE_INFORMATION = "GET_MACHINE_HARDWARE_INFORMATION";
    
    /// <summary>
    /// Recupera informações de sincronização da máquina com o node
    /// </summary>
    public const string GET_MACHINE_DATETIME = "GET_MACHINE_DATETIME";
    
    /// <summary>
    /// Atualiza a data e hora do dispositivo com o servidor
    /// </summary>
    public const string UPDATE_MACHINE_DATETIME = "UPDATE_MACHINE_DATETIME";
    
    /// <summary>
    /// Recupera as configurações de horário de verão do dispositivo
    /// </summary>
    public const string GET_MACHINE_DST = "GET_MACHINE_DST";
    
    /// <summary>
    /// Atualiza as configurações de horario de verão do dispositivo com o servidor
    /// </summary>
    public const string UPDATE_MACHINE_DST = "UPDATE_MACHINE_DST";
    
    /// <summary>
    /// Atualiza os dados do empregador no dispositivo
    /// </summary>
    public const string UPDATE_MACHINE_EMPLOYER = "UPDATE_MACHINE_EMPLOYER";
    
    /// <summary>
    /// Recupera um lote de usuários do dispositivo por vez
    /// </summary>
    public const string GET_MACHINE_EMPLOYEES = "GET_MACHINE_EMPLOYEES";
    
    /// <summary>
    /// Envia um usuário para o dispositivo
    /// </summary>
    public const string SEND_MACHINE_EMPLOYEE = "SEND_MACHINE_EMPLOYEE";
    
    /// <summary>
    /// Remove usuários do dispositivo
    /// </summary>
    public const string REMOVE_MACHINE_EMPLOYEE = "REMOVE_MACHINE_EMPLOYEE";
    
    /// <summary>
    /// Remove os dados biométricos dos usuários do dispositivo
    /// </summary>
    public const string REMOVE_MACHINE_EMPLOYEES_BIOMETRICS = "REMOVE_MACHINE_EMPLOYEES_BIOMETRICS";
    
    /// <summary>
    /// Remove os dados faciais dos usuários do dispositivo
    /// </summary>
    public const string REMOVE_MACHINE_EMPLOYEES_FACES = "REMOVE_MACHINE_EMPLOYEES_FACES";
    
    /// <summary>
    /// Recupera o AFD do dispositivo e salva para envio posterior
    /// </summary>
    public const string COLLECT_AND_SAVE_AFD_DATA = "COLLECT_AND_SAVE_AFD_DATA";
}
