/*
 * Graded machine relationship, from NotRelated (0) up to ModelProductIDMatch (3).
 */
namespace Gardanix.Galileo.Library.MachineConfiguration
{
    public enum MachineRelationship
    {
        NotRelated = 0,
        InExtendedFamily = 1,
        InFamily = 2,
        ModelProductIDMatch = 3
    }
}
