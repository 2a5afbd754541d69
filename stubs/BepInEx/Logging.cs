// Stand-in for BepInEx's logging (ManualLogSource printing "[Level: Source] message" to standard output).

namespace BepInEx.Logging
{
    /// <summary>
    /// BepInEx's LogLevel is a flags enum that also has Fatal and Message.
    /// </summary>
    public enum LogLevel
    {
        Error,
        Warning,
        Info,
        Debug
    }

    public partial class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data) => System.Console.Out.WriteLine($"[{level}: {SourceName}] {data}");
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
