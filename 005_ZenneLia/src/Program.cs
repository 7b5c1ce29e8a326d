/*
 * Entry point that either manages the Windows service registration or runs the worker host. A
 * single `/Install` or `/Uninstall` argument shells out to `sc` and exits without starting the
 * host. Any other argument list builds a generic host and runs it until shutdown. That host wires
 * two hosted services to per-source executors, scrapers, communicators and queues, plus scoped
 * data services and Serilog logging.
 */
using CliWrap;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using PSWData.Utils.ExtensionsMethods;
using ZenneLia;
using ZenneLia.Communicators.IdClass.Interfaces;
using ZenneLia.Communicators.IdClass;
using ZenneLia.Communicators.IdClassFacial.Interfaces;
using ZenneLia.Communicators.IdClassFacial;
using ZenneLia.Communicators.IPointLine.Interfaces;
using ZenneLia.Communicators.IPointLine;
using ZenneLia.Communicators.IPointLineV1.Interfaces;
using ZenneLia.Communicators.IPointLineV1;
using ZenneLia.Communicators.IPointLineV2.Interfaces;
using ZenneLia.Communicators.IPointLineV2;
using ZenneLia.Communicators.InnerRep671.Interfaces;
using ZenneLia.Communicators.InnerRep671;
using ZenneLia.Communicators.InnerRepLegacy.Interfaces;
using ZenneLia.Communicators.InnerRepLegacy;
using ZenneLia.Communicators.InnerRep.Interfaces;
using ZenneLia.Communicators.InnerRep;
using ZenneLia.Communicators.IdX.Interfaces;
using ZenneLia.Communicators.IdX;
using ZenneLia.Executors;
using ZenneLia.Executors.Interfaces;
using ZenneLia.Scrapers.Interfaces;
using ZenneLia.Scrapers;
using ZenneLia.Sender.Interfaces;
using ZenneLia.Sender;
using ZenneLia.Services.Interfaces;
using ZenneLia.Services;
using ZenneLia.Socket.Interfaces;
using ZenneLia.Socket;
using Serilog;
using System.Net.Http.Headers;

