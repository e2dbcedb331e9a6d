/*
 * Defines the analytics contract: log an event with no parameters, one named parameter or a
 * dictionary of them, and set the user id or a user property.
 */
using System.Collections.Generic;

namespace Renvedor.Core.Analytics
{
    public interface IAnalyticsService
    {
        // Log

        void LogEvent(string eventId);
        void LogEvent(string eventId, string paramName, string value);
        void LogEvent(string eventId, IDictionary<string, string> parameters);

        // Properties

        void SetUserId(string userId);
        void SetUserProperty(string value, string name);
    }
}
