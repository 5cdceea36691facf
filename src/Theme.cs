/*
 * Reads the embedded Theme.xaml resource stream and parses it into a ResourceDictionary, which
 * RunApp assigns as the application resources.
 */
using System.Windows;
using System.Windows.Markup;

namespace SoundDeck
{
    public static class Theme
    {
        public static ResourceDictionary Load()
        {
            using (var s = System.Reflection.Assembly.GetExecutingAssembly()
                       .GetManifestResourceStream("SoundDeck.Theme.xaml"))
                return (ResourceDictionary)XamlReader.Load(s);
        }
    }
}
