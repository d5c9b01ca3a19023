/*
 * Reports errors to the System.Diagnostics trace listeners as "category: message", so ("Ace", "no
 * focus") writes "Ace: no focus".
 */
using System.Diagnostics;

namespace FSLogging
{
    static class Logging
    {
        public const string Base = "Ace";

        public static void FSLogError(string category, string message)
        {
            Trace.TraceError(category + ": " + message);
        }
    }
}
