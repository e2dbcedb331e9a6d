/*
 * Loads onboarding items when the page appears and tracks which item is shown. Items is a plain
 * auto-property, so OnAppearing raises its change itself after the await, with IsBusy true during
 * the load.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Renvedor.Features.Onboarding;

namespace Renvedor.ViewModels
{
    public class OnboardingPageViewModel : BaseViewModel
    {
        private int _currentIndex;
        private readonly OnboardingContentProvider _onboardingContentProvider;
        public IEnumerable<OnboardingItem> Items { get; set; }

        public int CurrentIndex
        {
            get { return _currentIndex; }
            set
            {
                // Raises a change even when the index is unchanged, unlike SetProperty.
                _currentIndex = value;
                OnPropertyChanged(nameof(CurrentIndex));
            }
        }

        public OnboardingPageViewModel()
        {
            _onboardingContentProvider = new OnboardingContentProvider();
        }

        public async Task OnAppearing()
        {
            IsBusy = true;
            Items = await _onboardingContentProvider.GetContent();
            OnPropertyChanged(nameof(Items));
            IsBusy = false;
        }
    }
}
