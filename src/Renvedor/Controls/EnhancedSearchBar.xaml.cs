/*
 * Wraps a search entry and an activity indicator as one control. Setting IsBusy starts or stops
 * the indicator through its change callback. Text changes in the entry are re-raised on this
 * control's TextChanged event. The entry is themed once when the control is built and again on
 * each ThemeEvents change.
 */
using System;
using Renvedor.Eventing;
using Renvedor.Themes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Renvedor.Controls
{
    public partial class EnhancedSearchBar : ContentView
    {
        public static readonly BindableProperty IsBusyProperty =
            BindableProperty.Create("IsBusy", typeof(bool), typeof(EnhancedSearchBar), null, propertyChanged: HandleIsBusyPropertyChanged);

        public event EventHandler<TextChangedEventArgs> TextChanged;

        public bool IsBusy
        {
            get => (bool)GetValue(IsBusyProperty);
            set => SetValue(IsBusyProperty, value);
        }

        public EnhancedSearchBar()
        {
            InitializeComponent();

            // set the correct theme in case this control was created before the
            // theme was set
            ThemeEvents_ThemeChanged(null);

            // handle when the theme it changed
            ThemeEvents.ThemeChanged += ThemeEvents_ThemeChanged;
        }

        /// <summary>
        /// The event argument is ignored, which is why the constructor can call this with null.
        /// </summary>
        private void ThemeEvents_ThemeChanged(ThemeChangedEventArgs e)
        {
            ThemeHelper.Apply(SearchEntry);
        }

        private static void HandleIsBusyPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((EnhancedSearchBar)bindable).ActivityIndicator.IsRunning = (bool)newValue;
        }

        /// <summary>
        /// Forwards the entry's own sender, so subscribers receive the inner entry rather than this
        /// control.
        /// </summary>
        private void Entry_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextChanged?.Invoke(sender, e);
        }
    }
}
