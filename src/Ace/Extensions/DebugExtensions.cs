/*
 * Logs an exception's full ToString text as separate error-log entries, one for each line.
 */
using System;
using FSLogging;

namespace Ace.Extensions 
{
    static class DebugExtensions
    {
        public static void Write(this Exception ex)
        {
            foreach (var str in ex.ToString().Split('\n'))
            {
                Logging.FSLogError(Logging.Base, str);
            }
        }
    }
}
