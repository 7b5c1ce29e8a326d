/*
 * Builds the scraper for a machine from its MachineModel string. Each known model resolves its
 * scraper class from the IServiceProvider, calls Setup with the machine, logs the new instance's
 * UniqueId and returns it. A model whose class the container cannot resolve logs an error and
 * returns null. A model that matches no case, a null model included, logs a warning and returns
 * null, so callers must handle a null result.
 */
using Microsoft.Extensions.Logging;
using PSWData.Entity.Models;
using ZenneLia.Scrapers.Interfaces;
using ZenneLia.Utils.ExtensionMethods;

namespace ZenneLia.Scrapers
{
    public class ScraperFactory : IScraperFactory
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<ScraperFactory> _logger;

        public ScraperFactory(IServiceProvider serviceProvider, ILogger<ScraperFactory> logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        public IScraper? GetInstance(Machine machine)
        {
            IScraper? scraper;

            // Matching is by exact, case-sensitive string, and each case follows the same pattern:
            // resolve, Setup, log, return.
            switch (machine.MachineModel)
            {
                // Both ID_CLASS and ID_CLASS_671 map to IdClassScraper.
                case "ID_CLASS":
                case "ID_CLASS_671":
                    // GetService returns null when the type is not registered, and the as cast
                    // yields null when the resolved object is not an IScraper; both cases end in
                    // the error branch below.
                    scraper = _serviceProvider.GetService(typeof(IdClassScraper)) as IScraper;

                    if (scraper != null)
                    {
                        // Setup runs before the scraper is returned, so callers receive one
                        // already bound to this machine.
                        scraper.Setup(machine);
                        _logger.AppDebug("[ScraperFactory] Instância do IdClassScraper criada para o equipamento (" + machine.Id + " - " + machine.MachineId + " - " + machine.MachineName + "). REF:" + scraper.UniqueId);

                        return scraper;
                    }

                    _logger.LogError("[ScraperFactory] Não foi possível criar IdClassScraper");
                    return null;

                case "ID_CLASS_FACIAL":
                    scraper = _serviceProvider.GetService(typeof(IdClassFacialScraper)) as IScraper;

                    if (scraper != null)
                    {
                        scraper.Setup(machine);
                        _logger.AppDebug("[ScraperFactory] Instância do IdClassFacialScraper criada para o equipamento (" + machine.Id + " - " + machine.MachineId + " - " + machine.MachineName + "). REF:" + scraper.UniqueId);

                        return scraper;
                    }

                    _logger.LogError("[ScraperFactory] Não foi possível criar IdClassFacialScraper");
                    return null;

                case "ID_X":
                    scraper = _serviceProvider.GetService(typeof(IdXScraper)) as IScraper;

                    if (scraper != null)
                    {
                        scraper.Setup(machine);
                        _logger.AppDebug("[ScraperFactory] Instância do IdXScraper criada para o equipamento (" + machine.Id + " - " + machine.MachineId + " - " + machine.MachineName + "). REF:" + scraper.UniqueId);

                        return scraper;
                    }

                    _logger.LogError("[ScraperFactory] Não foi possível criar IdXScraper");
                    return null;

                case "INNER_REP":
                    scraper = _serviceProvider.GetService(typeof(InnerRepScraper)) as IScraper;

                    if (scraper != null)
                    {
                        scraper.Setup(machine);
                        _logger.AppDebug("[ScraperFactory] Instância do InnerRepScraper criada para o equipamento (" + machine.Id + " - " + machine.MachineId + " - " + machine.MachineName + "). REF:" + scraper.UniqueId);

                        return scraper;
                    }

                    _logger.LogError("[ScraperFactory] Não foi possível criar InnerRepScraper");
                    return null;

                // INNER_REP_671 and INNER_REP_LEG each have their own scraper class, separate from
                // the INNER_REP one.
                case "INNER_REP_671":
                    scraper = _serviceProvider.GetService(typeof(InnerRep671Scraper)) as IScraper;

                    if (scraper != null)
                    {
                        scraper.Setup(machine);
                        _logger.AppDebug("[ScraperFactory] Instância do InnerRep671Scraper criada para o equipamento (" + machine.Id + " - " + machine.MachineId + " - " + machine.MachineName + "). REF:" + scraper.UniqueId);

                        return scraper;
                    }

                    _logger.LogError("[ScraperFactory] Não foi possível criar InnerRep671Scraper");
                    return null;

                case "INNER_REP_LEG":
                    scraper = _serviceProvider.GetService(typeof(InnerRepLegacyScraper)) as IScraper;

                    if (scraper != null)
                    {
                        scraper.Setup(machine);
                        _logger.AppDebug("[ScraperFactory] Instância do InnerRepLegacyScraper criada para o equipamento (" + machine.Id + " - " + machine.MachineId + " - " + machine.MachineName + "). REF:" + scraper.UniqueId);

                        return scraper;
                    }

                    _logger.LogError("[ScraperFactory] Não foi possível criar InnerRepLegacyScraper");
                    return null;

                // Yields the IPointLineV2Scraper, whose Setup configures its communicator from the
                // machine's host, port, password and user identifier.
                case "I_POINT_LINE_V2":
                    scraper = _serviceProvider.GetService(typeof(IPointLineV2Scraper)) as IScraper;

                    if (scraper != null)
                    {
                        scraper.Setup(machine);
                        _logger.AppDebug("[ScraperFactory] Instância do IPointLineV2Scraper criada para o equipamento (" + machine.Id + " - " + machine.MachineId + " - " + machine.MachineName + "). REF:" + scraper.UniqueId);

                        return scraper;
                    }

                    _logger.LogError("[ScraperFactory] Não foi possível criar IPointLineV2Scraper");
                    return null;

                // The model string without a version suffix maps to IPointLineV1Scraper.
                case "I_POINT_LINE":
                    scraper = _serviceProvider.GetService(typeof(IPointLineV1Scraper)) as IScraper;

                    if (scraper != null)
                    {
                        scraper.Setup(machine);
                        _logger.AppDebug("[ScraperFactory] Instância do IPointLineV1Scraper criada para o equipamento (" + machine.Id + " - " + machine.MachineId + " - " + machine.MachineName + "). REF:" + scraper.UniqueId);

                        return scraper;
                    }

                    _logger.LogError("[ScraperFactory] Não foi possível criar IPointLineV1Scraper");
                    return null;
            }

            // Reached only when no case matched, since every case returns.
            _logger.LogWarning("[ScraperFactory] Tentando criar um scraper do tipo ({type}), não disponível para essa versão", machine.MachineModel);
            return null;
        }
    }
}
