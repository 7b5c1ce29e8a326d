/*
 * Bootstraps the WPF application. The constructor builds a dependency-injection container. Unless
 * the configured identifier is an empty string, it then starts an Entity Framework migration in
 * the background. The startup handler resolves the main window from that same container and shows
 * it only when a token is configured.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PSWData.Entity;
using PSWData.Utils.ExtensionsMethods;
using PSWManager.Services;
using PSWManager.Services.Interfaces;
using PSWManager.Utils.Configurations;
using System.Threading.Tasks;
using System.Windows;

namespace PSWManager
{
    /// <summary>
    /// Interação lógica para App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Built once in the constructor and shared by the startup handler and the migration, so it
        /// must exist before either of them uses it.
        /// </summary>
        private ServiceProvider _serviceProvider;

        public App()
        {

            var services = new ServiceCollection();
            ConfigureServices(services);
            _serviceProvider = services.BuildServiceProvider();

            // Skips the migration only when the identifier is exactly empty; a null identifier or
            // any non-empty value starts it.
            if (Configuration.Identifier is null || Configuration.Identifier != string.Empty)
            {
                // Runs on a thread-pool thread and is not awaited, so the window can open before
                // migration finishes; a failure is shown in a message.
                Task.Run(async () =>
                {
                    try
                    {
                        await RunMigration();
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show("Houve um erro ao atualizar o banco de dados: " + e.Message);
                    }
                });
            }
        }

        private void ConfigureServices(IServiceCollection services)
        {
            // If this registers no PSWDataContext, GetService returns null and the migration does
            // nothing.
            services.RegisterPswDataServices();

            services.AddSingleton<MainWindow>();
            services.AddScoped<IMachineService, MachineService>();
            services.AddScoped<IConnectionStatusService, ConnectionStatusService>();
            services.AddScoped<IMachineConnectionStatusService, MachineConnectionStatusService>();
        }

        private void OnStartup(object sender, StartupEventArgs e)
        {
            var mainWindow = _serviceProvider.GetService<MainWindow>();

            // An empty token closes the resolved window and returns before showing it, so only the
            // message appears.
            if(Configuration.Token == string.Empty)
            {
                mainWindow.Close();
                MessageBox.Show("Informe o Token nas configurações e inicie o serviços antes de continuar");
                return;
            }

            mainWindow.Show();
        }

        private async Task RunMigration()
        {
            using var _dbContext = _serviceProvider.GetService<PSWDataContext>();
            if (_dbContext != null)
                await _dbContext.Database.MigrateAsync();
        }
    }
}
