/*
 * Looks up translated text by key, falling back to the supplied default value.
 */
namespace Gardanix.Galileo.Library.Application
{
    public interface ITextTranslator
    {
        string GetTranslation(string key, string defaultValue);
    }
}
