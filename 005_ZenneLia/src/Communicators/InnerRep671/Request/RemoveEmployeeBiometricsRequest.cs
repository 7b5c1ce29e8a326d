/*
 * Lists employees, as long values, whose biometric data a removal request targets.
 */
using System.Collections.Generic;

namespace ZenneLia.Communicators.InnerRep671.Request
{
    public class RemoveEmployeeBiometricsRequest
    {
        public List<long> Employees { get; set; }
    }
}
