// Stand-in for BepInEx's logging: named sources writing level-tagged lines to the console and LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging
{
    public static class Logger
    {
        // Null means console only.
        public static string LogFilePath { get; set; }

        internal static void Write(string level, string source, object message)
        {
            string line = $"[{level,-7}:{source}] {message}";
            // Looked up each time so a test can redirect the console.
            Console.Out.WriteLine(line);
            if (LogFilePath != null) { File.AppendAllText(LogFilePath, line + Environment.NewLine); }
        }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogError(object data) => Logger.Write("Error", SourceName, data);
        public void LogWarning(object data) => Logger.Write("Warning", SourceName, data);
        public void LogMessage(object data) => Logger.Write("Message", SourceName, data);
        public void LogInfo(object data) => Logger.Write("Info", SourceName, data);
    }
}
