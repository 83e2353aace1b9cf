/*
 * Collects machine config validation errors; the list starts empty, so a new result is valid until
 * an error is added.
 */
using System.Collections.Generic;
using System.Linq;

namespace Gardanix.Galileo.Library.Application
{
    public class MachineConfigValidityCheckResult
    {
        public bool IsValid => Errors != null && !Errors.Any();

        public MachineConfigValidityCheckResult()
        {
            Errors = new List<string>();
        }

        public List<string> Errors { get; private set; }
    }
}
