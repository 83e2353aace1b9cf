/*
 * Plain holder for the selected location ID, locale and resources directory; the locale starts
 * empty and the directory starts null.
 */
namespace Gardanix.Galileo.WPF
{
    public class Settings
    {
        public int SelectedLocationID = default(int);
        public string SelectedLocale = string.Empty;
        public string ResourcesDirectory = default(string);
    }
}
