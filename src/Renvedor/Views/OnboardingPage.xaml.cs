/*
 * Runs a carousel page whose view model supplies the items and current index. Next advances the
 * index until the last item, and from there, or on Skip, completion is stored in the application
 * properties and saved, and the main page becomes the app shell.
 */
using Renvedor.Features.Onboarding;
using Renvedor.ViewModels;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Renvedor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OnboardingPage : ContentPage
    {
        readonly OnboardingPageViewModel _viewModel;

        public OnboardingPage()
        {
            InitializeComponent();
            BindingContext = _viewModel = new OnboardingPageViewModel();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // The view model is awaited before ForceLayout, so the carousel re-measures only after
            // the view model's appearing work completes.
            await _viewModel.OnAppearing();

            carouselView.ForceLayout();
        }

        async void NextButton_Clicked(System.Object sender, System.EventArgs e)
        {
            // With three items, index 2 is the last, so Next there loads the shell instead of
            // moving to index 3.
            if (_viewModel.CurrentIndex == _viewModel.Items.Count() - 1)
            {
                await LoadShell();
            }
            else
            {
                _viewModel.CurrentIndex++;
            }
        }

        async void SkipButton_Clicked(System.Object sender, System.EventArgs e)
        {
            await LoadShell();
        }

        async Task LoadShell()
        {
            _viewModel.IsBusy = true;

            // Set a simple property to indicate that onboarding has been completed.
            Application.Current.Properties["OnboardingComplete"] = true;
            // The save is awaited so the stored flag is written before the shell replaces this
            // page.
            await Application.Current.SavePropertiesAsync();

            // We use `BeginInvokeOnMainThread` to provide a smooth
            // transition to the AppShell
            Device.BeginInvokeOnMainThread(async () =>
            {
                await Task.Delay(500);
                Application.Current.MainPage = new AppShell();
            });
        }
    }
}
