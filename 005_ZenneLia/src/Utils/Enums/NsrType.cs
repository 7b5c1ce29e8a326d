/*
 * Lists NSR kinds with the explicit values 2 to 6; no member has value 0, so default(NsrType)
 * names no member.
 */
namespace ZenneLia.Utils.Enums;

public enum NsrType
{
    EMPLOYER = 2,
    RECORD = 3,
    DATETIME = 4,
    EMPLOYEE = 5,
    MACHINE_EVENT = 6,
}
