/*
 * Declares the Socket.IO client connector: Setup returns the SocketIO instance and ConnectAsync
 * connects. EmitAsync sends a SocketRequest by event name, with an optional ack callback, and
 * returns a bool.
 */
using ZenneLia.Socket.Output;
using SocketIOClient;

namespace ZenneLia.Socket.Interfaces;

public interface ISocketConnector
{
    SocketIO Setup();
    Task ConnectAsync();
    bool HasConnectedSocket();
    SocketIO GetConnector();
    /// <summary>
    /// maxRetry defaults to 0 and attempt defaults to 1.
    /// </summary>
    Task<bool> EmitAsync<T>(string evName, SocketRequest<T> request, int maxRetry = 0, int attempt = 1, bool logPayload = false);
    Task<bool> EmitAsync<T>(string evName, SocketRequest<T> request, Action<SocketIOResponse> ack, int maxRetry = 0, int attempt = 1, bool logPayload = false);
}
