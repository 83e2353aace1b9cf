/*
 * How a filter rule set combines its group matches; None imposes no filter.
 */
namespace Gardanix.Galileo.Library.Logging
{
    public enum RuleSetApplicationType
    {
        All = 0,
        Any = 1,
        None = 2
    }
}
