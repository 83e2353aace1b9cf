/*
 * String constants naming parameter data types; because they are const, their values are compiled
 * into callers, so changing one requires recompiling dependents.
 */
namespace Gardanix.Galileo.Library.MachineConfiguration
{
    public static class ParameterDataType
    {
        public const string String  = "String";
        public const string Number  = "Number";
        public const string Enum    = "Enum";
        public const string Boolean = "Boolean";
        public const string Array   = "Array";
    }
}
