/*
 * Shows a promo either as HTML in a web view or as a newsletter subscribe form, chosen by the
 * display type passed to the constructor. The host constructs the frame, then awaits Initialize to
 * load content and hide the spinner. Every exit path (close links, buttons, subscription success,
 * rejected HTML) goes through RequestClose, which raises CloseRequested and detaches from the
 * static theme event.
 */
using System;
using System.Threading.Tasks;
using Renvedor.Core.Exceptions;
using Renvedor.Eventing;
using Renvedor.Features;
using Renvedor.Themes;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Renvedor.Controls
{
    public partial class PromoFrame
    {
        /// <summary>
        /// Initialize rejects HTML without this marker, and any navigation to a URL containing it
        /// closes the frame.
        /// </summary>
        private const string CloseUrl = "close.html";
        private readonly PromoContentProvider promoContentProvider;
        private readonly NewsletterService newsletterService;

        private string DisplayType { get; set; }
        private string ArticleId { get; set; }

        public event EventHandler CloseRequested;

        public PromoFrame(string displayType, string articleId)
        {
            this.InitializeComponent();

            this.DisplayType = displayType;
            this.ArticleId = articleId;

            this.promoContentProvider = new PromoContentProvider(null, null);
            newsletterService = new NewsletterService();

            // Applies the current theme once before subscribing; the handler ignores its argument,
            // so null is passed.
            this.ThemeEvents_ThemeChanged(null);
            ThemeEvents.ThemeChanged += this.ThemeEvents_ThemeChanged;
        }

        public async Task Initialize()
        {
            // DisplayType is compared with the enum's name as a string; any other value shows the
            // subscribe form.
            if (this.DisplayType == PromoType.Html.ToString())
            {
                var html = await this.promoContentProvider.GetPromoHtml(this.ArticleId);

                // Null HTML or HTML lacking the close marker closes the frame at once and returns
                // without hiding the spinner.
                if (html == null || !html.Contains(CloseUrl))
                {
                    this.RequestClose();
                    return;
                }

                this.PromoView.Source = new HtmlWebViewSource
                {
                    Html = html
                };

                this.PromoView.IsVisible = true;
            }
            else
            {
                this.SubscribeLayout.IsVisible = true;
            }

            // Reached on both display paths, so the spinner is hidden once content is ready.
            this.Activity.IsVisible = this.Activity.IsRunning = false;
        }

        private void ThemeEvents_ThemeChanged(ThemeChangedEventArgs e)
        {
            ThemeHelper.Apply(this.SubscribeInput);
        }

        private async void PromoView_Navigating(object sender, WebNavigatingEventArgs e)
        {
            // Checks run in order: close marker, then premium page, then any http or https link;
            // other URLs navigate normally inside the view.
            if (e.Url.Contains(CloseUrl))
            {
                e.Cancel = true;
                this.RequestClose();
            }
            else if (e.Url.Contains("premium.html"))
            {
                e.Cancel = true;
                this.RequestClose();
                try
                {

                    // An ArgumentException from routing is swallowed, so the frame still closes
                    // but no page opens.
                    await Shell.Current.GoToAsync("PremiumPage");
                }
                catch (ArgumentException)
                {
                }
            }
            else if (e.Url.Contains("http://") || e.Url.Contains("https://"))
            {
                e.Cancel = true;
                this.RequestClose();
                // The link is cancelled in the view and handed to the system launcher; a false
                // result shows an alert.
                var launched = await Launcher.TryOpenAsync(e.Url);
                if (!launched)
                {
                    await Application.Current.MainPage.DisplayAlert("Error", "Unable to open external link.", "OK");
                }
            }
        }

        private void NotNow_Clicked(object sender, EventArgs e)
        {
            this.RequestClose();
        }

        private void Subscribed_Clicked(object sender, EventArgs e)
        {
            // Records a subscription without calling the newsletter service.
            this.promoContentProvider.UserHasSubscribed();
            this.RequestClose();
        }

        private async void Subscribe_Clicked(object sender, EventArgs e)
        {
            // The form is hidden while the request runs; only NewsletterSubscribeException
            // restores it and shows the message.
            this.Activity.IsVisible = this.Activity.IsRunning = true;
            this.SubscribeLayout.IsVisible = false;

            try
            {
                await this.newsletterService.Subscribe(this.SubscribeInput.Text);
            }
            catch(NewsletterSubscribeException exc)
            {
                this.Activity.IsVisible = this.Activity.IsRunning = false;
                this.SubscribeLayout.IsVisible = true;
                await Application.Current.MainPage.DisplayAlert("Error", exc.Message, "OK");
                return;
            }

            // Reached only when Subscribe completed without throwing.
            this.promoContentProvider.UserHasSubscribed();
            this.RequestClose();

            await Application.Current.MainPage.DisplayAlert("Thanks", "You've subscribed to Renvedor news.", "Continue");
        }

        private void RequestClose()
        {
            // A static event holds a reference to its handler's target, so this frame stays
            // reachable until it is removed here.
            ThemeEvents.ThemeChanged -= this.ThemeEvents_ThemeChanged;
            this.CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
