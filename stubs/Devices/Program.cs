// Stand-in for the time clocks: `dotnet run --project stubs/Devices -- <port> [<port>...] [--671]`
// plays one clock per port on 127.0.0.1 (HTTPS, self-signed). Register a punch with
// POST https://127.0.0.1:<port>/tester/punch {"identifier":"<pis or cpf>"}.
namespace Devices;

internal static class Program
{
    private static async Task Main(string[] args)
    {
        var layout671 = args.Contains("--671");
        var ports = args.Where(a => !a.StartsWith("--")).Select(int.Parse).DefaultIfEmpty(7001).ToList();
        var apps = new List<WebApplication>();
        foreach (var port in ports)
        {
            apps.Add(await DeviceHost.StartAsync(new Clock { Layout671 = layout671 }, port));
            Console.WriteLine($"[Devices] Relógio em https://127.0.0.1:{port}");
        }
        await Task.WhenAll(apps.Select(a => a.WaitForShutdownAsync()));
    }
}
