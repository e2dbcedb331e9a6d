/*
 * Signs an email up for the newsletter by posting it as a form field to the backend subscribe
 * endpoint. Every failure reaches the caller as NewsletterSubscribeException with a message meant
 * for the user. Success is detected only by the word "success" anywhere in the response body.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Renvedor.Core.Analytics;
using Renvedor.Core.Exceptions;
using Xamarin.Forms;

namespace Renvedor.Features
{
    public class NewsletterService
    {
        private static readonly Regex pattern = new Regex(@"^[^\s@]+@[^\s@]+\.[^\s@]+$", RegexOptions.Compiled);
        public async Task Subscribe(string email)
        {
            email = email?.Trim();
            if (string.IsNullOrEmpty(email) || !pattern.IsMatch(email))
            {
                throw new NewsletterSubscribeException("Enter a valid email address.");
            }

            var uri = Core.Constants.BackendApiBaseUrl + "/subscribe.php";
            using var client = new HttpClient();
            try
            {
                var values = new Dictionary<string, string> { { "email", email } };

                var content = new FormUrlEncodedContent(values);

                var response = await client.PostAsync(uri, content);
                if (response.IsSuccessStatusCode)
                {
                    var responseData = await response.Content.ReadAsStringAsync();
                    if (string.IsNullOrEmpty(responseData))
                    {
                        throw new NewsletterSubscribeException("Empty response from remote service. Try again later.");
                    }
                    // Any non-empty body without "success" is shown to the user as the error
                    // message.
                    if (responseData.IndexOf("success", StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        return;
                    }
                    throw new NewsletterSubscribeException(responseData);
                }
            }
            catch (Exception ex) when (!(ex is NewsletterSubscribeException))
            {
                if (!HttpClientExceptionHandler.IsTransient(ex))
                {
                    DependencyService.Get<IDiagnosticService>().TrackError(ex, new()
                    {
                        { "Message", "Failed to subscribe to newsletter" },
                    });
                }
            }

            // Reached after a caught error or a non-success status code.
            throw new NewsletterSubscribeException("Unable to subscribe. Check your internet connection or try again later.");
        }
    }
}
