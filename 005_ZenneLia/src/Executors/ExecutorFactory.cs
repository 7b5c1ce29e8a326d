/*
 * Chooses the executor for a device by matching Machine.MachineModel against fixed strings. Each
 * match asks the service provider for one concrete executor class, casts it to IExecutor, runs
 * Setup with the device and logs the instance's UniqueId. Every case has the same shape: resolve,
 * check for null, set up, return. Adding a model therefore means adding a case with its own class
 * and log text. A model with no case falls out of the switch to a warning and a null result, and a
 * matched class that can't be resolved logs an error and also returns null.
 */
using Microsoft.Extensions.Logging;
using PSWData.Entity.Models;
using ZenneLia.Executors.Interfaces;
using ZenneLia.Utils.ExtensionMethods;

namespace ZenneLia.Executors
{
    /// <summary>
    /// Maps a device model string to its executor type, resolves a new instance from the service
    /// provider and sets it up with the device before returning it.
    /// </summary>
    public class ExecutorFactory : IExecutorFactory
    {
        /// <summary>
        /// Resolved on every call, so whether two calls share an executor depends on how each class
        /// is registered, not on this factory.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<ExecutorFactory> _logger;

        public ExecutorFactory(IServiceProvider serviceProvider, ILogger<ExecutorFactory> logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        /// <summary>
        /// Returns null when the model is unknown or the service provider has no registration for
        /// the matching executor type; callers must check for null.
        /// </summary>
        public IExecutor GetInstance(Machine machine)
        {
            // Nullable because GetService returns null for an unregistered type and the as cast
            // gives null for an object that isn't an IExecutor. The method still returns that null
            // despite its non-nullable return type.
            IExecutor? executor;

            // A null MachineModel matches no case and reaches the warning after the switch.
            switch (machine.MachineModel)
            {
                // Both model strings share one executor; model matching is exact and
                // case-sensitive.
                case "ID_CLASS":
                case "ID_CLASS_671":
                    // Asks for the concrete class, not for IExecutor, so the executor class itself
                    // must be registered with the container.
                    executor = _serviceProvider.GetService(typeof(IdClassExecutor)) as IExecutor;

                    if (executor != null)
                    {
                        // Setup runs before the instance is handed out, so the returned executor
                        // always has its device and communicator settings in place.
                        executor.Setup(machine);
                        // REF is the executor's UniqueId, which ties this log line to the instance
                        // that is handed out.
                        _logger.AppDebug("[ExecutorFactory] Instância do IdClassExecutor criada para o equipamento (" + machine.Id + " - " + machine.MachineId + " - " + machine.MachineName + "). REF:" + executor.UniqueId);

                        return executor;
                    }

                    _logger.LogError("[ExecutorFactory] Não foi possível criar IdClassExecutor");
                    // No Setup has run; the caller gets null, and this log line is the only record
                    // of why.
                    return null;

                // ID_CLASS_FACIAL is a different exact string, so it doesn't fall into the
                // ID_CLASS group above and gets its own executor.
                case "ID_CLASS_FACIAL":
                    executor = _serviceProvider.GetService(typeof(IdClassFacialExecutor)) as IExecutor;

                    if (executor != null)
                    {
                        executor.Setup(machine);
                        _logger.AppDebug("[ExecutorFactory] Instância do IdClassFacialExecutor criada para o equipamento (" + machine.Id + " - " + machine.MachineId + " - " + machine.MachineName + "). REF:" + executor.UniqueId);

                        return executor;
                    }

                    _logger.LogError("[ExecutorFactory] Não foi possível criar IdClassFacialExecutor");
                    return null;

                // The same resolve, check and set-up steps, now for the ID_X model.
                case "ID_X":
                    executor = _serviceProvider.GetService(typeof(IdXExecutor)) as IExecutor;

                    if (executor != null)
                    {
                        executor.Setup(machine);
                        _logger.AppDebug("[ExecutorFactory] Instância do IdXExecutor criada para o equipamento (" + machine.Id + " - " + machine.MachineId + " - " + machine.MachineName + "). REF:" + executor.UniqueId);

                        return executor;
                    }

                    _logger.LogError("[ExecutorFactory] Não foi possível criar IdXExecutor");
                    return null;

                // INNER_REP, INNER_REP_671 and INNER_REP_LEG are separate strings that map to
                // three different executors; exact matching means none of them catches the others.
                case "INNER_REP":
                    executor = _serviceProvider.GetService(typeof(InnerRepExecutor)) as IExecutor;

                    if (executor != null)
                    {
                        executor.Setup(machine);
                        _logger.AppDebug("[ExecutorFactory] Instância do InnerRepExecutor criada para o equipamento (" + machine.Id + " - " + machine.MachineId + " - " + machine.MachineName + "). REF:" + executor.UniqueId);

                        return executor;
                    }

                    _logger.LogError("[ExecutorFactory] Não foi possível criar InnerRepExecutor");
                    return null;

                // Unlike ID_CLASS_671, which shares ID_CLASS's executor, this model has its own
                // executor class.
                case "INNER_REP_671":
                    executor = _serviceProvider.GetService(typeof(InnerRep671Executor)) as IExecutor;

                    if (executor != null)
                    {
                        executor.Setup(machine);
                        _logger.AppDebug("[ExecutorFactory] Instância do InnerRep671Executor criada para o equipamento (" + machine.Id + " - " + machine.MachineId + " - " + machine.MachineName + "). REF:" + executor.UniqueId);

                        return executor;
                    }

                    _logger.LogError("[ExecutorFactory] Não foi possível criar InnerRep671Executor");
                    return null;

                // The legacy model string is the abbreviated INNER_REP_LEG; a fuller spelling
                // matches no case.
                case "INNER_REP_LEG":
                    executor = _serviceProvider.GetService(typeof(InnerRepLegacyExecutor)) as IExecutor;

                    if (executor != null)
                    {
                        executor.Setup(machine);
                        _logger.AppDebug("[ExecutorFactory] Instância do InnerRepLegacyExecutor criada para o equipamento (" + machine.Id + " - " + machine.MachineId + " - " + machine.MachineName + "). REF:" + executor.UniqueId);

                        return executor;
                    }

                    _logger.LogError("[ExecutorFactory] Não foi possível criar InnerRepLegacyExecutor");
                    return null;

                // This model gets IPointLineV2Executor; plain I_POINT_LINE below maps to the V1
                // executor.
                case "I_POINT_LINE_V2":
                    executor = _serviceProvider.GetService(typeof(IPointLineV2Executor)) as IExecutor;

                    if (executor != null)
                    {
                        executor.Setup(machine);
                        _logger.AppDebug("[ExecutorFactory] Instância do IPointLineV2Executor criada para o equipamento (" + machine.Id + " - " + machine.MachineId + " - " + machine.MachineName + "). REF:" + executor.UniqueId);

                        return executor;
                    }

                    _logger.LogError("[ExecutorFactory] Não foi possível criar IPointLineV2Executor");
                    return null;

                // Only this exact string reaches the V1 executor; I_POINT_LINE_V2 is handled by
                // the case above.
                case "I_POINT_LINE":
                    executor = _serviceProvider.GetService(typeof(IPointLineV1Executor)) as IExecutor;

                    if (executor != null)
                    {
                        executor.Setup(machine);
                        _logger.AppDebug("[ExecutorFactory] Instância do IPointLineV1Executor criada para o equipamento (" + machine.Id + " - " + machine.MachineId + " - " + machine.MachineName + "). REF:" + executor.UniqueId);

                        return executor;
                    }

                    _logger.LogError("[ExecutorFactory] Não foi possível criar IPointLineV1Executor");
                    return null;
            }

            // Reached for any model without a case, including null or a different casing such as
            // "id_x". The model is passed as a structured log argument.
            _logger.LogWarning("[ExecutorFactory] Tentando criar um executor do tipo ({type}), não disponível para essa versão", machine.MachineModel);
            return null;
        }
    }
}
