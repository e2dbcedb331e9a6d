/*
 * Loads the phone-sized layout resources from its XAML into a merged resource dictionary.
 */
using Xamarin.Forms.Xaml;

namespace Renvedor.Themes
{
    [XamlFilePath("Themes/NarrowDeviceTheme.xaml")]
    public partial class NarrowDeviceTheme : Xamarin.Forms.ResourceDictionary
    {
        public NarrowDeviceTheme() : base()
        {
            InitializeComponent();
        }
    }
}
