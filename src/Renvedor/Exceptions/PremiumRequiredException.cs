/*
 * Marker exception that adds no members to Exception.
 */
using System;

namespace Renvedor.Exceptions
{
    public class PremiumRequiredException : Exception
    {
    }
}
