namespace Gardanix.Galileo.Library.Logging
{
    /// <summary>
    /// A production location (table Location).
    /// </summary>
    public class Location
    {
        public int LocationID { get; set; }
        public string Name { get; set; }
    }
}
