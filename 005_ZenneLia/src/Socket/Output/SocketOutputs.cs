using System.Text.Json.Serialization;
using SocketIOClient;

namespace ZenneLia.Socket.Output;
