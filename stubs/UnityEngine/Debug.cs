// The engine's plain stand-in: Debug, which prints log messages (info to standard output, warnings and errors to standard error) and raises Application.logMessageReceived.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        private static readonly object WriteLock = new object();

        public static void Log(object message) => Write(LogType.Log, message, null);
        public static void Log(object message, Object context) => Write(LogType.Log, message, context);
        public static void LogWarning(object message) => Write(LogType.Warning, message, null);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, context);
        public static void LogError(object message) => Write(LogType.Error, message, null);
        public static void LogError(object message, Object context) => Write(LogType.Error, message, context);
        public static void LogException(Exception exception) => LogException(exception, null);

        public static void LogException(Exception exception, Object context)
        {
            if (exception == null)
            {
                return;
            }
            Emit(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.ToString());
        }

        public static void Assert(bool condition)
        {
            if (!condition)
            {
                Write(LogType.Assert, "Assertion failed", null);
            }
        }

        public static void Assert(bool condition, object message)
        {
            if (!condition)
            {
                Write(LogType.Assert, message, null);
            }
        }

        /// <summary>
        /// This does nothing here, unlike Unity, where it pauses the editor.
        /// </summary>
        public static void Break()
        {
        }

        /// <summary>
        /// The context object is ignored here, while Unity uses it to highlight that object in the
        /// editor.
        /// </summary>
        private static void Write(LogType type, object message, Object context)
        {
            string text = message == null ? "Null" : message.ToString();
            Emit(type, text, type == LogType.Log ? string.Empty : Environment.StackTrace);
        }

        internal static void Emit(LogType type, string text, string stackTrace)
        {
            lock (WriteLock)
            {
                if (type == LogType.Log)
                {
                    System.Console.Out.WriteLine(text);
                }
                else if (type == LogType.Exception)
                {
                    System.Console.Error.WriteLine(stackTrace);
                }
                else
                {
                    System.Console.Error.WriteLine(text);
                }
            }
            Application.RaiseLogMessage(text, stackTrace, type);
        }
    }

    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }
}
