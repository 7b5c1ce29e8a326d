using Microsoft.Extensions.Logging;
using ZenneLia.Communicators.IdX.Interfaces;
using ZenneLia.Utils.Exceptions;
using ZenneLia.Utils.ExtensionMethods;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ZenneLia.Communicators.IdX
{
    /// <summary>
    /// One pending request for a device; only the first item of a device's list may run.
    /// </summary>
    public class IdXQueueItem
    {
        public Guid Id { get; set; }

        public DateTime ExpiresAt { get; set; }
    }

    /// <summary>
    /// Classe com o rabo da fila de IdX
    /// </summary>
    public class IdXQueue : IIdXQueue
    {
        private readonly ILogger<IdXQueue> _logger;
        /// <summary>
        /// Todos os equipamentos como chave e no valor retornamos as Guid
        /// </summary>
        private Dictionary<string, List<IdXQueueItem>> _queue = new Dictionary<string, List<IdXQueueItem>>();

        /// <summary>
        /// Counts how many times CanRun returned false for each guid, so a waiter that never
        /// reaches the head is eventually thrown out.
        /// </summary>
        private Dictionary<Guid, int> _disasterControl = new Dictionary<Guid, int>();
        private CancellationTokenSource _cancellationSendAllTokenSource;

        /// <summary>
        /// At the 150 ms interval, 1500 refused polls is roughly 225 seconds of waiting before the
        /// task is dropped.
        /// </summary>
        private readonly int _disasterLimit = 1500;

        public IdXQueue(ILogger<IdXQueue> logger)
        {
            _logger = logger;

            _cancellationSendAllTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// Intervalo de loop do dispatcher
        /// </summary>
        public int Interval { get { return 150; } }

        public CancellationToken StoppingToken { get { return _cancellationSendAllTokenSource.Token; } }

        /// <summary>
        /// Enfileira a requisição
        /// </summary>
        /// <param name="identifier">Identificador do dispositivo a ser enfileirado</param>
        /// <param name="guid">Identificador único da task de enfileiramento</param>
        public void Queue(string identifier, Guid guid, int expiration = 30000)
        {
            lock (_queue)
            {
                // Each call appends, so queuing the same guid twice leaves two entries and it must be
                // disposed twice.
                Console.WriteLine("IdXQueue: Add " + identifier + " - " + guid);
                /// Verificando se o comunicador está em nosso cache
                List<IdXQueueItem> __queueList = _queue.GetValueSafely(identifier);

                /// Caso não esteja dentro do cabe
                if (__queueList == null)
                {
                    // A list is created once per identifier and kept until Reset removes it.
                    __queueList = new List<IdXQueueItem>();
                    _queue.Add(identifier, __queueList);
                }

                /// Adicionando na lista
                __queueList.Add(new IdXQueueItem { Id = guid, ExpiresAt = DateTime.Now.AddMilliseconds(expiration) });
            }
        }

        /// <summary>
        /// Verifica se a current task pode rodar
        /// Caso o primeiro da lista seja o mesmo guid isso quer dizer que o item pode rodar
        /// Caso não seja aguarda a chamada em Dispose para avançar o método.
        /// </summary>
        /// <param name="identifier">Identificador do equipamento utilizado para filtrar a fila</param>
        /// <param name="guid">Identificador único da task de enfileiramento</param>
        /// <returns></returns>
        public bool CanRun(string identifier, Guid guid)
        {
            lock (_queue)
            {
                /// Pegando em nosso disastercontrol o guid e retornando 0 caso não encontre
                int disasterCount = _disasterControl.GetValueSafely(guid);

                // Returns true only when guid is at the head; otherwise it either throws or counts one
                // more failed poll and returns false.
                Console.WriteLine("IdXQueue: CanRun(" + disasterCount + ") " + identifier + " - " + guid);
                /// A lista da fila
                List<IdXQueueItem> _queueList = _queue.GetValueSafely(identifier) ?? new List<IdXQueueItem>();

                /// Controle de segurança, softlock
                if (_queueList.Count == 0)
                {
                    // The list is empty when Reset dropped it or every item was disposed, so waiting
                    // would never end.
                    _logger.LogWarning("[IDClassFacialQueue] Uma task foi removida da fila {identifier}, pois a mesma não se encontrava (Provavelmente após reset)", identifier);
                    Dispose(identifier, guid);
                    throw new CommunicatorTimeoutException("[GATEWAY_ISSUE]: IDClassFacialQueue task " + guid.ToString() + " not found");
                }

                /// Pegando o rabo da fila
                var tail = _queueList.FirstOrDefault();

                if (tail != null)
                {
                    /// Se for igual deixe a thread rodar
                    if (tail.Id == guid)
                    {
                        Console.WriteLine("IdXQueue: Dispatched " + identifier + " - " + guid);
                        return true;
                    }
                    else
                    {
                        // The waiter's own expiry is checked before the head's, so an expired waiter
                        // throws even if the head is also stuck.
                        var isExpired = _queueList.Where(x => x.Id == guid && x.ExpiresAt.CompareTo(DateTime.Now) < 0)
                                                  .FirstOrDefault();

                        if (isExpired != null)
                        {
                            _logger.LogWarning("[IdXQueue] Uma task da fila {identifier} foi removida após atingir o limite", identifier);
                            Dispose(identifier, guid);
                            throw new CommunicatorTimeoutException("[GATEWAY_ISSUE]: IdXQueue task " + guid.ToString() + " expired");
                        }

                        // The guid is absent when another caller already disposed it or Reset replaced
                        // the list.
                        if (_queueList.Where(x => x.Id == guid).ToList().Count == 0)
                        {
                            _logger.LogWarning("[IdXQueue] Uma task foi removida da fila {identifier}, pois a mesma não se encontrava", identifier);
                            Dispose(identifier, guid);
                            throw new CommunicatorTimeoutException("[GATEWAY_ISSUE]: IdXQueue task " + guid.ToString() + " not found");
                        }

                        /// Forçando um processamento. Isso pode ocorrer quando uma task morrer na fila e precisarmos forçar o processamento da mesma para que ela avance
                        if (tail.ExpiresAt.CompareTo(DateTime.Now) < 0)
                        {
                            // Removing an expired head only frees the slot; this call still returns
                            // false and the next waiter gets the turn on a later poll.
                            _logger.LogWarning("[IdXQueue] Forçando a remoção de item {task} preso na fila {queue}", tail.Id, identifier);
                            Dispose(identifier, tail.Id);
                        }
                    }
                }

                /// Se exeder o limite que definimos naõ e permitido
                if (disasterCount >= _disasterLimit)
                {
                    _logger.LogWarning("[IdXQueue] Uma task foi removida da fila {identifier}, pois a mesma atingiu o limite de desastre ", identifier);
                    Dispose(identifier, guid);
                    throw new CommunicatorTimeoutException("[GATEWAY_ISSUE]: IdXQueue task " + guid.ToString() + " timeout");
                }

                /// Update no disaster count
                _disasterControl.AddOrUpdate(guid, disasterCount + 1);

                return false;
            }
        }

        /// <summary>
        /// Remove o guid da fila
        /// </summary>
        /// <param name="identifier">Identificador do equipamento utilizado para filtrar a fila</param>
        /// <param name="guid">Identificador único da task de enfileiramento</param>
        public void Dispose(string identifier, Guid guid)
        {
            lock (_queue)
            {
                // Must be called once the request finishes, otherwise the next guid waits until this
                // item expires.
                Console.WriteLine("IdXQueue: Dispose " + identifier + " - " + guid);
                _disasterControl.Remove(guid);

                /// A lista da fila
                List<IdXQueueItem> _queueList = _queue.GetValueSafely(identifier) ?? new List<IdXQueueItem>(); ;

                /// Algumas tasks podem ter sido removidas ao chamar o método reset, se removermos a task por aqui não irá existir e cairemos na exception.
                /// Isso pode não ser um erro e por isso um warning foi usado.

                /// Pegando a task que queremos remover
                IdXQueueItem? toBeRemovedTask = _queueList.Where(x => x.Id == guid)
                                                          .FirstOrDefault();

                // A missing item is only logged, since Reset or a forced removal may already have
                // taken it out.
                if (toBeRemovedTask != null)
                {
                    /// Removendo da fila
                    if (!_queueList.Remove(toBeRemovedTask))
                    {
                        _logger.LogError("[IdXQueue] Não foi possível remover item {guid} da fila {identifier}", guid, identifier);
                    }
                }
                else
                {
                    _logger.LogWarning("[IdXQueue] Item {guid} não encontrado na fila {identifier}", guid, identifier);
                }
            }
        }

        /// <summary>
        /// Reseta uma fila, útil quando alteramos os dados do dispositivo, precisamos deixar uma nova requisição subit para abrir uma nova conexão.
        /// </summary>
        /// <param name="identifier">Identifier do equipamento</param>
        public void Reset(string identifier)
        {
            lock (_queue)
            {
                // Waiters still polling for this identifier will find an empty list and get a timeout
                // exception from CanRun.
                Console.WriteLine("IdxQueue: Reset " + identifier);
                try
                {
                    // Dictionary.Remove returns false for a missing key rather than throwing, so an
                    // unknown identifier is a no-op.
                    _queue.Remove(identifier);
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Retorna o total de Guids na fila
        /// </summary>
        /// <param name="identifier">Identificador do equipamento utilizado para filtrar a fila</param>
        /// <returns>total de tasks na fila</returns>
        public int Count(string identifier)
        {
            lock (_queue)
            {
                // An identifier never queued, or reset, counts as 0.
                return (_queue.GetValueSafely(identifier) ?? new List<IdXQueueItem>()).Count;
            }
        }

        /// <summary>
        /// Retorna os guids do equipamento
        /// </summary>
        /// <param name="machineId">id da máuina</param>
        /// <returns>lista de guid</returns>
        public List<IdXQueueItem> Items(string machineId)
        {
            /// A lista da fila
            return _queue.GetValueSafely(machineId) ?? new List<IdXQueueItem>(); ;
        }
    }
}
