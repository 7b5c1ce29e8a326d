// Stand-in for the vendor SDK of the Inner Rep clocks (Sdk_Inner_Rep): only the members the
// project calls, talking to the clock stand-in (stubs/Devices).
namespace Sdk_Inner_Rep;

public partial class InnerRepPlusSDK
{
}
