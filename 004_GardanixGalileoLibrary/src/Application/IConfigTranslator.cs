/*
 * Returns a translation for the given English configuration string.
 */
namespace Gardanix.Galileo.Library.Application
{
    public interface IConfigTranslator
    {
        string GetTranslation(string english);
    }
}
