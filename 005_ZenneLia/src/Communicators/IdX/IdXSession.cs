using System.Collections.Concurrent;
using Controlid;
using ZenneLia.Communicators.IdX.Response;
using System.Collections.Generic;

namespace ZenneLia.Communicators.IdX
{
    /// <summary>
    /// Classe que armazena a última sessão válida utilizada em um determinado host. Nossa ideia é verificar se a última sessão ainda é a mesma.
    /// Caso exista uma backupSession não ocorrerão re-capturas de informações como: user_users, user_templates.
    /// </summary>
    public class IdXSession
    {
        /// <summary>
        /// Static, so the cached sessions are shared by every instance and live for the whole
        /// process, keyed by host.
        /// </summary>
        public static ConcurrentDictionary<string, RepCid> LastValidSession = new ConcurrentDictionary<string, RepCid>();
    }
}
