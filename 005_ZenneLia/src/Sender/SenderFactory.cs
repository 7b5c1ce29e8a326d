using Microsoft.Extensions.Logging;
using PSWData.Entity.Models;
using ZenneLia.Sender.Interfaces;
using ZenneLia.Utils.ExtensionMethods;

namespace ZenneLia.Sender;

/// <summary>
/// Resolves a new sender from the service provider and sets it up with the machine before
/// returning it.
/// </summary>
public class SenderFactory : ISenderFactory
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<SenderFactory> _logger;

    public SenderFactory(IServiceProvider serviceProvider, ILogger<SenderFactory> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    public ISender GetInstance(Machine machine)
    {
        var sender = (ISender)_serviceProvider.GetService(typeof(Sender))!;
        sender.Setup(machine);
        _logger.AppDebug("[SenderFactory] Instância do Sender criada para o equipamento (" + machine.Id + " - " + machine.MachineId + " - " + machine.MachineName + ")");

        return sender;
    }
}
