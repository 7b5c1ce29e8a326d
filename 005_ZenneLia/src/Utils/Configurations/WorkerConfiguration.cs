namespace ZenneLia.Utils.Configurations;

/// <summary>
/// Bound from the "Worker" section. Units differ between fields: some intervals are in seconds,
/// others in milliseconds, as each summary states.
/// </summary>
public class WorkerConfiguration
{
    /// <summary>
    /// Indica se está habilitado o modo debug
    /// </summary>
    public bool? Debug { get; set; }
    
    /// <summary>
    /// Identificador único do worker
    /// </summary>
    public string? Identifier { get; set; }
    
    /// <summary>
    /// Tempo de timeout (em milissegundos) para execução de comando no drive rep.exe
    /// </summary>
    public int MachineApiTimeout { get; set; }
    
    /// <summary>
    /// Indica se o job de verificar o status das máquinas no banco está habilitado
    /// </summary>
    public bool MachineScraperActive { get; set; }
    
    /// <summary>
    /// Intervalo (em segundos) que o job de verificar o status das máquinas no banco do worker é executado
    /// </summary>
    public int MachineScraperInterval { get; set; }
    
    /// <summary>
    /// Força a utilização do tempo em segundos como configuração de timeout para as operações que exigem um
    /// tempo de processamento maior que do comum
    /// </summary>
    public int OverrideMachineSyncTimeout { get; set; }
    
    /// <summary>
    /// Indica se o job de processar as máquinas no status 'PENDING' do banco está habilitado
    /// </summary>
    public bool MachineSenderActive { get; set; }
    
    /// <summary>
    /// Intervalo (em milissegundos) que o job de processar as máquinas no status 'PENDING' do banco é executado
    /// </summary>
    public int MachineSenderInterval { get; set; }
    
    /// <summary>
    /// Tamanho do lote a ser enviado para a API no job de processamento de máquinas no status 'PENDING' do banco 
    /// </summary>
    public int MachineSenderPackageSize { get; set; }
    
    /// <summary>
    /// Tamanho do lote a ser enviado para a API no job de processamento de máquinas no status 'PENDING' do banco
    /// utilizado para as tarefas que possuem prioridade elevada
    /// </summary>
    public int MachineSenderPrioritizedPackageSize { get; set; }
    
    /// <summary>
    /// Valor limite de tarefas aguardando processamento pelo socket para permitir o sender de adicionar novas tarefas
    /// </summary>
    public int MachineSenderAwaitLimit { get; set; }
    
    /// <summary>
    /// Intervalo (em milissegundos) que o job de processamento de máquinas no status 'PENDING' do banco é executado,
    /// utilizado para as tarefas que possuem prioridade elevada
    /// </summary>
    public int MachineSenderPrioritizedInterval { get; set; }
    
    /// <summary>
    /// Intervalo (em segundos) do orquestrador das tarefas do worker na memória
    /// </summary>
    public int QueueTaskOrchestratorInterval { get; set; }

    /// <summary>
    /// Caminho do executável do legado
    /// </summary>
    public string? MiraVexExePath { get; set; }
}
