// Stand-in for the package SocketIOClient.Windows7 (not served by the registry): its
// ClientWebSocketManaged, the WebSocket that SocketConnector hands to SocketIOClient 3.0.6 on
// Windows 7. It implements SocketIOClient's IClientWebSocket over System.Net.WebSockets.ClientWebSocket.
using System.Net.WebSockets;
using System.Reactive.Subjects;
using SocketIOClient.Transport;

namespace SocketIOClient.Windows7;

public class ClientWebSocketManaged : IClientWebSocket
{
    private readonly ClientWebSocket _ws = new();
    private readonly Subject<string> _textSubject = new();
    private readonly Subject<byte[]> _bytesSubject = new();
    private readonly CancellationTokenSource _listenToken = new();

    /// <summary>eio: the Engine.IO protocol version; ClientWebSocket speaks every version alike</summary>
    public ClientWebSocketManaged(int eio)
    {
    }

    public IObservable<string> TextObservable => _textSubject;

    public IObservable<byte[]> BytesObservable => _bytesSubject;

    public void AddHeader(string key, string val) => _ws.Options.SetRequestHeader(key, val);

    public async Task ConnectAsync(Uri uri, CancellationToken cancellationToken)
    {
        await _ws.ConnectAsync(uri, cancellationToken);
        _ = Task.Run(ListenAsync);
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken)
    {
        await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, cancellationToken);
    }

    public async Task SendAsync(byte[] bytes, TransportMessageType type, bool endOfMessage, CancellationToken cancellationToken)
    {
        var messageType = type == TransportMessageType.Binary ? WebSocketMessageType.Binary : WebSocketMessageType.Text;
        await _ws.SendAsync(new ArraySegment<byte>(bytes), messageType, endOfMessage, cancellationToken);
    }

    /// <summary>Reads whole messages and passes text frames to TextObservable, binary ones to BytesObservable</summary>
    private async Task ListenAsync()
    {
        var buffer = new byte[4096];
        try
        {
            while (_ws.State == WebSocketState.Open && !_listenToken.IsCancellationRequested)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), _listenToken.Token);
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                if (result.MessageType == WebSocketMessageType.Close)
                {
                    _textSubject.OnCompleted();
                    _bytesSubject.OnCompleted();
                    return;
                }

                if (result.MessageType == WebSocketMessageType.Text)
                    _textSubject.OnNext(System.Text.Encoding.UTF8.GetString(message.ToArray()));
                else
                    _bytesSubject.OnNext(message.ToArray());
            }
        }
        catch (Exception e)
        {
            _textSubject.OnError(e);
            _bytesSubject.OnError(e);
        }
    }

    public void Dispose()
    {
        _listenToken.Cancel();
        _ws.Dispose();
        _textSubject.Dispose();
        _bytesSubject.Dispose();
    }
}
