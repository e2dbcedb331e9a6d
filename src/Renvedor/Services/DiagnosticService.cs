/*
 * Forwards error and event reports to App Center: exceptions go to Crashes and named events go to
 * Analytics, each with its string property map.
 */
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Renvedor.Core.Analytics;
using System;
using System.Collections.Generic;

namespace Renvedor.Services
{
    public class DiagnosticService : IDiagnosticService
    {
        public void TrackError(Exception ex, Dictionary<string, string> properties)
        {
            Crashes.TrackError(ex, properties);
        }

        public void TrackEvent(string message, Dictionary<string, string> properties)
        {
            Analytics.TrackEvent(message, properties);
        }

        public static void Initialize()
        {
            // Starts Analytics and Crashes for iOS and Android from one semicolon-separated key
            // string, so that later tracking calls have a running service.
            AppCenter.Start("ios=<IOS_APP_SECRET>;android=<ANDROID_APP_SECRET>",
                typeof(Analytics), typeof(Crashes));
        }
    }
}
