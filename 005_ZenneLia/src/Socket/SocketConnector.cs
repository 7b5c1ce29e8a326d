/*
 * Keeps one lazily created Socket.IO client for the process and hands it to the rest of the
 * worker. Setup builds the client once from the configured URL. It can switch to a Windows 7
 * compatible WebSocket and adjust process-wide TLS settings, then attaches logging handlers for
 * connection events. ConnectAsync runs Setup when needed and opens the connection. GetConnector
 * returns the client only after Setup has run, and both EmitAsync overloads send a payload,
 * waiting and retrying while no client object exists.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ZenneLia.Socket.Interfaces;
using ZenneLia.Socket.Output;
using ZenneLia.Utils.Configurations;
using ZenneLia.Utils.ExtensionMethods;
using ZenneLia.Utils.Helpers;

namespace ZenneLia.Socket;

public sealed class SocketConnector : ISocketConnector
{
    private readonly ILogger<Worker> _logger;
    /// <summary>
    /// Shared by every method. It stays null until Setup creates the client, and from then on Setup
    /// returns this same instance.
    /// </summary>
    private SocketIOClient.SocketIO _socket;
    public SocketConnector(ILogger<Worker> logger)
    {
        _logger = logger;
    }

    public SocketIOClient.SocketIO Setup()
    {
        // Repeat calls return the cached client, so the options and event handlers below are
        // applied only once.
        if (_socket != null) return _socket;

        var url = Configuration.Socket.GetConnectionUrl();

        try
        {
            // Uses Engine.IO protocol 4, waits 60 000 ms between reconnection attempts and starts
            // on long-polling; AutoUpgrade allows a later switch to WebSocket.
            _socket = new SocketIOClient.SocketIO(url, new SocketIOClient.SocketIOOptions
            {
                EIO = 4,
                ReconnectionDelay = 60000,
                Transport = SocketIOClient.Transport.TransportProtocol.Polling,
                AutoUpgrade = true,
            });

            if (!string.IsNullOrEmpty(Configuration.Socket.HandshakeOverrideKey))
            {
                _logger.LogWarning("[SocketIO] HandshakeOverrideKey configurado");
                // The client has already been built from the configured URL, so this new value
                // only reaches the log messages below.
                url = "---alternative url---";
            }

            void SetupCompatibilityCallbacks()
            {
                // This path applies only when the setting is on and the OS description starts with
                // Windows 7; elsewhere the client keeps its default WebSocket provider.
                if (Configuration.Socket.UseWindows7Socket && EnvironmentHelper.GetOsInfo().StartsWith("Windows 7"))
                {
                    _logger.LogInformation("[SocketIO] Usando modo de compatibilidade com Windows 7");
                    _socket.ClientWebSocketProvider = () =>
                    {
                        return new SocketIOClient.Windows7.ClientWebSocketManaged(3);
                    };

                    if ("https".Equals(Configuration.Socket.Protocol))
                    {
                        if (Configuration.Socket.OverrideSecurityProtocol)
                        {
                            // A configured name such as TLS12 is looked up in the table below; a
                            // null or empty setting falls back to the system default.
                            if (Configuration.Socket.SecurityProtocolType != null && Configuration.Socket.SecurityProtocolType != string.Empty)
                            {
                                var securityProtocols = new Dictionary<string, SecurityProtocolType>
                                {
                                    { "TLS", SecurityProtocolType.Tls },
                                    { "TLS11", SecurityProtocolType.Tls11 },
                                    { "TLS12", SecurityProtocolType.Tls12 },
                                    { "DEFAULT", SecurityProtocolType.SystemDefault }
                                };

                                // ServicePointManager settings are static, so this changes the TLS
                                // versions for every HTTP connection in the process, not only for
                                // the socket.
                                ServicePointManager.SecurityProtocol = securityProtocols
                                    .GetValueSafely(Configuration.Socket.SecurityProtocolType);
                            }
                            else
                            {
                                ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
                            }
                        }

                        if (Configuration.Socket.OverrideValidationCallback)
                        {
                            ServicePointManager.ServerCertificateValidationCallback =
                                (sender, certificate, chain, sslPolicyErrors) =>
                                {
                                    // Accepts a server certificate only when the TLS handshake
                                    // reported no policy errors.
                                    return sslPolicyErrors == SslPolicyErrors.None;
                                };
                        }
                    }
                }
            }

            SetupCompatibilityCallbacks();

            _logger.LogInformation("[SocketIO] Setup SocketIO ({url})", url);
        }
        catch (Exception ex)
        {
            // The error is logged with its stack trace and rethrown, so callers of Setup and
            // ConnectAsync see the failure.
            _logger.LogError("[SocketIO] Failed to create SocketIO ({url}): {error}", url, ex.Message);
            _logger.LogError(ex.StackTrace);
            throw;
        }

        // These handlers are attached after the try block, so they are only added once
        // construction and compatibility setup have finished without throwing.
        _socket.OnConnected += (sender, e) =>
        {
            _logger.LogInformation("[SocketIO] Socket conectado ({id}, {transport})", _socket.Id,
                _socket.Options.Transport.ToString());
        };
        _socket.OnError += (sender, e) => { _logger.LogError("[SocketIO] Erro ao conectar com socket: {message}", e); };
        _socket.OnReconnectAttempt += (sender, e) =>
        {
            _logger.LogInformation("[SocketIO] Reconectando com o socket ({attempt})", e);
        };

        _socket.OnReconnectFailed += (sender, e) =>
        {
            _logger.LogInformation("[SocketIO] Falha ao reconectar com o socket");
        };

        _socket.OnReconnectError += (sender, e) =>
        {
            _logger.LogError("[SocketIO] Erro ao reconectar com o socket: {message}", e.Message);
            _logger.AppDebug(e.InnerException?.Message);
            _logger.AppDebug(e.StackTrace);
        };

        _socket.OnDisconnected += (sender, e) => { _logger.LogWarning("[SocketIO] Socket desconectado"); };

        return _socket;
    }

    public async Task ConnectAsync()
    {
        if (_socket == null)
        {
            Setup();
        }

        if (_socket == null) return;


        try
        {
            // A failure is logged and rethrown, and the caller decides whether to retry.
            await _socket.ConnectAsync();
        }
        catch (Exception e)
        {
            _logger.LogError("[SocketIO] Erro ao conectar com o SocketIO: {error}", e.Message);
            _logger.LogError(e.StackTrace);
            throw;
        }
    }

    public bool HasConnectedSocket()
    {
        // True only when the client exists and the library reports it as connected.
        return (_socket != null && _socket.Connected);
    }

    public SocketIOClient.SocketIO GetConnector()
    {
        // Callers must run Setup or ConnectAsync first, because nothing is created lazily here.
        if (_socket == null) throw new Exception("SocketIO ainda não foi iniciado");
        return _socket;
    }

    /// <summary>
    /// Logs the event name, and logs the serialized payload at information level when logPayload is
    /// set, or through AppDebug otherwise. The send goes ahead whenever the client object exists,
    /// even if it is not connected. When no client exists, the method calls itself again after
    /// waiting attempt × 25 000 ms. With maxRetry 2 it waits 25 s, then 50 s, and returns false on
    /// the third check; with maxRetry 0 it fails at once.
    /// </summary>
    public async Task<bool> EmitAsync<T>(string evName, SocketRequest<T> request, int maxRetry = 0, int attempt = 1, bool logPayload = false)
    {
        _logger.LogInformation("[SocketIO] Emitindo evento (" + evName + ")");
        if (logPayload)
        {
            _logger.LogInformation("[SocketIO] Event (" + evName + ") Payload: " + JsonSerializer.Serialize(request.payload));
        }
        else
        {
            _logger.AppDebug("[SocketIO] Event (" + evName + ") Payload: " + JsonSerializer.Serialize(request.payload));
        }

        if (_socket != null)
        {
            await _socket.EmitAsync(evName, request);
            _logger.LogInformation("[SocketIO] Evento (" + evName + ") emitido");
            return true;
        }

        if (attempt <= maxRetry)
        {
            _logger.AppDebug("[SocketIO] Evento (" + evName + ") não pode ser emitido pois não existe conexão ativa. Uma nova tentativa será feita.");
            await Task.Delay(attempt * 25000).SafeDelay();
            var res = await EmitAsync(evName, request, maxRetry, attempt + 1, logPayload);
            return res;
        }

        _logger.LogError("[SocketIO] Não foi possível emitir o evento {name}. Tentativas: {maxRetry}", evName,
            maxRetry);
        return false;
    }
    /// <summary>
    /// Follows the same flow as the overload above, but passes the ack callback to the library so
    /// the server's acknowledgement reaches it; each retry forwards the same callback.
    /// </summary>
    public async Task<bool> EmitAsync<T>(string evName, SocketRequest<T> request, Action<SocketIOClient.SocketIOResponse> ack, int maxRetry = 0, int attempt = 1, bool logPayload = false)
    {
        _logger.LogInformation("[SocketIO] Emitindo evento (" + evName + ")");
        if (logPayload)
        {
            _logger.LogInformation("[SocketIO] Event (" + evName + ") Payload: " + JsonSerializer.Serialize(request.payload));
        }
        else
        {
            _logger.AppDebug("[SocketIO] Event (" + evName + ") Payload: " + JsonSerializer.Serialize(request.payload));
        }

        if (_socket != null)
        {
            await _socket.EmitAsync(evName, ack, request);
            _logger.LogInformation("[SocketIO] Evento (" + evName + ") emitido");
            return true;
        }

        if (attempt <= maxRetry)
        {
            _logger.AppDebug("[SocketIO] Evento (" + evName + ") não pode ser emitido pois não existe conexão ativa. Uma nova tentativa será feita.");
            await Task.Delay(attempt * 25000).SafeDelay();
            var res = await EmitAsync(evName, request, ack, maxRetry, attempt + 1, logPayload);
            return res;
        }

        _logger.LogError("[SocketIO] Não foi possível emitir o evento {name}. Tentativas: {maxRetry}", evName,
            maxRetry);
        return false;
    }
}
