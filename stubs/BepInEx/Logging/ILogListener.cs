// The loader's plain stand-in: ILogListener, something that is handed every log line of every source.
using System;

namespace BepInEx.Logging
{
    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }
}
