/*
 * Declares a factory whose GetInstance returns a non-nullable IExecutor for a Machine.
 */
using PSWData.Entity.Models;

namespace ZenneLia.Executors.Interfaces;

public interface IExecutorFactory
{
    IExecutor GetInstance(Machine machine);
}
