/*
 * Loads the default, light colour resources from its XAML into a resource dictionary.
 */
using Xamarin.Forms.Xaml;

namespace Renvedor.Themes
{
    [XamlFilePath("Themes/DefaultTheme.xaml")]
    public partial class DefaultTheme : Xamarin.Forms.ResourceDictionary
    {
        public DefaultTheme() : base()
        {
            InitializeComponent();
        }
    }
}
