using ZenneLia.Utils;

namespace ZenneLia;

public class Worker : AbstractWorker
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        throw new NotImplementedException();
    }
}
