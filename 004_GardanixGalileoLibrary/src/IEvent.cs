namespace Gardanix.Galileo.Library
{
    /// <summary>
    /// Marker for the messages published on the event aggregator.
    /// </summary>
    public interface IEvent
    {
    }
}
