using System.Globalization;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PSWCore;
using ZenneLia.Services.Interfaces;
using ZenneLia.Utils.Configurations;
using ZenneLia.Utils.ExtensionMethods;

namespace ZenneLia.Services;

/// <summary>
/// Every Worker.QueueTaskOrchestratorInterval seconds: removes the current task of the shared
/// queue once it has expired, and writes the present time (pt-BR) to the status file the manager
/// reads to tell whether the service is running.
/// </summary>
public class QueueTaskOrchestrator : BackgroundService
{
    private readonly ILogger<QueueTaskOrchestrator> _logger;
    private readonly IQueueTask _queueTask;

    public QueueTaskOrchestrator(ILogger<QueueTaskOrchestrator> logger, IQueueTask queueTask)
    {
        _logger = logger;
        _queueTask = queueTask;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var currentTask = _queueTask.CurrentTask;
                if (currentTask != null && currentTask.ExpiresAt.CompareTo(DateTime.Now) < 0)
                {
                    _logger.LogWarning("[QueueTaskOrchestrator] Removendo task {task} expirada da fila ({count} na fila)",
                        currentTask.Id, _queueTask.Count());
                    _queueTask.Dispose(currentTask.Id);
                }

                File.WriteAllText(Constant.SERVICE_STATUS_FILE, DateTime.Now.ToString(new CultureInfo("pt-BR", false)));
            }
            catch (Exception e)
            {
                _logger.LogError("[QueueTaskOrchestrator] Erro ao orquestrar fila de tarefas: {error}", e.Message);
            }

            await Task.Delay(TimeSpan.FromSeconds(Configuration.Worker.QueueTaskOrchestratorInterval), stoppingToken)
                .SafeDelay();
        }
    }
}
