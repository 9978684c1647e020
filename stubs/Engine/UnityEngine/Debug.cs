// Stand-in for UnityEngine.Debug: log lines kept in Debug.Lines (test-facing); errors and exceptions also go to stderr.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Debug
    {
        // Test-facing: every logged line, "[Level] message", and every exception logged.
        public static readonly List<string> Lines = new List<string>();
        public static readonly List<Exception> Exceptions = new List<Exception>();

        public static void LogWarning(object message) => Write("Warning", message);

        public static void LogError(object message) => Write("Error", message);

        public static void LogException(Exception exception)
        {
            Exceptions.Add(exception);
            Write("Exception", exception);
        }

        private static void Write(string level, object message)
        {
            var line = "[" + level + "] " + message;
            Lines.Add(line);
            if (level == "Error" || level == "Exception") System.Console.Error.WriteLine(line);
        }
    }
}
