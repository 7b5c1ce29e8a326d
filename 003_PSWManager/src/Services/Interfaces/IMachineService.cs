/*
 * Contract for loading every Machine row as a list.
 */
using PSWData.Entity.Models;

namespace PSWManager.Services.Interfaces;

public interface IMachineService
{
    List<Machine> GetAll();
}
