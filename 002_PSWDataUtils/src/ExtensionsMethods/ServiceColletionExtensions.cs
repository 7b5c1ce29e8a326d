/*
 * Registers PSWDataContext for dependency injection on SQLite, using the connection string built
 * from the Database configuration section.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PSWData.Entity;
using PSWData.Utils.Configurations;

namespace PSWData.Utils.ExtensionsMethods
{
    public static class ServiceColletionExtensions
    {
        public static IServiceCollection RegisterPswDataServices(this IServiceCollection services)
        {
            // Configuration is read once, at registration; a missing Database section makes this
            // call throw NullReferenceException.
            string connection = Configuration.Database.GetConnectionUrl();

            services.AddDbContext<PSWDataContext>(
                 options => options.UseSqlite(connection),
                    ServiceLifetime.Transient, ServiceLifetime.Scoped);
                    
            services.AddTransient<PSWDataContext, PSWDataContext>();

            return services;
        }


    }
}
