/*
 * Defines diagnostics reporting; the content services call TrackError with an exception and string
 * properties.
 */
using System;
using System.Collections.Generic;

namespace Renvedor.Core.Analytics
{
    public interface IDiagnosticService
    {
        void TrackError(Exception ex, Dictionary<string, string> properties);
        void TrackEvent(string message, Dictionary<string, string> properties);
    }
}
