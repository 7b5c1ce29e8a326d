// Stand-in for the vendor SDK object RepCid of the ID_X clocks: only the members the project
// calls, talking to the clock stand-in (stubs/Devices).
namespace Controlid;

public partial class RepCid
{
}
