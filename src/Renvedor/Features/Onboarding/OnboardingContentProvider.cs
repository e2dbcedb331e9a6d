/*
 * Supplies the onboarding slides. With internet access it downloads a JSON list from the backend
 * and deserializes it into OnboardingItem objects. Without access, or on any download or parse
 * failure, it falls back to four built-in slides. An error is logged only when
 * HttpClientExceptionHandler judges it non-transient.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using Renvedor.Core.Analytics;
using Renvedor.Core.Exceptions;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Renvedor.Features.Onboarding
{
    public class OnboardingContentProvider
    {
        public async Task<IEnumerable<OnboardingItem>> GetContent()
        {
            // Checked first, so an offline device skips the request and its error handling.
            if (Connectivity.NetworkAccess == NetworkAccess.Internet)
            {
                try
                {
                    using (var web = new WebClient())
                    {
                        var response = await web.DownloadStringTaskAsync(new Uri(Core.Constants.BackendApiBaseUrl + "/onboarding.json"));
                        // A JSON body of null deserializes to null, which is returned as it is.
                        return JsonSerializer.Deserialize<List<OnboardingItem>>(response);
                    }
                }
                catch (Exception ex)
                {
                    // Transient network failures are not logged. Either way the caller gets the
                    // default slides instead of an exception.
                    if (!HttpClientExceptionHandler.IsTransient(ex))
                    {
                        DependencyService.Get<IDiagnosticService>().TrackError(ex, new()
                        {
                            { "Message", "Failed to get onboarding content" },
                        });
                    }
                    return DefaultContent();
                }
            }
            else
            {
                return DefaultContent();
            }
        }

        private static IEnumerable<OnboardingItem> DefaultContent()
        {
            // Fallback slides in display order, each with an image file name, a heading and a
            // description. A new list is built on each call.
            return new List<OnboardingItem>
            {
                new OnboardingItem
                {
                    Image = "onboarding1.png",
                    Heading = "Welcome to Renvedor",
                    Description = "We are a not for profit charity with a mission to improve global health through universal access to rehabilitation knowledge."
                },
                new OnboardingItem
                {
                    Image = "onboarding2.png",
                    Heading = "Explore and learn",
                    Description = "Find answers to your clinical questions fast with access to over 4000 evidence based articles at your finger tips."
                },
                new OnboardingItem
                {
                    Image = "onboarding3.png",
                    Heading = "Advance your practice",
                    Description = "Improve your clinical outcomes by discovering and applying the latest evidence and share our articles to educate your clients."
                },
                new OnboardingItem
                {
                    Image = "onboarding4.png",
                    Heading = "Support our mission",
                    Description = "With a low cost monthly subscription access premium content and features while supporting your colleagues across the world."
                }
            };
        }
    }
}
