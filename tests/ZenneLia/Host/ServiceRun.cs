using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using PSWData.Entity;

namespace Tests.ZenneLia.Host;

/// <summary>
/// The built service (ZenneLia.dll of the test output) started from its Main in a folder of its
/// own, so that its static settings come from its own appsettings.json: the server stand-in's free
/// port, an empty Identifier, short intervals. The server stand-in (node stubs/server) runs on that
/// port; what it prints is kept in Events.
/// </summary>
public sealed class ServiceRun : IAsyncDisposable
{
    private static readonly string[] OwnFiles = ["ZenneLia.dll", "ZenneLia.deps.json", "ZenneLia.runtimeconfig.json"];
    private static readonly string[] LeftOut = ["appsettings.json", "appsettings.Development.json", "logs", "zennelia.db", "zennelia.db-wal", "zennelia.db-shm", "service-status.txt"];
    private readonly List<JsonElement> _events = new();
    private Process? _server, _service;
    private readonly bool _development;

    public string Folder { get; } = Directory.CreateTempSubdirectory("zennelia-").FullName;
    public int Port { get; } = FreePort();
    public string Identifier { get; private set; } = "";

    public static string RepoRoot([CallerFilePath] string file = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "../../.."));

    /// <summary>
    /// The service's folder: its own files and settings, everything else linked to the test output.
    /// In development its settings are appsettings.Development.json and it runs from the folder's cwd.
    /// </summary>
    public ServiceRun(Action<JsonNode>? settings = null, bool development = false)
    {
        _development = development;
        foreach (var entry in Directory.EnumerateFileSystemEntries(AppContext.BaseDirectory))
        {
            var name = Path.GetFileName(entry);
            var target = Path.Combine(Folder, name);
            if (OwnFiles.Contains(name)) File.Copy(entry, target);
            else if (!LeftOut.Contains(name)) File.CreateSymbolicLink(target, entry);
        }

        var json = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")))!;
        json["Identifier"] = "";
        json["Socket"]!["Port"] = Port;
        json["Worker"]!["MachineScraperInterval"] = 1000;
        json["Worker"]!["MachineSenderInterval"] = 500;
        json["Worker"]!["QueueTaskOrchestratorInterval"] = 1;
        settings?.Invoke(json);
        File.WriteAllText(Path.Combine(Folder, SettingsFile), json.ToJsonString());
    }

    public string SettingsFile => _development ? "appsettings.Development.json" : "appsettings.json";

    public static async Task<ServiceRun> StartAsync(Action<JsonNode>? settings = null, bool development = false)
    {
        var run = new ServiceRun(settings, development);
        try
        {
            await run.StartServerAsync();
            run._service = run.Start("dotnet", Path.Combine(run.Folder, "ZenneLia.dll"));
            run.Identifier = (await run.WaitForAsync("connected")).GetProperty("identifier").GetString()!;
            return run;
        }
        catch
        {
            // No test gets the run to dispose of: stop the server and the service here
            await run.DisposeAsync();
            throw;
        }
    }

    private async Task StartServerAsync()
    {
        _server = Start("node", Path.Combine(RepoRoot(), "stubs/server/server.js"), Port.ToString());
        var listening = new TaskCompletionSource();
        _server.OutputDataReceived += (sender, e) =>
        {
            if (e.Data == null) return;
            var line = JsonDocument.Parse(e.Data).RootElement;
            if (line.TryGetProperty("listening", out _)) listening.TrySetResult();
            else lock (_events) _events.Add(line);
        };
        _server.BeginOutputReadLine();
        await listening.Task.WaitAsync(TimeSpan.FromSeconds(20));
    }

    /// <summary>Runs the program in the service's folder, as the service control manager would</summary>
    public Process Start(string file, params string[] args)
    {
        var info = new ProcessStartInfo(file, args) { WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true };
        info.Environment.Remove("DOTNET_ENVIRONMENT");
        if (_development)
        {
            info.WorkingDirectory = Directory.CreateDirectory(Path.Combine(Folder, "cwd")).FullName;
            info.Environment["DOTNET_ENVIRONMENT"] = "Development";
        }
        info.Environment["SC_SERVICES"] = Path.Combine(Folder, "sc-services.txt");
        info.Environment["PATH"] = Path.Combine(RepoRoot(), "stubs/sc") + ":" + info.Environment["PATH"];
        var process = Process.Start(info)!;
        if (file == "dotnet") process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>The first event the server stand-in received with that name (and matching payload)</summary>
    public async Task<JsonElement> WaitForAsync(string ev, Func<JsonElement, bool>? match = null, int seconds = 30)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (DateTime.Now < until)
        {
            lock (_events)
            {
                foreach (var line in _events)
                {
                    if (line.GetProperty("event").GetString() != ev) continue;
                    var payload = line.GetProperty("data").GetProperty("payload");
                    if (match == null || match(payload)) return payload;
                }
            }
            await Task.Delay(100);
        }
        throw new TimeoutException($"O servidor não recebeu {ev}. Recebidos: " + string.Join("\n", _events));
    }

    /// <summary>Sends an event to the service through the server stand-in's tester endpoint</summary>
    public async Task SendAsync(string ev, object body)
    {
        using var http = new HttpClient();
        var response = await http.PostAsync($"http://127.0.0.1:{Port}/tester/{ev}",
            new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
        response.EnsureSuccessStatusCode();
    }

    public Task SendCommandAsync(string machineId, string type, object? data = null) => SendAsync("command", new
    {
        type, id = Guid.NewGuid().ToString(), machineId, origin = "tests", trace = "", date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
        data = data ?? new { },
    });

    /// <summary>A sync-machines-settings list: (id, model, clock port, clientIdentifier) per machine</summary>
    public Task SyncAsync(params (string id, string name, int port, string? client)[] machines) => SendAsync("sync-machines-settings", new
    {
        licenseId = "", date = "",
        data = new
        {
            force = false,
            machines = machines.Select(m => new
            {
                m.id, m.name, clientIdentifier = m.client ?? Identifier, model = "ID_CLASS", host = "127.0.0.1", m.port,
                username = "admin", password = "admin", userIdentifier = "12345678901", syncTimeout = 1, initialNsr = 1, lastRecoveredNsr = 0,
            }),
        },
    });

    /// <summary>Speaks to the service's named pipe as the manager does: one line out, one line back</summary>
    public async Task<string?> PipeAsync(string command, object data)
    {
        await using var client = new NamedPipeClientStream(".", "psw-pipe-$" + Identifier + "-service", PipeDirection.InOut);
        await client.ConnectAsync(5000);
        var writer = new StreamWriter(client);
        await writer.WriteLineAsync(command + "|||" + JsonSerializer.Serialize(data));
        await writer.FlushAsync();
        return await new StreamReader(client).ReadLineAsync();
    }

    public PSWDataContext Db() => new(new DbContextOptionsBuilder<PSWDataContext>()
        .UseSqlite("Data Source=" + Path.Combine(Folder, "zennelia.db")).Options);

    /// <summary>Polls the service's database until the query gives what the check wants</summary>
    public async Task<T> UntilAsync<T>(Func<PSWDataContext, T> query, Func<T, bool> check, int seconds = 30)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (true)
        {
            using (var db = Db())
            {
                var value = query(db);
                if (check(value) || DateTime.Now > until) return value;
            }
            await Task.Delay(200);
        }
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var process in new[] { _service, _server })
        {
            if (process == null) continue;
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync();
            process.Dispose();
        }
        SqliteCleanup();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }

    private static void SqliteCleanup() => Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
}
