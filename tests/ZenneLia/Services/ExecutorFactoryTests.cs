/*
 * Checks that the executor factory maps each machine model string to the expected executor class,
 * and that the lowercase "id_class" yields no executor at all.
 */
using Microsoft.Extensions.DependencyInjection;
using PSWData.Entity.Models;
using ZenneLia.Executors.Interfaces;

namespace Tests.ZenneLia.Services;

public class ExecutorFactoryTests : IClassFixture<ServiceFixture>
{
    private readonly ServiceFixture _fixture;

    public ExecutorFactoryTests(ServiceFixture fixture) => _fixture = fixture;

    [Theory]
    [InlineData("ID_CLASS", "IdClassExecutor")]
    [InlineData("ID_CLASS_671", "IdClassExecutor")]
    [InlineData("ID_CLASS_FACIAL", "IdClassFacialExecutor")]
    [InlineData("ID_X", "IdXExecutor")]
    [InlineData("INNER_REP", "InnerRepExecutor")]
    [InlineData("INNER_REP_671", "InnerRep671Executor")]
    [InlineData("INNER_REP_LEG", "InnerRepLegacyExecutor")]
    [InlineData("I_POINT_LINE", "IPointLineV1Executor")]
    [InlineData("I_POINT_LINE_V2", "IPointLineV2Executor")]
    [InlineData("id_class", null)]
    public void GetInstance_PicksTheExecutorOfTheModel(string model, string? executor)
    {
        // Only the model changes between rows; the other fields are filled so the factory has a
        // complete machine to build from.
        var machine = new Machine
        {
            MachineId = Guid.NewGuid().ToString(), MachineName = model, MachineModel = model, Host = "127.0.0.1", Port = 1,
            Username = "admin", Password = "", UserIdentifier = "12345678901",
        };

        // The null-conditional turns a missing executor into a null name, which matches the null
        // expected for "id_class".
        Assert.Equal(executor, _fixture.Services.GetRequiredService<IExecutorFactory>().GetInstance(machine)?.GetType().Name);
    }
}
