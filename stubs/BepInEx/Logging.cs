// Stand-in for BepInEx's logging (BepInEx.Logging.ManualLogSource, ILogSource, LogLevel): lines go to standard output as "[Level: Source] message".
using System;

namespace BepInEx.Logging
{
    [Flags] public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = Fatal | Error | Warning | Message | Info | Debug }

    public partial class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public override string ToString() => $"[{Level}: {Source.SourceName}] {Data}";
    }

    public partial interface ILogSource : IDisposable
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    public partial class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public event EventHandler<LogEventArgs>? LogEvent;

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            // This stub prints each line to standard output itself; in BepInEx, ManualLogSource
            // only raises LogEvent, and the registered listeners do the writing.
            System.Console.Out.WriteLine(args.ToString());
            LogEvent?.Invoke(this, args);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void Dispose() { }
    }
}
