// The loader's plain stand-in: ILogSource, something that raises log lines under a name.
using System;

namespace BepInEx.Logging
{
    public interface ILogSource : IDisposable
    {
        string SourceName { get; }

        event EventHandler<LogEventArgs> LogEvent;
    }
}
