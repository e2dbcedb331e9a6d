/*
 * Loads the dark colour resources declared in its XAML into a resource dictionary.
 */
using Xamarin.Forms.Xaml;

namespace Renvedor.Themes
{
    [XamlFilePath("Themes/DarkTheme.xaml")]
    public partial class DarkTheme : Xamarin.Forms.ResourceDictionary
    {
        public DarkTheme() : base()
        {
            InitializeComponent();
        }
    }
}
