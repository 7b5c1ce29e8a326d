/*
 * Declares a factory for scrapers; unlike the executor and sender factories, its GetInstance may
 * return null.
 */
using PSWData.Entity.Models;

namespace ZenneLia.Scrapers.Interfaces;

public interface IScraperFactory
{
    IScraper? GetInstance(Machine machine);
}
