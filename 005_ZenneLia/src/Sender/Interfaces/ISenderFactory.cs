/*
 * Declares a factory whose GetInstance returns a non-nullable ISender for a Machine.
 */
using PSWData.Entity.Models;

namespace ZenneLia.Sender.Interfaces;

public interface ISenderFactory
{
    ISender GetInstance(Machine machine);
}
