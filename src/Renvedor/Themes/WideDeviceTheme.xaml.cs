/*
 * Loads the tablet and desktop layout resources from its XAML into a merged resource dictionary.
 */
using Xamarin.Forms.Xaml;

namespace Renvedor.Themes
{
    [XamlFilePath("Themes/WideDeviceTheme.xaml")]
    public partial class WideDeviceTheme : Xamarin.Forms.ResourceDictionary
    {
        public WideDeviceTheme() : base()
        {
            InitializeComponent();
        }
    }
}
