/*
 * Read-only source for the list of Location records.
 */
using System.Collections.Generic;
namespace Gardanix.Galileo.Library.Logging
{
    public interface ILocationRepository
    {
        List<Location> GetLocations();
    }
}
