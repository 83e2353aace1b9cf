namespace Gardanix.Galileo.Library.Logging
{
    /// <summary>
    /// A machine family (table MachineFamily).
    /// </summary>
    public class MachineFamily
    {
        public string MachineFamilyID { get; set; }
        public string MachineFamilyName { get; set; }
    }

    /// <summary>
    /// A machine model of a family (table MachineModel).
    /// </summary>
    public class MachineModel
    {
        public string MachineModelID { get; set; }
        public string HexProductID { get; set; }
        public string MachineModelName { get; set; }
        public string MachineFamilyID { get; set; }
    }
}
