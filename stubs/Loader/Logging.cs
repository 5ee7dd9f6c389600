// Stands in for BepInEx 5's logging: a named source writing to the console and appending to Paths.LogPath.
using System;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        static readonly object Gate = new object();

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            // This stub writes to the console and the file itself; in BepInEx a source only raises
            // LogEvent for the registered listeners.
            string line = "[" + level + ":" + SourceName + "] " + data;
            string file = Paths.LogPath;
            lock (Gate)
            {
                Console.WriteLine(line);
                if (file == null) return;
                string folder = Path.GetDirectoryName(Path.GetFullPath(file));
                Directory.CreateDirectory(folder);
                File.AppendAllText(file, line + Environment.NewLine);
            }
        }

        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
    }
}
