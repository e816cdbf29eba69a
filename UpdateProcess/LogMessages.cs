/*
 * Maps numeric-string log codes to fixed English message texts; several texts end in ": " so a
 * caller can append a detail such as a path or an error.
 */
using System.Collections.Generic;

namespace Torlalor.UpdateLib
{
    public static class LogMessages
    {
        private static readonly Dictionary<string, string> messages = new Dictionary<string, string>
        {
            ["1050"] = "The Update Manager is running; the push application does not start.",
            ["3001"] = "Push application started.",
            ["3002"] = "Current directory: ",
            ["3003"] = "A guest account may not run the push application.",
            ["3004"] = "Update process not loaded: ",
            ["3005"] = "Update process started: ",
            ["3006"] = "The push controller could not be published.",
            ["3007"] = "The remoting channel could not be unregistered: ",
            ["3009"] = "The push controller may not be published: access denied.",
            ["3010"] = "Push application exits."
        };

        public static string GetLogMessage(string code)
        {
            // An unknown code makes the dictionary indexer throw KeyNotFoundException; no null or
            // default text is returned.
            return messages[code];
        }
    }
}
