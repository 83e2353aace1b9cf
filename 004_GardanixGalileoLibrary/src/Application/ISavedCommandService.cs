/*
 * Stores and retrieves an ordered list of command strings for each machine model.
 */
using System.Collections.Generic;

namespace Gardanix.Galileo.Library.Application
{
    public interface ISavedCommandService
    {
        IList<string> GetSavedCommands(string model);
        void SaveCommands(string model, IList<string> commands);
    }
}
