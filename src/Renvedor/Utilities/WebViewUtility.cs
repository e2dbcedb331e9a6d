using Renvedor.Core.Analytics;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Renvedor.Utilities
{
    public static class WebViewUtility
    {
        /// <summary>
        /// Polls every 100 ms, up to 60 times (about 6 seconds). Returns true once the page reports
        /// complete, and false on timeout or unload.
        /// </summary>
        public static async Task<bool> WaitUntilLoaded(WebView webView)
        {
            int count = 0;
            while (count < 60)
            {
                await Task.Delay(100);

                // A null WebView is never evaluated; the loop just runs to the full timeout.
                if (webView != null)
                {
                    try
                    {

                        // The script result comes back as a string, so it is compared with "true".
                        var result = await webView.EvaluateJavaScriptAsync("document.readyState === 'complete'");
                        if (result == "true")
                        {
                            return true;
                        }
                    }
                    catch (NullReferenceException) { break; }
                    catch (Exception ex)
                    {
                        // Within the cross platform code we can't catch the platform
                        // specific exception, so we compare on the message instead.
                        //
                        // ex.Message = "The WKWebView was invalidated"
                        // ex.Message = "The result of an unsupported type"
                        //
                        // Both of these suggest the WebView was unloaded, in which
                        // case we return false.

                        if (!String.IsNullOrEmpty(ex.Message))
                        {
                            if (ex.Message.Contains("The WKWebView was invalidated") ||
                                ex.Message.Contains("result of an unsupported type"))
                            {
                                // These mean the view was unloaded: stop without reporting.
                                break;
                            }
                        }
                        
                        // Any other failure is reported once and also ends the wait with false.
                        DependencyService.Get<IDiagnosticService>()
                            .TrackError(ex, new System.Collections.Generic.Dictionary<string, string>
                            {
                                {"Message", "Error waiting for WebView load"}
                            });
                        break;
                    }
                }

                count++;
            }
            return false;
        }
    }
}
