/*
 * Binds the Serilog configuration's WriteTo sinks, each with a name and optional string arguments.
 */
namespace ZenneLia.Utils.Configurations;

public class SerilogConfiguration
{
    public List<SerilogWriteToConfiguration> WriteTo { get; set; } = new();
}

public class SerilogWriteToConfiguration
{
    public string Name { get; set; } = "";
    public Dictionary<string, string>? Args { get; set; }
}