class Program
{
    static async Task Main(string[] args)
    {
        
        // Any value other than "Development", including an unset variable, moves the working
        // directory to the executable's folder, so relative paths resolve there even when the
        // service control manager starts the process elsewhere.
        if (Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") != "Development")
        {
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        }


        try
        {
            // This check only writes a console line; an exception is caught and printed so startup
            // continues either way.
            if (WindowsServiceHelpers.IsWindowsService())
            {
                Console.WriteLine("Is Windows Service");
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("Error on check if is Windows Service: " + e.Message);
        }

        // The builder is created before the argument check but is built only when no install or
        // uninstall branch returns.
        var builder = CreateHostBuilder(args);
        

        // Exactly one argument selects service management; a single argument that matches neither
        // command still returns here without running the host.
        if (args != null && args.Length == 1)
        {
            var pathToExe = Path.Combine(AppContext.BaseDirectory, "ZenneLia.exe");
            // DirectoryInfo.Name on a file path gives the last segment, so the service is named
            // "ZenneLia.exe", extension included. Install and uninstall derive it the same way, so
            // the names match.
            string serviceName = new DirectoryInfo(pathToExe).Name.ToString();
            if (args[0] == "/Install")
            {
                // Registers the service with automatic start, pointing binPath at the executable
                // in the base directory.
                await Cli
                    .Wrap("sc")
                    .WithArguments(new[] { "create", serviceName, $"binPath={pathToExe}", "start=auto" } )
                    .ExecuteAsync();
            }
            else if (args[0] == "/Uninstall")
            {
                // Stop runs before delete; with CliWrap's default validation a non-zero exit code
                // throws, so delete is reached only after stop succeeds.
                await Cli
                    .Wrap("sc")
                    .WithArguments(new[] { "stop", serviceName })
                    .ExecuteAsync();

                await Cli
                    .Wrap("sc")
                    .WithArguments(new[] { "delete", serviceName })
                    .ExecuteAsync();
            }

            return;
        }

        // Run blocks until the host shuts down, which includes a stop request from the service
        // control manager.
        var host = builder.Build();

        host.Run();
    }

    public static IHostBuilder CreateHostBuilder(string[] args)
    {
        // The content root is pinned to the executable's folder, so configuration files load from
        // there regardless of the current directory.
        return Host.CreateDefaultBuilder(args)
            .UseContentRoot(AppContext.BaseDirectory)
            .ConfigureServices(services =>
        {
            services.RegisterPswDataServices();
            
            // Both hosted services are started by the host when it runs.
            services.AddHostedService<Worker>();
            services.AddHostedService<QueueTaskOrchestrator>();

            // Transient, so every resolution creates a new HttpClient.
            services.AddTransient<HttpClient>();

            // One connector instance is shared by every consumer.
            services.AddSingleton<ISocketConnector, SocketConnector>();

            services.AddSingleton<IQueueTask, QueueTask>();
            
            services.AddTransient<IExecutorFactory, ExecutorFactory>();
            
            // Each executor is resolvable by its concrete type and also as an IExecutor. Resolving
            // IEnumerable<IExecutor> yields one new instance of each of these eight, and resolving
            // a single IExecutor gives the last one registered.
            services.AddTransient<IdClassExecutor>().AddTransient<IExecutor, IdClassExecutor>(s => s.GetService<IdClassExecutor>());
            services.AddTransient<IdClassFacialExecutor>().AddTransient<IExecutor, IdClassFacialExecutor>(s => s.GetService<IdClassFacialExecutor>());
            services.AddTransient<IdXExecutor>().AddTransient<IExecutor, IdXExecutor>(s => s.GetService<IdXExecutor>());
            services.AddTransient<InnerRepExecutor>().AddTransient<IExecutor, InnerRepExecutor>(s => s.GetService<InnerRepExecutor>());
            services.AddTransient<InnerRep671Executor>().AddTransient<IExecutor, InnerRep671Executor>(s => s.GetService<InnerRep671Executor>());
            services.AddTransient<InnerRepLegacyExecutor>().AddTransient<IExecutor, InnerRepLegacyExecutor>(s => s.GetService<InnerRepLegacyExecutor>());
            services.AddTransient<IPointLineV1Executor>().AddTransient<IExecutor, IPointLineV1Executor>(s => s.GetService<IPointLineV1Executor>());
            services.AddTransient<IPointLineV2Executor>().AddTransient<IExecutor, IPointLineV2Executor>(s => s.GetService<IPointLineV2Executor>());
            
            services.AddTransient<IScraperFactory, ScraperFactory>();
            
            // The same dual registration as the executors applies here, giving eight IScraper
            // implementations.
            services.AddTransient<IdClassScraper>().AddTransient<IScraper, IdClassScraper>(s => s.GetService<IdClassScraper>());
            services.AddTransient<IdClassFacialScraper>().AddTransient<IScraper, IdClassFacialScraper>(s => s.GetService<IdClassFacialScraper>());
            services.AddTransient<IdXScraper>().AddTransient<IScraper, IdXScraper>(s => s.GetService<IdXScraper>());
            services.AddTransient<InnerRepScraper>().AddTransient<IScraper, InnerRepScraper>(s => s.GetService<InnerRepScraper>());
            services.AddTransient<InnerRep671Scraper>().AddTransient<IScraper, InnerRep671Scraper>(s => s.GetService<InnerRep671Scraper>());
            services.AddTransient<InnerRepLegacyScraper>().AddTransient<IScraper, InnerRepLegacyScraper>(s => s.GetService<InnerRepLegacyScraper>());
            services.AddTransient<IPointLineV1Scraper>().AddTransient<IScraper, IPointLineV1Scraper>(s => s.GetService<IPointLineV1Scraper>());
            services.AddTransient<IPointLineV2Scraper>().AddTransient<IScraper, IPointLineV2Scraper>(s => s.GetService<IPointLineV2Scraper>());

            services.AddTransient<ISenderFactory, SenderFactory>();
            
            // Only one ISender implementation is registered.
            services.AddTransient<Sender>().AddTransient<ISender, Sender>(s => s.GetService<Sender>());

            // Communicators are transient, but each source's queue is a singleton, so every
            // communicator and consumer of that source shares one queue.
            services.AddTransient<IIdClassCommunicator, IdClassCommunicator>();
            services.AddSingleton<IIdClassQueue, IdClassQueue>();
            
            services.AddTransient<IIdClassFacialCommunicator, IdClassFacialCommunicator>();
            services.AddSingleton<IIdClassFacialQueue, IdClassFacialQueue>();
            
            services.AddTransient<IIdXCommunicator, IdXCommunicator>();
            services.AddSingleton<IIdXQueue, IdXQueue>();
            
            services.AddTransient<IInnerRepCommunicator, InnerRepCommunicator>();
            services.AddSingleton<IInnerRepQueue, InnerRepQueue>();
            
            services.AddTransient<IInnerRep671Communicator, InnerRep671Communicator>();
            services.AddSingleton<IInnerRep671Queue, InnerRep671Queue>();
            
            services.AddTransient<IInnerRepLegacyCommunicator, InnerRepLegacyCommunicator>();
            services.AddSingleton<IInnerRepLegacyQueue, InnerRepLegacyQueue>();
            
            // The V1 communicator has no queue of its own. The single IIPointLineQueue below is
            // shared by both V1 and V2.
            services.AddTransient<IIPointLineV1Communicator, IPointLineV1Communicator>();
            
            services.AddTransient<IIPointLineV2Communicator, IPointLineV2Communicator>();
            services.AddSingleton<IIPointLineQueue, IPointLineQueue>();

            // These are scoped, so singleton hosted services must create a scope to resolve them.
            services.AddScoped<IConnectionStatusService, ConnectionStatusService>();
            services.AddScoped<IMachineService, MachineService>();
            services.AddScoped<IMachineConnectionStatusService, MachineConnectionStatusService>();
            services.AddScoped<IRecordService, RecordService>();
            services.AddScoped<ISendingService, SendingService>();

            services.Configure<HostOptions>(hostOptions =>
            {
                // With Ignore, an unhandled exception in one background service ends only that
                // service, and the host and the other services keep running.
                hostOptions.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.Ignore; 
            });


        }).UseSerilog((hostingContext, services, loggerConfiguration) => loggerConfiguration.ReadFrom.Configuration(hostingContext.Configuration))
        .UseWindowsService();
    }
}
