/*
 * Gives each type T one shared instance, created by the static field initializer.
 */
namespace PetaPoco.Internal
{
    internal static class Singleton<T> where T : new()
    {
        public static T Instance = new T();
    }
}
