/*
 * DatalogAPI publishes this per chunk: entries so far divided by expected records.
 */
using Gardanix.Galileo.Library;

namespace Gardanix.Galileo.API.Datalog.Events
{
    public class DatalogDownloadProgressEvent : IEvent
    {
        public double PercentComplete { get; set; }
    }
}
