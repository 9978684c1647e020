// Stand-in for BepInEx.Logging: log sources whose lines are kept in Logger.Lines ("[Level:Source] message") for tests
// and the start to read, and echoed to the console when Logger.Echo is on. A disposed source writes nothing more.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Info = 16,
    }

    public class ManualLogSource : IDisposable
    {
        bool _disposed;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void Dispose() => _disposed = true;

        public void Log(LogLevel level, object data)
        {
            if (!_disposed) Logger.Write($"[{level}:{SourceName}] {data}");
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    public static class Logger
    {
        /// <summary>Every line logged by any source, in order (test-facing).</summary>
        public static readonly List<string> Lines = new List<string>();

        /// <summary>Also write each line to Console.Out (test-facing).</summary>
        public static bool Echo;

        /// <summary>The loader's own source.</summary>
        internal static readonly ManualLogSource Loader = new ManualLogSource("BepInEx");

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(string line)
        {
            lock (Lines) Lines.Add(line);
            if (Echo) System.Console.Out.WriteLine(line);
        }
    }
}
