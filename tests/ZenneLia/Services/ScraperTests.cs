/*
 * For every clock model, checks that a forced Start gives a live cancellation source after the
 * caller cancelled the one from an earlier start, and that Stop cancels the new one.
 */
using Microsoft.Extensions.DependencyInjection;
using PSWData.Entity.Models;
using ZenneLia.Scrapers.Interfaces;

namespace Tests.ZenneLia.Services;

public class ScraperTests : IClassFixture<ServiceFixture>
{
    private readonly ServiceFixture _fixture;

    public ScraperTests(ServiceFixture fixture) => _fixture = fixture;

    [Theory]
    [InlineData("ID_CLASS")]
    [InlineData("ID_CLASS_FACIAL")]
    [InlineData("ID_X")]
    [InlineData("INNER_REP")]
    [InlineData("INNER_REP_671")]
    [InlineData("INNER_REP_LEG")]
    [InlineData("I_POINT_LINE")]
    [InlineData("I_POINT_LINE_V2")]
    public void Start_AfterTheCallerCancelledItsSource_ForcedStartRunsAgain(string model)
    {
        var machine = new Machine
        {
            MachineId = Guid.NewGuid().ToString(), MachineName = model, MachineModel = model, Host = "127.0.0.1", Port = 1,
            Username = "admin", Password = "", UserIdentifier = "12345678909",
        };
        var scraper = _fixture.Services.GetRequiredService<IScraperFactory>().GetInstance(machine)!;

        // The caller cancels the source returned by the first start, leaving the scraper holding a
        // cancelled one.
        scraper.Start(false, (_, _) => { }).Cancel();
        var again = scraper.Start(true, (_, _) => { });

        Assert.False(again.IsCancellationRequested);
        Assert.True(scraper.Started);
        // Stop must cancel the source handed out by the forced start, not just the earlier one.
        scraper.Stop();
        Assert.True(again.IsCancellationRequested);
    }
}
