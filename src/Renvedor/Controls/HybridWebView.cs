using Renvedor.Core.Controls.Events;
using System;
using Xamarin.Forms;

namespace Renvedor.Controls
{
    public class HybridWebView : WebView
    {
        // this stores the last heihgt of the webview after navigation.
        // it will be used to make sure that when we scroll up, the screen
        // doesn't jump to the top of the page.
        // see this thread for more info:
        // https://stackoverflow.com/questions/49107061/xamarin-forms-webview-android-height-with-content-length-in-vertical-scroll-o
        private int _lastScrollY;

        public event EventHandler<ScrollPositionUpdatedEventArgs> ScrollPositionUpdated;

        public void RaiseScrollPositionUpdated(int x, int y)
        {
            // vertical offset to fix jumping when scrolling up
            var verticalOffset = y - _lastScrollY;
            // The offset is y minus the previous y, so going from 300 to 250 gives -50. It is
            // negative when scrolling up, and the first call measures from 0.
            ScrollPositionUpdated?.Invoke(this, new ScrollPositionUpdatedEventArgs(x, y, verticalOffset));
            // Updated only after raising, so handlers get the offset against the prior position.
            _lastScrollY = y;
        }
    }
}
