/*
 * Which production application, EOL or QC, a record or query concerns.
 */
namespace Gardanix.Galileo.Library
{
    public enum ProductionApplication
    {
        EOL = 0,
        QC  = 1
    }
}
