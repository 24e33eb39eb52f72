// The loader's plain stand-in: Logger, the table of log sources and listeners that hands each line to every listener.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace BepInEx.Logging
{
    public static class Logger
    {
        private static readonly object Gate = new object();

        public static ICollection<ILogListener> Listeners { get; } = new ListenerCollection();

        public static ICollection<ILogSource> Sources { get; } = new SourceCollection();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }

        internal static void Dispatch(object sender, LogEventArgs eventArgs)
        {
            ILogListener[] listeners;
            lock (Gate)
            {
                listeners = new ILogListener[Listeners.Count];
                Listeners.CopyTo(listeners, 0);
            }
            foreach (ILogListener listener in listeners)
            {
                try
                {
                    listener.LogEvent(sender, eventArgs);
                }
                catch (Exception)
                {
                    // A failing listener does not keep the line from the others.
                }
            }
        }

        private sealed class ListenerCollection : Collection<ILogListener>
        {
            protected override void InsertItem(int index, ILogListener item)
            {
                lock (Gate)
                {
                    base.InsertItem(index, item);
                }
            }

            protected override void RemoveItem(int index)
            {
                lock (Gate)
                {
                    base.RemoveItem(index);
                }
            }

            protected override void SetItem(int index, ILogListener item)
            {
                lock (Gate)
                {
                    base.SetItem(index, item);
                }
            }

            protected override void ClearItems()
            {
                lock (Gate)
                {
                    base.ClearItems();
                }
            }
        }

        private sealed class SourceCollection : Collection<ILogSource>
        {
            protected override void InsertItem(int index, ILogSource item)
            {
                lock (Gate)
                {
                    item.LogEvent += Dispatch;
                    base.InsertItem(index, item);
                }
            }

            protected override void RemoveItem(int index)
            {
                lock (Gate)
                {
                    this[index].LogEvent -= Dispatch;
                    base.RemoveItem(index);
                }
            }

            protected override void SetItem(int index, ILogSource item)
            {
                lock (Gate)
                {
                    this[index].LogEvent -= Dispatch;
                    item.LogEvent += Dispatch;
                    base.SetItem(index, item);
                }
            }

            protected override void ClearItems()
            {
                lock (Gate)
                {
                    foreach (ILogSource source in this)
                    {
                        source.LogEvent -= Dispatch;
                    }
                    base.ClearItems();
                }
            }
        }
    }
}
