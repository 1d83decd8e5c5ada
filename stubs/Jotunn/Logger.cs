// Small working replacement for the Jotunn modding library: Jotunn.Logger and the Jotunn.Logging namespace (LogLevel).
using System.Collections.Generic;
using Jotunn.Logging;

namespace Jotunn.Logging
{
    /// <summary>Severity of a Jotunn.Logger line.</summary>
    public enum LogLevel { Debug, Info, Warning, Error }
}

namespace Jotunn
{
    /// <summary>
    /// Writes "[Info   : Jotunn] message" lines to standard output and keeps every line in
    /// <see cref="Lines"/> (for the host and tests). Safe to call from any thread.
    /// </summary>
    public static class Logger
    {
        /// <summary>Every line logged in this process, oldest first. Lock it while reading from another thread.</summary>
        public static readonly List<string> Lines = new();

        public static void LogInfo(object data) => Log(LogLevel.Info, data);
        public static void LogWarning(object data) => Log(LogLevel.Warning, data);
        public static void LogError(object data) => Log(LogLevel.Error, data);

        public static void Log(LogLevel level, object data)
        {
            string line = "[" + level.ToString().PadRight(7) + ": Jotunn] " + (data?.ToString() ?? "null");
            lock (Lines)
            {
                Lines.Add(line);
                System.Console.Out.WriteLine(line);
            }
        }
    }
}
