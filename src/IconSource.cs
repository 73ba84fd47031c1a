/*
 * Pairs a theme name with a URL, storing both as given and leaving them settable.
 */
namespace Ixtelin.Updater
{
    public class IconSource
    {
        public IconSource(string theme, string url)
        {
            Theme = theme;
            Url = url;
        }
        
        public string Theme{ get; set; }

        public string Url { get; set; }
    }
}
