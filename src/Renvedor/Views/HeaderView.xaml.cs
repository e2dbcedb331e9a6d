/*
 * Header view whose image follows the app theme, picking the dark or light header picture at
 * construction and again on each ThemeChanged event.
 */
using Renvedor.Eventing;
using Renvedor.Themes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Renvedor.Views
{
    public partial class HeaderView : ContentView
    {
        public HeaderView()
        {
            InitializeComponent();

            ThemeEvents.ThemeChanged += ThemeEvents_ThemeChanged;

            SetImage(ThemeHelper.IsDarkThemeEnabled());
        }

        /// <summary>
        /// Runs on each theme switch, so the image updates without recreating the view.
        /// </summary>
        private void ThemeEvents_ThemeChanged(ThemeChangedEventArgs e)
        {
            SetImage(e.DarkThemeEnabled);
        }

        private void SetImage(bool darkThemeEnabled)
        {
            headerImage.Source = new FileImageSource { File = darkThemeEnabled ? "headerdark.png" : "header.png" };
        }
    }
}
