using System.Text.Json.Serialization;
using DORBETRACore.Integrations.CollectorMachine.Models;
using SocketIOClient;

namespace ZenneLia.Socket.Output;
