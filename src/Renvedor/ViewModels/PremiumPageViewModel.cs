/*
 * Works out which subscribe or thank-you parts of the premium page to show from the subscription
 * flag and IsBusy. The actions hide while busy; the images do not. Every change to either input
 * re-raises all four derived properties.
 */
using Xamarin.Forms;

namespace Renvedor.ViewModels
{
    public class PremiumPageViewModel : BaseViewModel
    {
        private bool _subscribed;

        public bool DisplaySubscribeAction
        {
            get { return !IsBusy && !_subscribed; }
        }

        public bool DisplayThankYouAction
        {
            get { return !IsBusy && _subscribed; }
        }

        public bool DisplaySubscribeImage
        {
            get { return !_subscribed; }
        }

        public bool DisplayThankYouImage
        {
            get { return _subscribed; }
        }

        /// <summary>
        /// Hides the base IsBusy so that setting it also refreshes the derived flags. A set through
        /// a BaseViewModel-typed reference reaches only the base property.
        /// </summary>
        public new bool IsBusy
        {
            get { return base.IsBusy; }
            set
            {
                base.IsBusy = value;
                UpdateProperties();
            }
        }

        public void SetSubscribed(bool isSubscribed)
        {
            _subscribed = isSubscribed;
            UpdateProperties();
        }

        private void UpdateProperties()
        {
            OnPropertyChanged(nameof(DisplaySubscribeAction));
            OnPropertyChanged(nameof(DisplayThankYouAction));
            OnPropertyChanged(nameof(DisplaySubscribeImage));
            OnPropertyChanged(nameof(DisplayThankYouImage));
        }
    }
}
