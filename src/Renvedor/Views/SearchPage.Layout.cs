/*
 * Switches the search page between landscape and portrait arrangements by showing one of two image
 * grids and changing how the results container is placed horizontally.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Renvedor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SearchPage : ContentPage
    {
        private async Task SetLandscapeLayout()
        {
            bodyImageGrid.IsVisible = false;
            bodyImageGridLandscape.IsVisible = true;
            resultsWrap.HorizontalOptions = LayoutOptions.CenterAndExpand;
            // Awaiting an already-completed task finishes at once, so callers receive a completed
            // task and all the layout changes have been applied synchronously before it returns.
            await Task.CompletedTask;
        }

        private async Task SetPortraitLayout()
        {
            bodyImageGrid.IsVisible = true;
            bodyImageGridLandscape.IsVisible = false;
            resultsWrap.HorizontalOptions = LayoutOptions.Fill;
            await Task.CompletedTask;
        }
    }
}
